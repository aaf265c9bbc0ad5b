using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Common;
using Client.Main.Models;

namespace Client.Main.Controls.UI.Ornate;

/// <summary>
/// Base for a modal panel with the ornate chrome: preloads its art, runs the input loop and draws
/// the window with its close button and title. Clicks are tracked by <see cref="ClickTracker"/>.
/// The panel can dim the screen behind it and slides into place as <see cref="Opacity"/> rises.
/// </summary>
public abstract class OrnateWindowControl : UIControl
{
    /// <summary>No button/row under the cursor.</summary>
    protected const int HitNone = 0;

    /// <summary>The window's close button (when shown); hits from <see cref="FirstHitId"/> up are the subclass's.</summary>
    protected const int HitClose = 1;

    /// <summary>The first id a subclass's <see cref="HitTest"/> should use.</summary>
    protected const int FirstHitId = 10;

    /// <summary>
    /// The hit under a position; rectangles are built with <see cref="At(int,int,int,int)"/>.
    /// Not called while the pointer is over the close button.
    /// </summary>
    protected abstract int HitTest(Point position);

    /// <summary>Called for a click completed on a hit (<see cref="ClickTracker"/>).</summary>
    protected abstract void OnActivate(int hit);

    /// <summary>Everything above the chrome: buttons, rows, labels.</summary>
    protected abstract void DrawContent(SpriteBatch sb, float alpha);

    /// <summary>The height of the title plaque.</summary>
    public int TitlePlateHeight { get; set; } = 40;

    /// <summary>The panel's opacity; below 1 the panel is also shifted down by <see cref="SlideDistance"/>.</summary>
    public float Opacity { get; set; } = 1f;

    protected ClickTracker Clicks { get; } = new();

    /// <summary>
    /// The panel keeps the size it is given and is centered on both axes.
    /// </summary>
    protected OrnateWindowControl(Point size)
    {
        Interactive = true;
        AutoViewSize = false;
        ControlSize = size;
        ViewSize = size;
        Align = ControlAlign.HorizontalCenter | ControlAlign.VerticalCenter;
    }

    /// <summary>The title on the upper plate; null draws none.</summary>
    public string Title { get; set; }

    /// <summary>The small close button in the panel's corner. Some panels rely on Back instead.</summary>
    public bool ShowCloseButton { get; set; }

    /// <summary>How far the panel sits below its place while fully transparent.</summary>
    public int SlideDistance { get; set; }

    /// <summary>How strongly the screen behind the panel is darkened; 0 draws no dimming.</summary>
    public float ModalDim { get; set; }

    /// <summary>Raised when the close button is clicked.</summary>
    public event EventHandler CloseRequested;

    /// <summary>Asset paths preloaded on Load.</summary>
    protected virtual IEnumerable<string> PreloadPaths => null;

    /// <summary>When false, input is ignored and pending clicks are reset.</summary>
    protected virtual bool InputEnabled => true;

    /// <summary>The panel's rectangle, including the slide offset.</summary>
    protected Rectangle Frame
    {
        get
        {
            Rectangle frame = DisplayRectangle;
            // The slide shrinks as Opacity rises. Example: Opacity 0.5 with SlideDistance 40 puts
            // the panel 20 pixels low, and at 1 it sits in place.
            frame.Y += (int)MathF.Round((1f - Opacity) * SlideDistance);
            return frame;
        }
    }

    /// <summary>A rectangle relative to the panel's top-left corner.</summary>
    protected Rectangle At(int x, int y, int width, int height)
        => new(Frame.X + x, Frame.Y + y, width, height);

    /// <summary>
    /// Built from Frame, so the close button slides with the panel; it is 34 square, 16 from the
    /// top and 22 from the right edge.
    /// </summary>
    protected Rectangle CloseButtonBounds => At(Frame.Width - 56, 16, 34, 34);

    public override async Task Load()
    {
        await base.Load();
        await OrnateAssets.PreloadAsync(PreloadPaths);
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);

        // Nothing is updated while the panel is not ready or hidden, and pending clicks are kept.
        if (Status != GameControlStatus.Ready || !Visible)
            return;

        if (!InputEnabled)
        {
            // Resetting drops any press in progress while input is off.
            Clicks.Reset();
            return;
        }

        OrnatePointer pointer = OrnatePointer.Capture();
        // A drag in progress skips hit testing and click tracking for the whole frame.
        if (UpdateDrag(in pointer))
            return;

        // The close button takes precedence over the rows behind it; a window over this one
        // under the pointer, or an open notice or question, leaves nothing hit.
        int hit = IsCoveredByOtherUi() ? HitNone
            : ShowCloseButton && CloseButtonBounds.Contains(pointer.Position)
            ? HitClose
            : HitTest(pointer.Position);

        // Resetting after a drag starts keeps the same press from also counting as a click.
        if (pointer.Pressed && TryBeginDrag(hit, in pointer))
        {
            Clicks.Reset();
            return;
        }

        int activated = Clicks.Update(hit, pointer);
        if (activated == HitClose)
        {
            // Only the close button plays the click sound here; OnActivate must call
            // PlayClickSound itself if it wants one.
            PlayClickSound();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (activated != HitNone)
            OnActivate(activated);
    }

    /// <summary>Lets a subclass start a drag on a press; true consumes the press.</summary>
    protected virtual bool TryBeginDrag(int hit, in OrnatePointer pointer) => false;

    /// <summary>Continues a drag in progress; true skips hit testing for this frame.</summary>
    protected virtual bool UpdateDrag(in OrnatePointer pointer) => false;

    protected static void PlayClickSound()
    {
        SoundController.Instance?.PlayBuffer("Sound/iButtonClick.wav");
    }

    public override void Draw(GameTime gameTime)
    {
        if (Status != GameControlStatus.Ready || !Visible)
            return;

        SpriteBatch sb = GraphicsManager.Instance.Sprite;
        float alpha = Opacity;
        Rectangle frame = Frame;

        // The dimming covers the whole virtual screen under the window and fades in with the
        // panel's opacity.
        if (ModalDim > 0f)
        {
            Point virtualSize = UiScaler.VirtualSize;
            sb.Draw(GraphicsManager.Instance.Pixel, new Rectangle(0, 0, virtualSize.X, virtualSize.Y),
                Color.Black * (ModalDim * alpha));
        }

        // Draw order sets layering: window, then content, then the close button, then the title
        // plaque on top of both.
        OrnateDraw.Window(sb, frame, alpha);
        DrawContent(sb, alpha);

        if (ShowCloseButton)
            OrnateWidgets.CloseButton(sb, CloseButtonBounds, Clicks.IsHover(HitClose), alpha);

        if (!string.IsNullOrEmpty(Title))
            OrnateDraw.TitlePlaque(sb, Title, frame.Center.X, frame.Y + 2, TitlePlateHeight, alpha);

        base.Draw(gameTime);
    }
}
