using Client.Main.Controllers;
using Client.Main.Helpers;
using Client.Main.Scenes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls
{
    /// <summary>
    /// The base of every control and of the worlds: a tree of children with a position relative
    /// to its parent (or to the screen), a load status, visibility, and update and draw passes
    /// that run through the children in order.
    /// </summary>
    public class UIControl : IChildItem<UIControl>, IDisposable
    {
        private BaseScene _scene;
        private Point _controlSize;

        public UIControl()
        {
            Controls = new ChildrenCollection<UIControl>(this);
            Controls.ItemAdded += (_, child) =>
            {
                if (Status == GameControlStatus.Ready && child.Status == GameControlStatus.NonInitialized)
                    _ = child.Load();
            };
        }

        public GameControlStatus Status { get; protected set; }
        public bool Visible { get; set; } = true;
        public bool Interactive { get; set; }
        public UIControl Parent { get; set; }
        public ChildrenCollection<UIControl> Controls { get; }

        /// <summary>The scene the control is in: its own, or that of its parent.</summary>
        public BaseScene Scene
        {
            get => _scene ?? Parent?.Scene;
            set => _scene = value;
        }

        public int X { get; set; }
        public int Y { get; set; }
        public Point Offset { get; set; }
        public Margin Margin { get; set; }
        public ControlAlign Align { get; set; }

        /// <summary>The size the control is laid out with; with <see cref="AutoViewSize"/> the view follows it.</summary>
        public Point ControlSize
        {
            get => _controlSize;
            set
            {
                _controlSize = value;
                if (AutoViewSize)
                    ViewSize = value;
            }
        }

        /// <summary>The size the control is drawn with.</summary>
        public Point ViewSize { get; set; }
        public bool AutoViewSize { get; set; } = true;

        public float Alpha { get; set; } = 1f;
        public Color BackgroundColor { get; set; } = Color.Transparent;
        public Color BorderColor { get; set; } = Color.Transparent;
        public int BorderThickness { get; set; }

        /// <summary>The area the parent's children are laid out in; the screen for a top control.</summary>
        protected virtual Rectangle ParentArea
            => Parent?.DisplayRectangle ?? new Rectangle(Point.Zero, ScreenSize);

        private static Point ScreenSize => UI.UiScaler.VirtualSize;

        /// <summary>The control's rectangle on the screen, after alignment, margin and offset.</summary>
        public Rectangle DisplayRectangle
        {
            get
            {
                var area = ParentArea;
                var size = ViewSize;
                int x = area.X + X, y = area.Y + Y;

                if (Align.HasFlag(ControlAlign.HorizontalCenter))
                    x = area.X + (area.Width - size.X) / 2;
                else if (Align.HasFlag(ControlAlign.Right))
                    x = area.Right - size.X - Margin.Right;
                else if (Align.HasFlag(ControlAlign.Left))
                    x = area.X + Margin.Left;

                if (Align.HasFlag(ControlAlign.VerticalCenter))
                    y = area.Y + (area.Height - size.Y) / 2;
                else if (Align.HasFlag(ControlAlign.Bottom))
                    y = area.Bottom - size.Y - Margin.Bottom;
                else if (Align.HasFlag(ControlAlign.Top))
                    y = area.Y + Margin.Top;

                return new Rectangle(x + Offset.X, y + Offset.Y, size.X, size.Y);
            }
        }

        /// <summary>Loads the children, then marks the control ready.</summary>
        public virtual async Task Load()
        {
            Status = GameControlStatus.Initializing;
            try
            {
                foreach (var control in Controls.GetSnapshotArray())
                    await control.Load();
                Status = GameControlStatus.Ready;
            }
            catch
            {
                Status = GameControlStatus.Error;
                throw;
            }
        }

        public virtual void Update(GameTime gameTime)
        {
            if (!Visible)
                return;

            foreach (var control in Controls.GetSnapshotArray())
                control.Update(gameTime);
        }

        public virtual void Draw(GameTime gameTime)
        {
            if (!Visible || Status != GameControlStatus.Ready)
                return;

            DrawBackground();
            foreach (var control in Controls.GetSnapshotArray())
                control.Draw(gameTime);
        }

        /// <summary>A second pass after every control has drawn (tooltips, dragged items).</summary>
        public virtual void DrawAfter(GameTime gameTime)
        {
            if (!Visible || Status != GameControlStatus.Ready)
                return;

            foreach (var control in Controls.GetSnapshotArray())
                control.DrawAfter(gameTime);
        }

        /// <summary>Offers a mouse-wheel step to the control; true when it used it.</summary>
        public virtual bool ProcessMouseScroll(int scrollDelta)
        {
            if (!Visible)
                return false;

            var children = Controls.GetSnapshotArray();
            for (int i = children.Length - 1; i >= 0; i--)
            {
                if (children[i].ProcessMouseScroll(scrollDelta))
                    return true;
            }

            return false;
        }

        /// <summary>Moves the control to the end of its parent's or its scene's children, drawing it last.</summary>
        public void BringToFront()
        {
            if (Parent != null)
                Parent.Controls.MoveToEnd(this);
            else
                Scene?.Controls.MoveToEnd(this);
        }

        /// <summary>Whether a window drawn over this control's top window (or one of its windows) lies under the mouse, or a modal one (a notice, a question) is open over it.</summary>
        protected bool IsCoveredByOtherUi()
        {
            var top = this;
            while (top.Parent != null)
                top = top.Parent;
            var controls = Scene?.Controls.GetSnapshotArray();
            if (controls == null)
                return false;

            var mouse = PointerForHitTest(MuGame.Instance.UiMouseState.Position);
            return Scene.InteractiveControls(controls.SkipWhile(c => c != top).Skip(1))
                .Any(c => c.TakesPointer(mouse) || c is UI.Ornate.OrnateWindowControl { ModalDim: > 0f });
        }

        /// <summary>Whether the control takes the pointer at a position: anywhere in its rectangle, unless it says which parts.</summary>
        public virtual bool TakesPointer(Point position) => DisplayRectangle.Contains(position);

        /// <summary>The pointer position hit tests use: the diagnostics override when one is set.</summary>
        protected Point PointerForHitTest(Point point) => UI.Ornate.OrnatePointer.DiagnosticPosition ?? point;

        protected void DrawBackground()
        {
            var sprite = GraphicsManager.Instance.Sprite;
            var pixel = GraphicsManager.Instance.Pixel;
            var rect = DisplayRectangle;

            if (BackgroundColor.A > 0)
                sprite.Draw(pixel, rect, BackgroundColor * Alpha);

            if (BorderThickness > 0 && BorderColor.A > 0)
            {
                var color = BorderColor * Alpha;
                int t = BorderThickness;
                sprite.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, t), color);
                sprite.Draw(pixel, new Rectangle(rect.X, rect.Bottom - t, rect.Width, t), color);
                sprite.Draw(pixel, new Rectangle(rect.X, rect.Y, t, rect.Height), color);
                sprite.Draw(pixel, new Rectangle(rect.Right - t, rect.Y, t, rect.Height), color);
            }
        }

        public virtual void Dispose()
        {
            foreach (var control in Controls.GetSnapshotArray())
                control.Dispose();
            Controls.Clear();
            Status = GameControlStatus.Disposed;
        }
    }
}
