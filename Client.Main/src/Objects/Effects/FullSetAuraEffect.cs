namespace Client.Main.Objects.Effects;

using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// The world batch of the full-set auras (the glow around a character wearing a complete set), ended after the
/// item-effect pass as <see cref="ItemLinkEffect.EndWorldBatch"/> is. No code of the program queues an aura
/// sprite into it, so there is nothing to draw.
/// </summary>
public static class FullSetAuraEffect
{
    public static void EndWorldBatch(GraphicsDevice device)
    {
    }
}
