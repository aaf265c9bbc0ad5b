using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Scenes
{
    /// <summary>
    /// A screen of the client: its controls, loaded together, updated and drawn each frame on top
    /// of a cleared back buffer.
    /// </summary>
    public abstract class BaseScene : IDisposable
    {
        protected BaseScene()
        {
            Controls = new ChildrenCollection<UIControl>(this);
            Controls.ItemAdded += (_, control) =>
            {
                control.Scene = this;
                if (Status == GameControlStatus.Ready && control.Status == GameControlStatus.NonInitialized)
                    _ = control.Load();
            };
        }

        public GameControlStatus Status { get; protected set; }
        public ChildrenCollection<UIControl> Controls { get; }

        /// <summary>The scene's 3-D world, drawn under the other controls; one of <see cref="Controls"/>.</summary>
        public WalkableWorldControl World { get; protected set; }

        /// <summary>Whether a control has used this frame's mouse input, so the world ignores it.</summary>
        public bool IsMouseInputConsumed { get; private set; }

        public void SetMouseInputConsumed() => IsMouseInputConsumed = true;

        /// <summary>
        /// Whether the pointer was over a shown window when the frame's update began, so a press there (even one
        /// that closes the window) is not meant for the world.
        /// </summary>
        public bool IsPointerOverUi { get; private set; }

        /// <summary>Whether a window has used this frame's Esc, so nothing behind it does.</summary>
        public bool IsKeyboardEscapeConsumed { get; private set; }

        public void ConsumeKeyboardEscape() => IsKeyboardEscapeConsumed = true;

        /// <summary>The control that takes the keyboard (a focused text field).</summary>
        public UIControl FocusControl { get; set; }

        /// <summary>The colour the frame is cleared to before anything is drawn.</summary>
        protected Color BackgroundColor { get; set; } = Color.Black;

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

        /// <summary>Updates the controls from the topmost down, then the world, which gets the mouse last.</summary>
        public virtual void Update(GameTime gameTime)
        {
            IsMouseInputConsumed = false;
            IsKeyboardEscapeConsumed = false;
            var controls = Controls.GetSnapshotArray();
            IsPointerOverUi = InteractiveControls(controls).Any(c => c.TakesPointer(MuGame.Instance.UiMouseState.Position));
            for (int i = controls.Length - 1; i >= 0; i--)
            {
                if (controls[i] != World)
                    controls[i].Update(gameTime);
            }

            World?.Update(gameTime);
        }

        /// <summary>The shown, interactive ones of these top controls and of their children, the world aside.</summary>
        public IEnumerable<UIControl> InteractiveControls(IEnumerable<UIControl> controls)
            => controls.Where(c => c != World && c.Visible).SelectMany(c => c.Controls.GetSnapshotArray().Prepend(c)).Where(c => c.Visible && c.Interactive);

        public virtual void Draw(GameTime gameTime)
        {
            var graphics = GraphicsManager.Instance;
            graphics.GraphicsDevice.Clear(BackgroundColor);
            DrawWorld(gameTime);

            var controls = Controls.GetSnapshotArray().Where(c => c != World).ToArray();
            using var scope = new SpriteBatchScope(graphics.Sprite, SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
                transformMatrix: Main.Controls.UI.UiScaler.SpriteTransform);
            foreach (var control in controls)
                control.Draw(gameTime);
            foreach (var control in controls)
                control.DrawAfter(gameTime);
        }

        /// <summary>The world at the render scale: drawn into a target of that size, then stretched over the back buffer (the UI stays sharp).</summary>
        private void DrawWorld(GameTime gameTime)
        {
            var graphics = GraphicsManager.Instance;
            if (World == null || graphics.GetWorldTarget() is not { } target)
            {
                World?.Draw(gameTime);
                return;
            }

            var device = graphics.GraphicsDevice;
            device.SetRenderTarget(target);
            device.Clear(BackgroundColor);
            World.Draw(gameTime);
            device.SetRenderTarget(null);
            graphics.Sprite.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp);
            graphics.Sprite.Draw(target, device.Viewport.Bounds, Color.White);
            graphics.Sprite.End();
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
