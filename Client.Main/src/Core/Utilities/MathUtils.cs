using Client.Main.Objects.Effects.Support;
using Microsoft.Xna.Framework;

namespace Client.Main.Core.Utilities
{
    public static class MathUtils
    {
        /// <summary>
        /// The rotation of the game's angle triple (radians), the same basis as
        /// <see cref="SourceMath.Basis"/>: world objects, bones and effects all turn alike.
        /// </summary>
        public static Quaternion AngleQuaternion(Vector3 angles)
        {
            SourceMath.Basis(new Vector3(MathHelper.ToDegrees(angles.X), MathHelper.ToDegrees(angles.Y), MathHelper.ToDegrees(angles.Z)),
                out var x, out var y, out var z);
            var rotation = new Matrix(
                x.X, x.Y, x.Z, 0,
                y.X, y.Y, y.Z, 0,
                z.X, z.Y, z.Z, 0,
                0, 0, 0, 1);
            return Quaternion.CreateFromRotationMatrix(rotation);
        }
    }
}
