using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Graphics
{
    /// <summary>The blend states the effects draw with, beside MonoGame's own.</summary>
    public static class Blendings
    {
        /// <summary>Adds the source colour to the frame: glows and sparks.</summary>
        public static BlendState OneOneAdditive { get; } = new()
        {
            Name = nameof(OneOneAdditive),
            ColorSourceBlend = Blend.One,
            ColorDestinationBlend = Blend.One,
            AlphaSourceBlend = Blend.One,
            AlphaDestinationBlend = Blend.One,
        };

        /// <summary>Darkens the frame by the source colour (dest × (1 − src)): shadows, smoke.</summary>
        public static BlendState Negative { get; } = new()
        {
            Name = nameof(Negative),
            ColorSourceBlend = Blend.Zero,
            ColorDestinationBlend = Blend.InverseSourceColor,
            AlphaSourceBlend = Blend.Zero,
            AlphaDestinationBlend = Blend.InverseSourceColor,
        };

        /// <summary>Ordinary alpha blending of non-premultiplied colour.</summary>
        public static BlendState Alpha { get; } = new()
        {
            Name = nameof(Alpha),
            ColorSourceBlend = Blend.SourceAlpha,
            ColorDestinationBlend = Blend.InverseSourceAlpha,
            AlphaSourceBlend = Blend.SourceAlpha,
            AlphaDestinationBlend = Blend.InverseSourceAlpha,
        };

        /// <summary>Adds the source weighted by its inverse colour: soft bright halos.</summary>
        public static BlendState InverseSourceColorAdditive { get; } = new()
        {
            Name = nameof(InverseSourceColorAdditive),
            ColorSourceBlend = Blend.InverseSourceColor,
            ColorDestinationBlend = Blend.One,
            AlphaSourceBlend = Blend.InverseSourceColor,
            AlphaDestinationBlend = Blend.One,
        };
    }
}
