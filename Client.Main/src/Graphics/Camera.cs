using Microsoft.Xna.Framework;

namespace Client.Main.Graphics
{
    /// <summary>
    /// The world camera: looks down at its target from a fixed angle and distance (the scene sets
    /// the target to the hero each frame), with a short shake for earthquakes. Z is up.
    /// </summary>
    public class Camera
    {
        private const float Distance = 1000f;
        private static readonly float Pitch = MathHelper.ToRadians(48f);
        private static readonly float Yaw = MathHelper.ToRadians(225f);

        private float _quake;

        public static Camera Instance { get; } = new();

        public Vector3 Position { get; private set; }
        public Vector3 Target { get; private set; }
        public Vector3 Up => Vector3.UnitZ;
        public Vector3 Right { get; private set; } = Vector3.UnitX;
        public float FieldOfView { get; set; } = MathHelper.ToRadians(35f);
        public float ViewNear => 10f;
        public float ViewFar { get; set; } = 4000f;
        public Matrix View { get; private set; } = Matrix.Identity;
        public Matrix Projection { get; private set; } = Matrix.Identity;
        public Matrix ViewProjection { get; private set; } = Matrix.Identity;
        public BoundingFrustum Frustum { get; private set; } = new(Matrix.Identity);

        /// <summary>Shakes the view by <paramref name="strength"/> (a tenth of a tile per unit); the shake fades by itself.</summary>
        public void SetEarthQuake(float strength) => _quake = strength;

        /// <summary>Looks at <paramref name="target"/> from the camera's angle.</summary>
        public void FollowTarget(Vector3 target, float aspectRatio)
        {
            var offset = new Vector3(
                MathF.Cos(Yaw) * MathF.Cos(Pitch),
                MathF.Sin(Yaw) * MathF.Cos(Pitch),
                MathF.Sin(Pitch)) * Distance;
            LookAt(target + offset, target, aspectRatio);
        }

        public void LookAt(Vector3 position, Vector3 target, float aspectRatio)
        {
            var shake = new Vector3(0, 0, _quake * 10f);
            _quake *= 0.8f;
            if (MathF.Abs(_quake) < 0.01f)
                _quake = 0;

            Position = position + shake;
            Target = target + shake;
            var forward = Vector3.Normalize(Target - Position);
            Right = Vector3.Normalize(Vector3.Cross(forward, Up));
            View = Matrix.CreateLookAt(Position, Target, Up);
            Projection = Matrix.CreatePerspectiveFieldOfView(
                Math.Clamp(FieldOfView * Constants.FOV_SCALE, 0.1f, 3f), aspectRatio, ViewNear, ViewFar);
            ViewProjection = View * Projection;
            Frustum = new BoundingFrustum(ViewProjection);
        }
    }
}
