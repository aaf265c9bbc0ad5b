/*
 * Keeps a few bird models circling a fixed center, each on its own ring, and can send flying birds
 * down onto walkable ground nearby. Every Update first advances each bird's small state machine
 * (flying, landing, landed), then runs the base update. A landed bird rests a fixed time, then
 * rejoins its ring. The remaining public methods only read state for diagnostics: a snapshot of
 * positions, counts per state, and which grounded birds overlap other model objects' bounds.
 */
using Client.Main.Content;
using Client.Main.Controls;
using Client.Main.Objects;
using Microsoft.Xna.Framework;

namespace Client.Main.Worlds
{
    /// <summary>
    /// Birds circling over a world; now and then one lands on walkable ground, rests, and takes
    /// off again. <see cref="LandNear"/> calls a few down beside a point.
    /// </summary>
    public class BirdFlock : WorldObject
    {
        /// <summary>
        /// Added to the center's Z, not to the terrain height. With Lorencia's center at z 0, birds
        /// fly at an absolute height of 350.
        /// </summary>
        private const float FlightHeight = 350f;
        private const float LandedSeconds = 6f;

        private readonly List<Bird> _birds = new();
        /// <summary>
        /// Filled only by SampleForDiagnostics; an empty list just gives an empty description.
        /// </summary>
        private readonly List<(Vector3 Position, BirdState State, bool Visible)> _samples = new();
        private readonly Vector3 _center;

        public BirdFlock(Vector3 center, int count)
        {
            _center = center;
            for (int i = 0; i < count; i++)
            {
                // Phases are spread evenly around the circle and each ring is 80 wider than the
                // last. For example, 5 birds get 72° apart on radii 300, 380, 460, 540 and 620. A
                // count of 0 skips the loop, so nothing is divided by zero.
                var bird = new Bird { Phase = MathHelper.TwoPi * i / count, Radius = 300f + 80f * i };
                _birds.Add(bird);
                Children.Add(bird);
            }
        }

        public override WorldObjectRenderPolicy RenderPolicy => base.RenderPolicy.With(keepSceneDraw: true);

        /// <summary>Sends up to <paramref name="count"/> flying birds to land on walkable tiles around <paramref name="position"/>.</summary>
        public void LandNear(Vector3 position, int count)
        {
            // Take counts birds taken, not birds landed. A bird that finds no walkable spot in 8
            // tries still uses up one of the count and keeps flying.
            foreach (var bird in _birds.Where(b => b.State == BirdState.Flying).Take(count))
            {
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    // Random.Next's upper bound is exclusive, so each offset runs from -200 to 200
                    // inclusive.
                    var spot = position + new Vector3(MuGame.Random.Next(-200, 201), MuGame.Random.Next(-200, 201), 0);
                    // With no world or no terrain, no bird lands.
                    var terrain = World?.Terrain;
                    // World units are divided by TerrainScale and truncated to get the tile that
                    // is tested.
                    if (terrain != null && terrain.IsWalkable((int)(spot.X / TerrainControl.TerrainScale), (int)(spot.Y / TerrainControl.TerrainScale)))
                    {
                        // The bird aims at the terrain height at the spot, so it ends standing on
                        // the ground.
                        bird.LandAt = new Vector3(spot.X, spot.Y, terrain.RequestTerrainHeight(spot.X, spot.Y));
                        bird.State = BirdState.Landing;
                        break;
                    }
                }
            }
        }

        /// <summary>Keeps each bird's position, state and visibility now, for <see cref="DescribeSamplesForDiagnostics"/>.</summary>
        public void SampleForDiagnostics()
        {
            _samples.Clear();
            foreach (var bird in _birds)
                _samples.Add((bird.Position, bird.State, bird.Visible));
        }

        /// <summary>How many birds fly, land and rest, and where the flock circles.</summary>
        public string DescribeForDiagnostics()
            => $"birds={_birds.Count} flying={_birds.Count(b => b.State == BirdState.Flying)} landing={_birds.Count(b => b.State == BirdState.Landing)} " +
               $"landed={_birds.Count(b => b.State == BirdState.Landed)} center=({_center.X:F0},{_center.Y:F0}) loaded={_birds.Count(b => b.Model != null)}";

        /// <summary>The last sample of each bird: tile, height above the ground, state and visibility.</summary>
        public string DescribeSamplesForDiagnostics()
        {
            var terrain = World?.Terrain;
            // The height above ground uses the terrain height now, at each sampled position.
            return string.Join(" | ", _samples.Select((s, i) =>
                $"#{i} tile=({s.Position.X / TerrainControl.TerrainScale:F1},{s.Position.Y / TerrainControl.TerrainScale:F1}) " +
                $"aboveGround={s.Position.Z - (terrain?.RequestTerrainHeight(s.Position.X, s.Position.Y) ?? 0f):F0} {s.State} visible={s.Visible}"));
        }

        /// <summary>Birds that stand inside another object's bounds (a landing spot that hit scenery).</summary>
        public string DescribeInsideForDiagnostics()
        {
            var inside = ObstaclesAround().Select(o => $"#{o.Bird} in {o.Obstacle.GetType().Name} type={o.Obstacle.Type}").ToList();
            return inside.Count == 0 ? "none" : string.Join(" | ", inside);
        }

        /// <summary>The object types the grounded birds stand inside, with counts.</summary>
        public string DescribeObstacleTypesForDiagnostics()
        {
            var types = ObstaclesAround().GroupBy(o => o.Obstacle.Type).Select(g => $"{g.Key}x{g.Count()}").ToList();
            return types.Count == 0 ? "none" : string.Join(",", types);
        }

        private IEnumerable<(int Bird, ModelObject Obstacle)> ObstaclesAround()
        {
            // A snapshot array, so the iteration does not run over the live collection. With no
            // world, nothing is checked.
            var objects = World?.Objects.GetSnapshotArray() ?? Array.Empty<WorldObject>();
            for (int i = 0; i < _birds.Count; i++)
            {
                var bird = _birds[i];
                if (bird.State == BirdState.Flying)
                    continue;
                foreach (var obj in objects)
                {
                    // Only landing and landed birds are tested, and walkers and the flock itself
                    // never count as obstacles.
                    if (obj is ModelObject model && obj != this && obj is not WalkerObject &&
                        model.BoundingBoxWorld.Contains(bird.Position) != ContainmentType.Disjoint)
                        yield return (i, model);
                }
            }
        }

        public override void Update(GameTime gameTime)
        {
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            foreach (var bird in _birds)
                bird.Fly(_center, seconds);
            base.Update(gameTime);
        }

        private enum BirdState { Flying, Landing, Landed }

        private sealed class Bird : ModelObject
        {
            public float Phase;
            public float Radius;
            public BirdState State;
            public Vector3 LandAt;
            private float _restSeconds;

            public Bird()
            {
                RenderShadow = false;
                LightEnabled = false;
            }

            public override async Task LoadContent()
            {
                Model = await BMDLoader.Instance.Prepare("Object1/Bird01.bmd");
                await base.LoadContent();
            }

            public void Fly(Vector3 center, float seconds)
            {
                switch (State)
                {
                    case BirdState.Flying:
                        // 0.6 radians per second, so one lap takes about 10.5 seconds whatever the
                        // radius, and outer birds fly faster.
                        Phase += seconds * 0.6f;
                        var next = center + new Vector3(MathF.Cos(Phase) * Radius, MathF.Sin(Phase) * Radius, FlightHeight);
                        Face(next - Position);
                        Position = next;
                        break;
                    case BirdState.Landing:
                        var toGround = LandAt - Position;
                        // Straight-line descent at 250 units per second. For example, a drop of
                        // 350 takes about 1.4 seconds.
                        float step = 250f * seconds;
                        Face(toGround);
                        // Within one step of the target, the bird snaps onto it, so it never
                        // overshoots the spot.
                        if (toGround.Length() <= step)
                        {
                            Position = LandAt;
                            State = BirdState.Landed;
                            _restSeconds = LandedSeconds;
                        }
                        else
                        {
                            Position += Vector3.Normalize(toGround) * step;
                        }

                        break;
                    case BirdState.Landed:
                        _restSeconds -= seconds;
                        // Phase did not advance while the bird was down, so the next flying step
                        // puts it straight back at its old point on the ring.
                        if (_restSeconds <= 0)
                            State = BirdState.Flying;
                        break;
                }
            }

            private void Face(Vector3 direction)
            {
                // With no horizontal component the old heading is kept. Otherwise, for example,
                // facing -y gives 0 and facing +x gives π/2.
                if (direction.X != 0 || direction.Y != 0)
                    Angle = new Vector3(0, 0, MathF.Atan2(direction.X, -direction.Y));
            }
        }
    }
}
