using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Core.Utilities;
using Client.Main.Graphics;
using Client.Main.Helpers;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects
{
    /// <summary>
    /// Anything placed in a world: a position, angle (radians) and scale relative to its parent
    /// object, children that follow it, a load life cycle, and the update, draw and after-draw
    /// passes the world runs each frame.
    /// </summary>
    public class WorldObject : IChildItem<WorldObject>, IDisposable
    {
        private WorldControl _world;

        public WorldObject()
        {
            Children = new ChildrenCollection<WorldObject>(this);
            Children.ItemAdded += (_, child) =>
            {
                child.World = World;
                if (Status == GameControlStatus.Ready && child.Status == GameControlStatus.NonInitialized)
                    _ = child.Load();
            };
        }

        public GameControlStatus Status { get; protected set; }

        /// <summary>Drawn this frame: ready, not hidden and not culled by the world.</summary>
        public bool Visible => Status == GameControlStatus.Ready && !Hidden && !OutOfView;

        /// <summary>Set by the world when the object's bounds are outside the camera's view.</summary>
        public bool OutOfView { get; set; }

        public bool Hidden { get; set; }
        public bool Interactive { get; set; }

        public WorldControl World
        {
            get => _world;
            set
            {
                _world = value;
                foreach (var child in Children.GetSnapshotArray())
                    child.World = value;
            }
        }

        public WorldObject Parent { get; set; }
        public ChildrenCollection<WorldObject> Children { get; }

        public Vector3 Position { get; set; }

        /// <summary>Rotation in radians; Z is the heading.</summary>
        public Vector3 Angle { get; set; }

        public float Scale { get; set; } = 1f;
        public float TotalScale => Scale * (Parent?.TotalScale ?? 1f);

        /// <summary>The object's transform in the world: scale, rotation and position, then the parent's.</summary>
        public virtual Matrix WorldPosition
        {
            get
            {
                var local = Matrix.CreateScale(Scale)
                    * Matrix.CreateFromQuaternion(MathUtils.AngleQuaternion(Angle))
                    * Matrix.CreateTranslation(Position);
                return Parent != null ? local * Parent.WorldPosition : local;
            }
        }

        public BoundingBox BoundingBoxLocal { get; set; } = new(new Vector3(-40, -40, 0), new Vector3(40, 40, 180));

        public BoundingBox BoundingBoxWorld
        {
            get
            {
                var corners = BoundingBoxLocal.GetCorners();
                var world = WorldPosition;
                for (int i = 0; i < corners.Length; i++)
                    corners[i] = Vector3.Transform(corners[i], world);
                return BoundingBox.CreateFromPoints(corners);
            }
        }

        public bool IsTransparent { get; set; }
        public bool AffectedByTransparency { get; set; }
        public bool LightEnabled { get; set; } = true;
        public Vector3 Light { get; set; } = Vector3.One;
        public float Alpha { get; set; } = 1f;
        public float TotalAlpha => Alpha * (Parent?.TotalAlpha ?? 1f);
        public BlendState BlendState { get; set; } = BlendState.Opaque;
        public DepthStencilState DepthState { get; set; } = DepthStencilState.Default;

        public GraphicsDevice GraphicsDevice => GraphicsManager.Instance.GraphicsDevice;

        /// <summary>The order key of the transparent pass: larger draws later; far objects come first.</summary>
        public virtual float Depth => -Vector3.Distance(Camera.Instance.Position, WorldPosition.Translation);

        public virtual WorldObjectRenderPolicy RenderPolicy => WorldObjectRenderPolicy.Default;

        /// <summary>Loads the object's content and its children, then marks it ready (or failed).</summary>
        public virtual async Task Load()
        {
            // Loading twice (an object added to a ready world, then loaded by its owner) does it once.
            if (Status is GameControlStatus.Disposed or GameControlStatus.Initializing or GameControlStatus.Ready)
                return;

            Status = GameControlStatus.Initializing;
            try
            {
                await LoadContent();
                foreach (var child in Children.GetSnapshotArray())
                    await child.Load();
                if (Status != GameControlStatus.Disposed)
                    Status = GameControlStatus.Ready;
            }
            catch (Exception ex)
            {
                Status = GameControlStatus.Error;
                MuGame.AppLoggerFactory?.CreateLogger(GetType().Name).LogError(ex, "Loading {Object} failed.", GetType().Name);
            }
        }

        public virtual Task LoadContent() => Task.CompletedTask;

        public virtual void Update(GameTime gameTime)
        {
            if (Status != GameControlStatus.Ready)
                return;

            foreach (var child in Children.GetSnapshotArray())
                child.Update(gameTime);
        }

        public virtual void Draw(GameTime gameTime)
        {
            if (!Visible)
                return;

            foreach (var child in Children.GetSnapshotArray())
                child.Draw(gameTime);
        }

        /// <summary>The pass after every object has drawn: glows, trails and effects.</summary>
        public virtual void DrawAfter(GameTime gameTime)
        {
            if (!Visible)
                return;

            foreach (var child in Children.GetSnapshotArray())
                child.DrawAfter(gameTime);
        }

        public virtual void Dispose()
        {
            foreach (var child in Children.GetSnapshotArray())
                child.Dispose();
            Children.Clear();
            Status = GameControlStatus.Disposed;
        }
    }

    /// <summary>How the world draws an object; the default is the world's own choice.</summary>
    public sealed record WorldObjectRenderPolicy(bool KeepSceneDraw, bool ForceTransparent)
    {
        public static WorldObjectRenderPolicy Default { get; } = new(false, false);

        /// <summary>
        /// A copy with the given switches turned on: <paramref name="keepSceneDraw"/> draws the
        /// object even when its bounds are outside the view; <paramref name="forceTransparent"/>
        /// draws it in the transparent pass.
        /// </summary>
        public WorldObjectRenderPolicy With(bool keepSceneDraw = false, bool forceTransparent = false)
            => new(KeepSceneDraw || keepSceneDraw, ForceTransparent || forceTransparent);
    }

    /// <summary>A light that effects place in the world; the terrain adds it to its lighting.</summary>
    public class DynamicLight
    {
        public WorldObject Owner { get; set; }
        public Vector3 Position { get; set; }
        public Vector3 Color { get; set; } = Vector3.One;
        public float Radius { get; set; } = 200f;
        public float Intensity { get; set; } = 1f;
    }
}
