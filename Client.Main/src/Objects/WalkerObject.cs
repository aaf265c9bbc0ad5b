using Client.Main.Controls;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects
{
    /// <summary>
    /// A model that stands on a tile and walks from tile to tile: players, monsters and NPCs.
    /// </summary>
    public class WalkerObject : ModelObject
    {
        private readonly Queue<Point> _path = new();
        private Vector2 _location;

        /// <summary>Tiles walked per second.</summary>
        public float WalkSpeed { get; set; } = 4f;

        /// <summary>The id the server knows the walker by.</summary>
        public ushort NetworkId { get; set; }

        /// <summary>Whether this is the world's hero.</summary>
        public bool IsMainWalker => World is WalkableWorldControl world && world.Walker == this;

        /// <summary>The animation position; the same as <see cref="ModelObject.AnimationFramePosition"/>.</summary>
        public float CurrentFrame => (float)AnimationFramePosition;

        public Direction Direction { get; set; } = Direction.South;

        /// <summary>Whether the walker is on its way along a path.</summary>
        public bool IsMoving => _path.Count > 0;

        /// <summary>The world position of the tile the walker is heading for; its own position when it stands.</summary>
        public Vector3 TargetPosition => _path.Count > 0 ? TileCenter(_path.Last()) : Position;

        /// <summary>The tile the walker stands on; setting it places the walker there at once.</summary>
        public Vector2 Location
        {
            get => _location;
            set
            {
                _location = value;
                _path.Clear();
                Position = TileCenter(new Point((int)value.X, (int)value.Y));
            }
        }

        /// <summary>Raised with the path when the walker starts a walk that the server must hear of.</summary>
        public event EventHandler<IReadOnlyList<Point>> WalkRequested;

        protected virtual int IdleAction => 0;
        protected virtual int WalkAction => 0;

        /// <summary>
        /// Walks to <paramref name="target"/>: along the shortest walkable path, or straight toward it
        /// until a blocked tile. An unreachable goal ends at the nearest tile reached.
        /// </summary>
        public void MoveTo(Vector2 target, bool sendToServer, bool usePathfinding)
        {
            var terrain = World?.Terrain;
            if (terrain == null)
                return;

            var start = new Point((int)_location.X, (int)_location.Y);
            var goal = new Point((int)target.X, (int)target.Y);
            var path = usePathfinding ? Pathfinder.FindPath(terrain, start, goal) : StraightPath(terrain, start, goal);

            _path.Clear();
            foreach (var tile in path)
                _path.Enqueue(tile);

            if (path.Count > 0 && sendToServer)
                WalkRequested?.Invoke(this, path);
        }

        private static List<Point> StraightPath(TerrainControl terrain, Point start, Point goal)
        {
            var path = new List<Point>();
            var current = start;
            while (current != goal)
            {
                var next = new Point(current.X + Math.Sign(goal.X - current.X), current.Y + Math.Sign(goal.Y - current.Y));
                if (!terrain.IsWalkable(next.X, next.Y))
                    break;
                path.Add(next);
                current = next;
            }

            return path;
        }

        public override void Update(GameTime gameTime)
        {
            if (Status == GameControlStatus.Ready)
                Walk((float)gameTime.ElapsedGameTime.TotalSeconds);
            base.Update(gameTime);
        }

        private void Walk(float seconds)
        {
            if (_path.Count == 0)
            {
                CurrentAction = IdleAction;
                StandOnGround();
                return;
            }

            CurrentAction = WalkAction;
            var next = _path.Peek();
            var target = TileCenter(next);
            var flat = new Vector2(target.X - Position.X, target.Y - Position.Y);
            float step = WalkSpeed * TerrainControl.TerrainScale * seconds;
            if (flat.Length() > 0.01f)
                Direction = ToDirection(flat);
            Angle = new Vector3(Angle.X, Angle.Y, MathHelper.ToRadians(45f * (int)Direction));

            if (flat.Length() <= step)
            {
                _path.Dequeue();
                _location = new Vector2(next.X, next.Y);
                Position = target;
                if (_path.Count == 0 && IsMainWalker)
                    MuGame.AppLoggerFactory?.CreateLogger<WalkerObject>().LogInformation("Hero stands at {X},{Y}.", next.X, next.Y);
            }
            else
            {
                flat.Normalize();
                Position += new Vector3(flat * step, 0);
                StandOnGround();
            }
        }

        private void StandOnGround()
        {
            if (World?.Terrain is { } terrain)
                Position = new Vector3(Position.X, Position.Y, terrain.RequestTerrainHeight(Position.X, Position.Y));
        }

        private Vector3 TileCenter(Point tile)
        {
            float x = (tile.X + 0.5f) * TerrainControl.TerrainScale, y = (tile.Y + 0.5f) * TerrainControl.TerrainScale;
            return new Vector3(x, y, World?.Terrain?.RequestTerrainHeight(x, y) ?? 0f);
        }

        /// <summary>The compass direction of a step; West is 0 and each next value turns 45°.</summary>
        private static Direction ToDirection(Vector2 delta)
        {
            // Heading 0 faces -Y; the direction numbers turn with the heading angle (Z rotation).
            float heading = MathF.Atan2(delta.X, -delta.Y);
            int octant = (int)MathF.Round(heading / MathHelper.PiOver4);
            return (Direction)(((octant % 8) + 8) % 8);
        }
    }
}
