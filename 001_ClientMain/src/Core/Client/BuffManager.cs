namespace Client.Main.Core.Client
{
    /// <summary>The buffs and debuffs active on each player, as the server's status packets tell them.</summary>
    public class BuffManager
    {
        private readonly HashSet<(ushort PlayerId, byte EffectId)> _active = new();

        /// <summary>Raised when an effect starts (true) or ends (false) on a player.</summary>
        public event Action<ushort, byte, bool> BuffChanged;

        public bool IsActive(ushort playerId, byte effectId)
        {
            lock (_active)
                return _active.Contains((playerId, effectId));
        }

        public void ProcessMagicEffectStatus(ushort playerId, byte effectId, bool isActive)
        {
            bool changed;
            lock (_active)
                changed = isActive ? _active.Add((playerId, effectId)) : _active.Remove((playerId, effectId));
            if (changed)
                BuffChanged?.Invoke(playerId, effectId, isActive);
        }
    }
}
