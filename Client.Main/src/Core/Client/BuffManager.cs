namespace Client.Main.Core.Client
{
    /// <summary>Hands the server's buff and debuff status changes on to whoever shows them.</summary>
    public class BuffManager
    {
        /// <summary>Raised with the player, the effect and whether it starts (true) or ends (false).</summary>
        public event Action<ushort, byte, bool> BuffChanged;

        public void ProcessMagicEffectStatus(ushort playerId, byte effectId, bool isActive)
            => BuffChanged?.Invoke(playerId, effectId, isActive);
    }
}
