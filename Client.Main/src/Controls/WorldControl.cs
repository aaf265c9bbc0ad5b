/*
 * Hosts one world: a terrain and a collection of world objects that load together and are then
 * updated and drawn each frame, but only while Status is Ready. Load brings up the terrain, lets a
 * subclass add its own objects, and loads every object not yet loaded. A failure is kept in
 * InitializationError rather than thrown. Objects added later are tied to this world and, once it
 * is ready, start loading on arrival. Update moves the camera, updates the objects and marks those
 * outside the view. Draw then renders in ordered passes based on that marking, and both steps
 * publish counts in FrameMetrics.
 */
using System.Diagnostics;
using Client.Main.Controllers;
using Client.Main.Diagnostics;
using Client.Main.Graphics;
using Client.Main.Objects;
using Client.Main.Objects.Effects;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls
{
    /// <summary>
    /// A 3-D world: its terrain and the objects in it. Each frame it updates the objects, culls
    /// them against the camera, draws the terrain, the solid objects, the transparent ones from far
    /// to near, then every object's after-draw pass, and last the item effects' batches.
    /// </summary>
    public class WorldControl : UIControl
    {
        public WorldControl(short worldIndex)
        {
            WorldIndex = worldIndex;
            Terrain = new TerrainControl(worldIndex);
            Objects = new ChildrenCollection<WorldObject>(this);
            Objects.ItemAdded += (_, obj) =>
            {
                obj.World = this;
                // Before Ready, new objects are left for Load, which loads every NonInitialized
                // one. After Ready, this handler starts their load without awaiting it.
                if (Status == GameControlStatus.Ready && obj.Status == GameControlStatus.NonInitialized)
                    _ = obj.Load();
            };
            AutoViewSize = false;
            ViewSize = new Point(1280, 720);
            Interactive = true;
        }

        public short WorldIndex { get; }
        public TerrainControl Terrain { get; }
        public ChildrenCollection<WorldObject> Objects { get; }
        public Exception InitializationError { get; private set; }

        /// <summary>The last update's object counts and the last draw's draw calls (terrain and models).</summary>
        public FrameMetricsSnapshot FrameMetrics { get; private set; }

        /// <summary>Whether the object is in this world and was left in view by the last cull.</summary>
        public bool IsObjectVisibleInSnapshot(WorldObject obj)
            => obj != null && obj.World == this && obj.Visible;

        /// <summary>The point the camera looks at; the walkable world follows its walker.</summary>
        protected virtual Vector3 CameraTarget => new(TerrainControl.Size * TerrainControl.TerrainScale / 2f, TerrainControl.Size * TerrainControl.TerrainScale / 2f, 0);

        public override async Task Load()
        {
            Status = GameControlStatus.Initializing;
            try
            {
                await Terrain.Load();
                await CreateMapObjects();
                // Walks a snapshot array rather than the live collection, and loads only objects
                // that nothing else has started.
                foreach (var obj in Objects.GetSnapshotArray())
                {
                    if (obj.Status == GameControlStatus.NonInitialized)
                        await obj.Load();
                }

                await base.Load();
            }
            catch (Exception ex)
            {
                // The failure is recorded and logged, not rethrown. With Status at Error, Update
                // and Draw skip all world work from then on.
                InitializationError = ex;
                Status = GameControlStatus.Error;
                MuGame.AppLoggerFactory?.CreateLogger(GetType().Name).LogError(ex, "World {World} failed to load.", WorldIndex);
            }
        }

        /// <summary>Adds the world's own objects before it is ready.</summary>
        protected virtual Task CreateMapObjects() => Task.CompletedTask;

        public void RemoveObject(WorldObject obj) => Objects.Remove(obj);

        public override void Update(GameTime gameTime)
        {
            // Children are updated before the Ready check, so they run even while the world is
            // still loading.
            base.Update(gameTime);
            if (Status != GameControlStatus.Ready)
                return;

            var viewport = GraphicsManager.Instance.GraphicsDevice?.Viewport;
            // Without a graphics device the camera uses a 16:9 aspect ratio.
            Camera.Instance.FollowTarget(CameraTarget, viewport?.AspectRatio ?? 16f / 9f);

            var frustum = Camera.Instance.Frustum;
            var objects = Objects.GetSnapshotArray();
            // Reset before the object updates, so afterwards it holds only this frame's animation
            // updates, which go into FrameMetrics.
            ModelObject.AnimationUpdatesCounter = 0;
            foreach (var obj in objects)
                obj.Update(gameTime);

            long cullStart = Stopwatch.GetTimestamp();
            int models = 0, visible = 0;
            foreach (var obj in objects)
            {
                // Runs after every update so the bounding boxes are this frame's. Objects whose
                // render policy keeps them in the scene are never marked out of view; the rest are
                // out of view when their world box misses the camera frustum.
                obj.OutOfView = !obj.RenderPolicy.KeepSceneDraw && !frustum.Intersects(obj.BoundingBoxWorld);
                if (obj is ModelObject)
                    models++;
                if (obj.Visible)
                    visible++;
            }

            UpdatePassProfiler.Frame.WorldCullMs += FrameProfiler.MsSince(cullStart);
            // `with` keeps the DrawCalls value from the last Draw and replaces only the update
            // counts.
            FrameMetrics = FrameMetrics with { AnimationUpdates = ModelObject.AnimationUpdatesCounter, ModelObjects = models, VisibleObjects = visible };
        }

        public override void Draw(GameTime gameTime)
        {
            if (Status != GameControlStatus.Ready || !Visible)
                return;

            long worldStart = Stopwatch.GetTimestamp();
            // The model counter is read before drawing, so the draw-call total below counts only
            // this frame's growth.
            int modelDrawsBefore = ModelObject.LastFrameModelFallbackDrawCalls;
            var device = GraphicsManager.Instance.GraphicsDevice;
            // Opaque blending with depth testing and counter-clockwise culling for the terrain and
            // the solid objects; the state is switched to alpha blending at the end.
            device.DepthStencilState = DepthStencilState.Default;
            device.BlendState = BlendState.Opaque;
            device.RasterizerState = RasterizerState.CullCounterClockwise;
            device.SamplerStates[0] = SamplerState.LinearWrap;
            Terrain.Draw();
            RenderPassProfiler.Frame.TerrainOpaqueMs += FrameProfiler.MsSince(worldStart);

            long objectsStart = Stopwatch.GetTimestamp();
            var objects = Objects.GetSnapshotArray();
            // Transparent objects are held back so that every solid object is already drawn when
            // they blend.
            var transparent = new List<WorldObject>();
            foreach (var obj in objects)
            {
                if (obj.IsTransparent || obj.RenderPolicy.ForceTransparent)
                    transparent.Add(obj);
                else
                    DrawProfiled(obj, gameTime, after: false);
            }

            // Sorted by ascending Depth, which gives the far-to-near order the later blending
            // depends on.
            transparent.Sort((a, b) => a.Depth.CompareTo(b.Depth));
            foreach (var obj in transparent)
                DrawProfiled(obj, gameTime, after: false);
            RenderPassProfiler.Frame.WorldObjectsMs += FrameProfiler.MsSince(objectsStart);

            long afterStart = Stopwatch.GetTimestamp();
            // Item effects queue their quads during the after-draw pass; the batches are drawn once, after it.
            ItemEffectSystem.BeginDraw();
            // The finally makes EndDraw run even when an object's after-draw throws, so the item
            // effect batch is never left open.
            try
            {
                foreach (var obj in objects)
                    DrawProfiled(obj, gameTime, after: true);
            }
            finally
            {
                ItemEffectSystem.EndDraw();
            }

            // These two effects' world batches are flushed after every object's after-draw pass
            // has queued into them.
            ItemLinkEffect.EndWorldBatch(device);
            FullSetAuraEffect.EndWorldBatch(device);
            RenderPassProfiler.Frame.SceneAfterMs += FrameProfiler.MsSince(afterStart);

            // Leaves the device with depth testing and alpha blending for whatever draws after the
            // world.
            device.DepthStencilState = DepthStencilState.Default;
            device.BlendState = BlendState.AlphaBlend;
            device.RasterizerState = RasterizerState.CullCounterClockwise;
            RenderPassProfiler.Frame.WorldBaseMs += FrameProfiler.MsSince(worldStart);
            // Terrain draw calls plus the model counter's growth during this draw: with the
            // counter at 40 before and 55 after, and 12 terrain calls, the total is 27.
            FrameMetrics = FrameMetrics with
            {
                DrawCalls = Terrain.FrameMetrics.DrawCalls + ModelObject.LastFrameModelFallbackDrawCalls - modelDrawsBefore,
            };
        }

        /// <summary>Draws one pass of an object; with <see cref="ObjectTypeProfiler"/> on, its time goes to its class.</summary>
        private static void DrawProfiled(WorldObject obj, GameTime gameTime, bool after)
        {
            // The timestamp is taken only while the profiler is on, so normal frames pay no timing
            // cost.
            long start = ObjectTypeProfiler.Enabled ? Stopwatch.GetTimestamp() : 0;
            if (after)
                obj.DrawAfter(gameTime);
            else
                obj.Draw(gameTime);
            if (ObjectTypeProfiler.Enabled)
                ObjectTypeProfiler.Add(obj.GetType(), Stopwatch.GetTimestamp() - start);
        }

        public override void Dispose()
        {
            // Disposes each object from a snapshot and then clears the collection, so nothing is
            // left pointing to disposed objects.
            foreach (var obj in Objects.GetSnapshotArray())
                obj.Dispose();
            Objects.Clear();
            base.Dispose();
        }
    }
}
