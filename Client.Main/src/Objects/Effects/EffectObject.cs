namespace Client.Main.Objects.Effects
{
    /// <summary>The base of the visual effects placed in a world; they draw themselves and remove themselves when done.</summary>
    public abstract class EffectObject : WorldObject
    {
        protected EffectObject()
        {
            IsTransparent = true;
            LightEnabled = false;
        }
    }
}
