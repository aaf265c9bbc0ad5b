using Microsoft.Xna.Framework;

namespace Client.Main.Controls
{
    /// <summary>
    /// Shortest paths over the terrain's walkable tiles (A*, eight directions, no corner cutting
    /// past a blocked tile). When the goal cannot be reached the path ends at the reachable tile
    /// closest to it.
    /// </summary>
    public static class Pathfinder
    {
        private const int MaxExpanded = 20000;

        private static readonly Point[] Steps =
        {
            new(1, 0), new(-1, 0), new(0, 1), new(0, -1),
            new(1, 1), new(1, -1), new(-1, 1), new(-1, -1),
        };

        /// <summary>The tiles to walk from <paramref name="start"/> (excluded) to the goal or as near as it gets; empty when no step helps.</summary>
        public static List<Point> FindPath(TerrainControl terrain, Point start, Point goal)
        {
            var cameFrom = new Dictionary<Point, Point>();
            var cost = new Dictionary<Point, float> { [start] = 0 };
            var open = new PriorityQueue<Point, float>();
            open.Enqueue(start, Heuristic(start, goal));
            var best = start;

            while (open.TryDequeue(out var current, out _) && cost.Count < MaxExpanded)
            {
                if (current == goal)
                {
                    best = goal;
                    break;
                }

                if (Heuristic(current, goal) < Heuristic(best, goal))
                    best = current;

                foreach (var step in Steps)
                {
                    var next = new Point(current.X + step.X, current.Y + step.Y);
                    if (!terrain.IsWalkable(next.X, next.Y))
                        continue;
                    if (step.X != 0 && step.Y != 0 &&
                        (!terrain.IsWalkable(current.X + step.X, current.Y) || !terrain.IsWalkable(current.X, current.Y + step.Y)))
                        continue;

                    float nextCost = cost[current] + (step.X != 0 && step.Y != 0 ? 1.4142f : 1f);
                    if (cost.TryGetValue(next, out var known) && known <= nextCost)
                        continue;
                    cost[next] = nextCost;
                    cameFrom[next] = current;
                    open.Enqueue(next, nextCost + Heuristic(next, goal));
                }
            }

            var path = new List<Point>();
            for (var tile = best; tile != start; tile = cameFrom[tile])
                path.Add(tile);
            path.Reverse();
            return path;
        }

        private static float Heuristic(Point a, Point b)
        {
            int dx = Math.Abs(a.X - b.X), dy = Math.Abs(a.Y - b.Y);
            return Math.Max(dx, dy) + 0.4142f * Math.Min(dx, dy);
        }
    }
}
