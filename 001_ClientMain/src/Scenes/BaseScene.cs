using Client.Main.Controllers;
using Client.Main.Controls;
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

        public virtual void Update(GameTime gameTime)
        {
            foreach (var control in Controls.GetSnapshotArray())
                control.Update(gameTime);
        }

        public virtual void Draw(GameTime gameTime)
        {
            var graphics = GraphicsManager.Instance;
            graphics.GraphicsDevice.Clear(BackgroundColor);

            graphics.Sprite.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);
            foreach (var control in Controls.GetSnapshotArray())
                control.Draw(gameTime);
            foreach (var control in Controls.GetSnapshotArray())
                control.DrawAfter(gameTime);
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
