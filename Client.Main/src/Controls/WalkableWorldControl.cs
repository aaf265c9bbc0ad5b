using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Client.Main.Controls
{
    /// <summary>
    /// A world with walkers: indexes them by network id, keeps the camera on the hero
    /// (<see cref="Walker"/>) and walks the hero to the ground tile under a left click.
    /// </summary>
    public class WalkableWorldControl : WorldControl
    {
        private readonly Dictionary<ushort, WalkerObject> _walkers = new();

        public WalkableWorldControl(short worldIndex) : base(worldIndex)
        {
            Objects.ItemAdded += (_, obj) =>
            {
                if (obj is WalkerObject walker && walker.NetworkId != 0)
                    lock (_walkers) _walkers[walker.NetworkId] = walker;
            };
            Objects.ItemRemoved += (_, obj) =>
            {
                if (obj is WalkerObject walker)
                    lock (_walkers)
                    {
                        if (_walkers.TryGetValue(walker.NetworkId, out var known) && known == walker)
                            _walkers.Remove(walker.NetworkId);
                    }
            };
        }

        /// <summary>The hero; the camera follows it and clicks walk it.</summary>
        public WalkerObject Walker { get; set; }

        public IReadOnlyDictionary<ushort, WalkerObject> WalkerObjectsById => _walkers;

        public bool TryGetWalkerById(ushort id, out WalkerObject walker)
        {
            lock (_walkers)
                return _walkers.TryGetValue(id, out walker);
        }

        protected override Vector3 CameraTarget => Walker?.Position ?? base.CameraTarget;

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            if (Status != GameControlStatus.Ready || Walker == null)
                return;

            var game = MuGame.Instance;
            bool clicked = game.UiMouseState.LeftButton == ButtonState.Pressed && game.PrevUiMouseState.LeftButton == ButtonState.Released;
            // A press on a walker (an NPC to talk to, a monster to hit) is the scene's, not a walk.
            var pointer = (game.UiMouseState.Position.ToVector2() * UI.UiScaler.Scale).ToPoint();
            if (clicked && Scene is { IsMouseInputConsumed: false, IsPointerOverUi: false } && PickWalker(pointer) == null && TryGetTileUnderMouse(pointer, out var tile))
                Walker.MoveTo(tile, sendToServer: true, usePathfinding: true);
        }

        /// <summary>The ray from the camera through a back-buffer point.</summary>
        public static Ray PickRay(Point screen)
        {
            var viewport = GraphicsManager.Instance.GraphicsDevice.Viewport;
            var camera = Camera.Instance;
            var near = viewport.Unproject(new Vector3(screen.X, screen.Y, 0f), camera.Projection, camera.View, Matrix.Identity);
            var far = viewport.Unproject(new Vector3(screen.X, screen.Y, 1f), camera.Projection, camera.View, Matrix.Identity);
            return new Ray(near, Vector3.Normalize(far - near));
        }

        /// <summary>The nearest walker (other than the hero) under a back-buffer point, or null.</summary>
        public WalkerObject PickWalker(Point screen)
        {
            var ray = PickRay(screen);
            WalkerObject nearest = null;
            float nearestDistance = float.MaxValue;
            lock (_walkers)
            {
                foreach (var walker in _walkers.Values)
                {
                    if (walker != Walker && ray.Intersects(walker.BoundingBoxWorld) is float distance && distance < nearestDistance)
                        (nearest, nearestDistance) = (walker, distance);
                }
            }

            return nearest;
        }

        /// <summary>The tile where the ray through a back-buffer point meets the ground.</summary>
        public bool TryGetTileUnderMouse(Point screen, out Vector2 tile)
        {
            tile = default;
            var ray = PickRay(screen);

            // Meet the ground plane, then settle on the height found there.
            float height = 0f;
            Vector3 hit = default;
            for (int i = 0; i < 3; i++)
            {
                var distance = ray.Intersects(new Plane(Vector3.UnitZ, -height));
                if (distance == null)
                    return false;
                hit = ray.Position + ray.Direction * distance.Value;
                height = Terrain.RequestTerrainHeight(hit.X, hit.Y);
            }

            tile = new Vector2((int)(hit.X / TerrainControl.TerrainScale), (int)(hit.Y / TerrainControl.TerrainScale));
            return tile.X >= 0 && tile.Y >= 0 && tile.X < TerrainControl.Size && tile.Y < TerrainControl.Size;
        }
    }
}
