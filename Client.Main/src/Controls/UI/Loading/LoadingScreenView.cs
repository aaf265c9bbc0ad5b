/*
 * Draws a full-screen world-change screen whose content callers drive through its properties.
 * SetDestination asks LoadingArt for an art key and heading from a world type, then Restart zeros
 * progress and moves to the next tip. Callers push Progress and optional status and stats text.
 * Each Draw eases a displayed progress toward the target, fades in from black over FadeSeconds,
 * and paints backdrop, vignette, title, sigil ring, bar and footer, in that order, in one sprite
 * batch. The backdrop zoom timer is static, so every instance shares it. Textures come from
 * OrnateAssets, can be fetched early with PreloadAsync, and the backdrop, sigil and bar each fall
 * back or skip a part while their texture is null.
 */
using Client.Main.Controllers;
using Client.Main.Controls.UI.Common;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Helpers;
using Client.Main.Objects.Effects.Scene;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Loading;

/// <summary>
/// World change screen: themed background, rotating sigil with a progress ring, progress bar,
/// live transfer stats and rotating tips.
/// </summary>
public sealed class LoadingScreenView : UIControl
{
    /// <summary>
    /// Length of one tip's slot in seconds; DrawFooter changes the tip on this period and fades it
    /// at both ends of each slot.
    /// </summary>
    private const float TipSeconds = 7f;
    /// <summary>
    /// Seconds from Restart or construction until alpha reaches 1; at a _time of 0.225 the screen
    /// is half faded in.
    /// </summary>
    private const float FadeSeconds = 0.45f;

    private float _progress;
    /// <summary>
    /// Eased copy of _progress that the ring, percentage and bar draw from, so a jump in progress
    /// slides in over a few frames.
    /// </summary>
    private float _shownProgress;
    private float _time;
    private int _firstTip;
    private string? _art;

    private static Texture2D? s_zoomTexture;
    private static float s_zoomTime;
    /// <summary>
    /// Frame index of the last backdrop draw, so several draws in one game frame advance the zoom
    /// only once.
    /// </summary>
    private static int s_zoomFrame = int.MinValue;

    // Radius of the progress ring as a fraction of the sigil's radius.
    private const float SigilHole = 0.41f;
    /// <summary>
    /// Dot count around the ring; each dot stands for 2.5 percent.
    /// </summary>
    private const int ProgressDots = 40;

    public string StatusText { get; set; } = string.Empty;

    /// <summary>Small label above the title, such as "Entering".</summary>
    public string Subtitle { get; set; } = "Entering";

    public string SizeText { get; set; } = string.Empty;

    public string SpeedText { get; set; } = string.Empty;

    public string EtaText { get; set; } = string.Empty;

    public LoadingScreenView()
    {
        AutoViewSize = false;
        Interactive = false;
        // Random starting tip; Restart then steps forward from here.
        _firstTip = System.Random.Shared.Next(LoadingArt.Tips.Count);
    }

    /// <summary>Load fraction from 0 to 1.</summary>
    public float Progress
    {
        get => _progress;
        // Out-of-range input is clamped, so 1.3 becomes 1 and -0.2 becomes 0.
        set => _progress = MathHelper.Clamp(value, 0f, 1f);
    }

    /// <summary>Destination name shown as the screen heading.</summary>
    public string? Title { get; set; }

    /// <summary>Shows the data size, speed and remaining time line.</summary>
    public bool ShowStats { get; set; }

    /// <summary>Background used while the art is still loading.</summary>
    public Texture2D? FallbackTexture { get; set; }

    /// <summary>Themed art key, see <see cref="LoadingArt"/>.</summary>
    public string? Art
    {
        get => _art;
        set
        {
            _art = value;
            if (!string.IsNullOrEmpty(value))
            {
                // The result is discarded; the call only asks OrnateAssets for the art as soon as
                // the key is set, ahead of the first Draw.
                _ = OrnateAssets.Get("Loading/" + value);
            }
        }
    }

    /// <summary>Loads the shared textures ahead of time so showing the screen never stalls.</summary>
    public static Task PreloadAsync(string? art = null)
    {
        List<string> keys = ["Controls/progress_frame", "Controls/loading_sigil"];
        if (!string.IsNullOrEmpty(art))
        {
            keys.Add("Loading/" + art);
        }

        // The bar frame and sigil keys are always requested, with the art key added only when one
        // is given.
        return OrnateAssets.PreloadAsync(keys);
    }

    /// <summary>Points the screen at a destination world and restarts the fill-in.</summary>
    public void SetDestination(Type? worldType)
    {
        Art = LoadingArt.ForWorld(worldType);
        Title = LoadingArt.DisplayName(worldType);
        // Restart comes after the new art and title are set, so the fade-in and progress both
        // begin again for this destination.
        Restart();
    }

    /// <summary>Clears progress and stats for a new load, tips keep rotating from the new spot.</summary>
    public void Restart()
    {
        _time = 0f;
        _shownProgress = 0f;
        _progress = 0f;
        // The modulo wraps the index, so with eleven tips index 10 steps to 0.
        _firstTip = (_firstTip + 1) % LoadingArt.Tips.Count;
    }

    public override void Draw(GameTime gameTime)
    {
        if (!Visible)
        {
            // Returning before _time advances pauses the fade, tips, sigil turn and shimmer while
            // the screen is hidden.
            return;
        }

        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        _time += dt;
        // The gap closes at a rate of 6 per second: at 60 frames per second it shrinks by 10
        // percent each frame, and any frame longer than 1/6 second snaps straight to the target.
        _shownProgress = _progress < _shownProgress
            ? _progress // a different load started below the last one, do not slide back
            : _shownProgress + ((_progress - _shownProgress) * Math.Min(1f, dt * 6f));

        SpriteBatch sb = GraphicsManager.Instance.Sprite;
        // Every helper below draws into this one batch with the UI scale transform, so all
        // positions are in virtual screen units; the using ends the scope when Draw returns.
        using var scope = new SpriteBatchScope(
            sb,
            SpriteSortMode.Deferred,
            BlendState.AlphaBlend,
            SamplerState.LinearClamp,
            DepthStencilState.None,
            RasterizerState.CullNone,
            null,
            UiScaler.SpriteTransform);

        Point screen = UiScaler.VirtualSize;
        float alpha = MathHelper.Clamp(_time / FadeSeconds, 0f, 1f);
        DrawBackdrop(sb, screen, dt);
        DrawVignette(sb, screen);

        float a = alpha;
        // Layout anchor 88 units above the bottom; the title, sigil and footer are all placed
        // relative to it.
        int barY = screen.Y - 88;
        // Order sets stacking: later calls draw over earlier ones.
        DrawTitle(sb, barY, a);
        DrawSigil(sb, screen, barY, a);
        DrawBar(sb, screen, barY, a);
        DrawFooter(sb, screen, barY, a);

        if (alpha < 1f)
        {
            // The backdrop is drawn at full opacity, so this black layer is what fades it in; it
            // thins as alpha rises and is skipped once alpha is 1.
            sb.Draw(GraphicsManager.Instance.Pixel, new Rectangle(0, 0, screen.X, screen.Y), Color.Black * (1f - alpha));
        }
    }

    private void DrawBackdrop(SpriteBatch sb, Point screen, float dt)
    {
        Texture2D? art = string.IsNullOrEmpty(_art) ? null : OrnateAssets.Get("Loading/" + _art);
        // A disposed fallback texture is treated as absent.
        Texture2D? texture = art ?? (FallbackTexture is { IsDisposed: false } ? FallbackTexture : null);
        if (texture == null)
        {
            // Flat dark fill while no texture is available at all.
            sb.Draw(GraphicsManager.Instance.Pixel, new Rectangle(0, 0, screen.X, screen.Y), new Color(10, 10, 16));
            return;
        }

        // A different texture, such as the art finishing its load and replacing the fallback,
        // restarts the push-in from zero.
        if (!ReferenceEquals(texture, s_zoomTexture))
        {
            s_zoomTexture = texture;
            s_zoomTime = 0f;
        }
        else if (s_zoomFrame != MuGame.FrameIndex)
        {
            // Each step is capped at 0.1 seconds, so a long stall does not jump the zoom ahead.
            s_zoomTime += Math.Min(dt, 0.1f);
        }

        s_zoomFrame = MuGame.FrameIndex;

        // A slow one-way push-in of about 6 percent over 40 seconds,
        // so the still image reads as a camera move instead of a static picture.
        float zoom = art != null
            ? 1f + (0.06f * MathHelper.SmoothStep(0f, 1f, Math.Min(s_zoomTime / 40f, 1f)))
            : 1f;
        // Cover scaling takes the larger ratio so both axes fill the screen; at 1280x720, a
        // 1024x1024 texture gets max(1.25, 0.703) = 1.25, filling the width and overflowing the
        // height.
        float scale = Math.Max(screen.X / (float)texture.Width, screen.Y / (float)texture.Height) * zoom;
        Vector2 size = new Vector2(texture.Width, texture.Height) * scale;
        // Overflow makes this offset negative, centering the image and cropping equal amounts from
        // each side.
        Vector2 offset = (new Vector2(screen.X, screen.Y) - size) * 0.5f;
        sb.Draw(texture, offset, null, Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
    }

    private static void DrawVignette(SpriteBatch sb, Point screen)
    {
        // Dims the top and bottom bands so the title and footer stay readable over any art.
        UiDrawHelper.DrawVerticalGradient(
            sb,
            new Rectangle(0, 0, screen.X, 150),
            Color.Black * 0.55f,
            Color.Transparent,
            24);
        // The bottom band is taller and darker because the bar, stats and tips all sit there.
        UiDrawHelper.DrawVerticalGradient(
            sb,
            new Rectangle(0, screen.Y - 300, screen.X, 300),
            Color.Transparent,
            Color.Black * 0.92f,
            32);
        // Light side bands frame the art at the left and right edges.
        UiDrawHelper.DrawHorizontalGradient(
            sb,
            new Rectangle(0, 0, 140, screen.Y),
            Color.Black * 0.35f,
            Color.Transparent,
            16);
        UiDrawHelper.DrawHorizontalGradient(
            sb,
            new Rectangle(screen.X - 140, 0, 140, screen.Y),
            Color.Transparent,
            Color.Black * 0.35f,
            16);
    }

    private void DrawTitle(SpriteBatch sb, int barY, float a)
    {
        if (string.IsNullOrEmpty(Title))
        {
            return;
        }

        // The title starts 12 units low and rises into place as it fades in.
        float slide = (1f - a) * 12f;
        const int left = 64;
        int baseY = barY - 116 + (int)slide;
        OrnateDraw.Text(sb, Subtitle?.ToUpperInvariant(), new Vector2(left + 2, baseY), 12.5f, OrnateStyle.GoldDim, a, shadow: true);
        OrnateDraw.Text(sb, Title, new Vector2(left, baseY + 16), 32f, OrnateStyle.Gold, a, bold: true, shadow: true);

        Vector2 size = OrnateDraw.Measure(Title, 32f);
        // The divider runs from 30 units left of the text to 90 units past the title's measured
        // width.
        OrnateDraw.Divider(sb, new Rectangle(left - 30, baseY + 54, (int)size.X + 120, 22), a);
    }

    private void DrawSigil(SpriteBatch sb, Point screen, int barY, float a)
    {
        const float radius = 112f;
        // The sprite is scaled to 112 units wide, so half of that, 56, is the drawn radius; the
        // ring radius is then 56 × 0.41, about 23.
        float ringRadius = (radius / 2f) * SigilHole;
        // Puts the sigil's right edge 64 units from the screen edge, lined up with the bar's right
        // end, and its bottom edge 10 units above the bar.
        Vector2 center = new Vector2(screen.X - 64 - (radius / 2f), barY - (radius / 2f) - 10f);

        Texture2D? ornament = OrnateAssets.LoadingSigil;
        if (ornament != null)
        {
            // The whole sigil turns as one disc and gently pulses.
            float breathe = 0.85f + (0.15f * MathF.Sin(_time * 2.4f));
            var origin = new Vector2(ornament.Width / 2f, ornament.Height / 2f);
            sb.Draw(
                ornament,
                center,
                null,
                Color.White * (a * breathe),
                _time * 0.55f,
                origin,
                radius / ornament.Width,
                SpriteEffects.None,
                0f);
        }

        // A dark backdrop keeps the number and the dots readable over any art.
        Texture2D glow = SceneFxTextures.Glow;
        // Scales the glow so the dark disc spans 2.6 ring radii, about 60 units.
        float backing = (ringRadius * 2.6f) / glow.Width;
        sb.Draw(glow, center, null, Color.Black * (0.85f * a), 0f, new Vector2(glow.Width, glow.Height) * 0.5f, backing, SpriteEffects.None, 0f);

        // Dots sit 3.5 units inside the ring, at about 19.5 units from the center.
        float ringInner = ringRadius - 3.5f;
        // At 0.37 progress, 14.8 rounds up to 15 lit dots.
        int lit = (int)MathF.Round(_shownProgress * ProgressDots);
        var glowOrigin = new Vector2(glow.Width, glow.Height) * 0.5f;
        for (int i = 0; i < ProgressDots; i++)
        {
            // Minus a quarter turn starts dot 0 at the top; with y pointing down, the dots run
            // clockwise.
            float angle = (i / (float)ProgressDots * MathHelper.TwoPi) - MathHelper.PiOver2;
            var offset = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * ringInner;
            bool done = i < lit;
            // Only the newest lit dot is the head, drawn 1.4 times larger and brighter.
            bool head = done && i == lit - 1;
            float pulse = head ? 1.4f : 1f;

            Color color = done
                ? new Color(255, 214, 130) * (a * pulse)
                : new Color(150, 100, 60) * (0.45f * a);
            float diameter = done ? 7.5f : 4.5f;
            sb.Draw(glow, center + offset, null, color, 0f, glowOrigin, diameter * pulse / glow.Width, SpriteEffects.None, 0f);
        }

        // Uses the eased value so the number always agrees with the dots and the bar.
        string percent = MathF.Round(_shownProgress * 100f).ToString();
        Vector2 digits = OrnateDraw.Measure(percent, 15f) * new Vector2(1.06f, 1f);
        Vector2 sign = OrnateDraw.Measure("%", 9f);
        float totalWidth = digits.X + 1f + sign.X;
        var digitsPos = new Vector2(center.X - (totalWidth / 2f), center.Y - (digits.Y / 2f));
        OrnateDraw.Text(sb, percent, digitsPos, 15f, new Color(255, 238, 205), a, bold: true, shadow: true);
        // The smaller percent sign is nudged down by 12 percent of the digit height, toward the
        // digits' baseline.
        OrnateDraw.Text(sb, "%", new Vector2(digitsPos.X + digits.X + 1f, digitsPos.Y + (digits.Y * 0.12f)), 9f, OrnateStyle.Gold, a, shadow: true);
    }

    private void DrawBar(SpriteBatch sb, Point screen, int barY, float a)
    {
        const int left = 64;
        // The bar keeps a 64-unit margin on both sides and is 16 units tall.
        var frame = new Rectangle(left, barY, screen.X - left * 2, 16);

        Texture2D? pipes = OrnateAssets.ProgressFrame;
        OrnateDraw.Text(sb, StatusText, new Vector2(frame.X + 6, frame.Y - 30), 13.5f, OrnateStyle.TextLight, a, shadow: true);

        Rectangle content = frame;
        const float scale = 0.5f;
        if (pipes != null)
        {
            // The fill starts inside the frame's end caps.
            float plateScale = OrnateDraw.Measure(pipes, OrnateStyle.ProgressFrame, frame, scale).Scale;
            // The inset is the style's channel fraction of the texture width at the plate's scale,
            // plus one unit.
            int inset = (int)MathF.Round(OrnateStyle.ProgressChannelInset * pipes.Width * plateScale) + 1;
            content = new Rectangle(frame.X + inset, frame.Y + 1, frame.Width - (inset * 2), frame.Height - 2);
            OrnateDraw.Plate(sb, pipes, OrnateStyle.ProgressFrame, frame, false, Color.White * a, 1f);
        }
        else
        {
            sb.Draw(GraphicsManager.Instance.Pixel, frame, new Color(8, 8, 10) * a);
            UiDrawHelper.DrawBorder(sb, frame, OrnateStyle.Bronze * a, 1);
        }

        // With a 1152-unit channel at 0.5 this fills 576 units; at zero nothing more is drawn, so
        // neither shimmer nor edge appears.
        int filled = (int)MathF.Round(content.Width * _shownProgress);
        if (filled <= 0)
        {
            return;
        }

        var fill = new Rectangle(content.X, content.Y, filled, content.Height);
        Texture2D pixel = GraphicsManager.Instance.Pixel;
        UiDrawHelper.DrawVerticalGradient(sb, fill, new Color(255, 218, 128) * a, new Color(168, 82, 18) * a, 8);
        sb.Draw(pixel, new Rectangle(fill.X, fill.Y, fill.Width, 1), new Color(255, 248, 210) * (0.8f * a));

        // A soft shimmer that drifts along the fill.
        float shimmerPos = (_time * 260f % (filled + 90)) - 90f;
        // The band moves at 260 units per second and loops over the fill width plus its own 90
        // units, so it enters from left of the fill and leaves at the leading edge.
        var shimmer = new Rectangle(fill.X + (int)shimmerPos, fill.Y, 90, fill.Height);
        // Clipping to the fill keeps the shimmer from spilling past the leading edge.
        Rectangle shimmerClip = Rectangle.Intersect(shimmer, fill);
        // Slivers under 4 units are skipped, leaving each gradient half at least 2 units wide.
        if (shimmerClip.Width >= 4)
        {
            int half = shimmerClip.Width / 2;
            UiDrawHelper.DrawHorizontalGradient(
                sb,
                new Rectangle(shimmerClip.X, shimmerClip.Y, half, shimmerClip.Height),
                Color.Transparent,
                Color.White * (0.28f * a),
                8);
            UiDrawHelper.DrawHorizontalGradient(
                sb,
                new Rectangle(shimmerClip.X + half, shimmerClip.Y, shimmerClip.Width - half, shimmerClip.Height),
                Color.White * (0.28f * a),
                Color.Transparent,
                8);
        }

        // The leading edge glows like something that's actively doing work.
        var edge = new Color(255, 170, 60);
        // Three halos with i at 6, 4 and 2, each at 0.12 opacity, stack so the glow is strongest
        // next to the edge.
        for (int i = 6; i >= 2; i -= 2)
        {
            sb.Draw(pixel, new Rectangle(fill.Right - 2 - i, fill.Y - i, 4 + (i * 2), fill.Height + (i * 2)), edge * (0.12f * a));
        }

        sb.Draw(pixel, new Rectangle(fill.Right - 2, fill.Y, 2, fill.Height), new Color(255, 245, 210) * a);
    }

    private void DrawFooter(SpriteBatch sb, Point screen, int barY, float a)
    {
        int y = barY + 30;
        var row = new Rectangle(64, y, screen.X - 128, 20);

        // The stats row appears only when enabled and SizeText is non-empty; it then pushes the
        // tip line down 24 units.
        if (ShowStats && !string.IsNullOrEmpty(SizeText))
        {
            OrnateDraw.TextLeft(sb, SizeText, row, 12.5f, OrnateStyle.TextMuted, a);
            OrnateDraw.TextCentered(sb, SpeedText, row, 12.5f, new Color(140, 190, 240), a);
            OrnateDraw.TextRight(sb, EtaText, row, 12.5f, OrnateStyle.TextMuted, a);
            row.Y += 24;
        }

        // Each tip gets its own slot, so the line gets a beat for the fade before it changes.
        float slot = _time % TipSeconds;
        // Fades over 0.5 seconds at both ends of the slot; at 0.25 seconds in, the tip is at half
        // opacity.
        float tipAlpha = MathHelper.Clamp(Math.Min(slot, TipSeconds - slot) / 0.5f, 0f, 1f) * a;
        // The slot count selects the tip, so with _firstTip at 9 and _time at 15, (9 + 2) % 11
        // gives tip 0.
        string tip = LoadingArt.Tips[(_firstTip + (int)(_time / TipSeconds)) % LoadingArt.Tips.Count];
        Vector2 tipSize = OrnateDraw.Measure(tip, 13f);
        Vector2 label = OrnateDraw.Measure("TIP", 13f);
        const float labelSize = 13f;
        // Centers the label, a 10-unit gap and the tip as one line.
        float startX = row.Center.X - ((tipSize.X + label.X + 10f) / 2f);
        OrnateDraw.Text(sb, "TIP", new Vector2(startX, row.Y), labelSize, OrnateStyle.Gold, tipAlpha, bold: true, shadow: true);
        OrnateDraw.Text(sb, tip, new Vector2(startX + label.X + 10f, row.Y), labelSize, OrnateStyle.TextLight, tipAlpha, shadow: true);
    }
}
