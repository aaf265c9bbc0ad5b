using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Controls.UI;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects
{
    /// <summary>A monster or NPC of a given type, drawn from its model under Monster/.</summary>
    public class MonsterObject : WalkerObject
    {
        public MonsterObject(int type)
        {
            Type = type;
        }

        public string Name { get; set; }

        /// <summary>Dead: the death action plays and the walker stands still.</summary>
        public bool IsDead => HealthFraction <= 0f;

        /// <summary>The share of health left, 0 to 1, from the server's health packets.</summary>
        public float HealthFraction { get; private set; } = 1f;

        protected override int IdleAction => IsDead ? (int)MonsterActionType.Die : (int)MonsterActionType.Stop1;
        protected override int WalkAction => (int)MonsterActionType.Walk;

        public void UpdateHealthFraction(float healthFraction) => HealthFraction = Math.Clamp(healthFraction, 0f, 1f);

        public override async Task LoadContent()
        {
            Model = await BMDLoader.Instance.Prepare($"Monster/Monster{Type + 1:00}.bmd");
            await base.LoadContent();
        }

        /// <summary>Over a monster below full health, a bar of the share of health it has left.</summary>
        public override void DrawAfter(GameTime gameTime)
        {
            base.DrawAfter(gameTime);
            if (!Visible || HealthFraction >= 1f)
                return;

            var device = GraphicsManager.Instance.GraphicsDevice;
            var camera = Camera.Instance;
            var top = device.Viewport.Project(WorldPosition.Translation + Vector3.UnitZ * (BoundingBoxLocal.Max.Z + 20f), camera.Projection, camera.View, Matrix.Identity);
            if (top.Z is < 0f or > 1f)
                return;

            float scale = UiScaler.Scale;
            var bar = new Rectangle((int)(top.X - 25 * scale), (int)(top.Y - 6 * scale), (int)(50 * scale), (int)MathF.Max(3, 5 * scale));
            var states = (device.BlendState, device.DepthStencilState, device.RasterizerState, device.SamplerStates[0]);
            var sprite = GraphicsManager.Instance.Sprite;
            sprite.Begin();
            sprite.Draw(GraphicsManager.Instance.Pixel, bar, Color.Black * 0.7f);
            sprite.Draw(GraphicsManager.Instance.Pixel, new Rectangle(bar.X, bar.Y, (int)(bar.Width * HealthFraction), bar.Height), Color.Red);
            sprite.End();
            (device.BlendState, device.DepthStencilState, device.RasterizerState, device.SamplerStates[0]) = states;
        }
    }
}
