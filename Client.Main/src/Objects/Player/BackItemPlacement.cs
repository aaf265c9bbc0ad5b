using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Player
{
    /// <summary>
    /// How an item carried by a player sits on it: the item's own scale and offset, then the
    /// bone it hangs on, then the player in the world (as <see cref="WeaponObject.WorldPosition"/>
    /// composes it).
    /// </summary>
    public static class BackItemPlacement
    {
        public static Matrix Compose(float scale, Vector3 offset, Matrix bone, Matrix owner)
            => Matrix.CreateScale(scale) * Matrix.CreateTranslation(offset) * bone * owner;

        /// <summary>
        /// Composes the placement for a set of bone poses and player facings and takes it apart
        /// again (the item's matrix times the inverse of bone and owner must give back its own
        /// scale and offset); returns the largest element error found.
        /// </summary>
        public static float SelfCheck()
        {
            float maxError = 0f;
            for (int facing = 0; facing < 8; facing++)
            {
                var owner = Matrix.CreateRotationZ(facing * MathHelper.PiOver4) * Matrix.CreateTranslation(13500f, 12800f, 170f);
                for (int pose = 0; pose < 4; pose++)
                {
                    var bone = Matrix.CreateFromYawPitchRoll(pose * 0.7f, pose * -0.4f, pose * 0.25f) * Matrix.CreateTranslation(pose * 5f, 20f, 120f - pose * 10f);
                    var offset = new Vector3(pose * 3f, -8f, 15f);
                    float scale = 0.8f + pose * 0.1f;
                    var item = Compose(scale, offset, bone, owner);
                    var expected = Matrix.CreateScale(scale) * Matrix.CreateTranslation(offset);
                    var local = item * Matrix.Invert(bone * owner);
                    maxError = Math.Max(maxError, MaxDifference(local, expected));
                }
            }

            return maxError;
        }

        private static float MaxDifference(Matrix a, Matrix b)
        {
            float max = 0f;
            for (int i = 0; i < 16; i++)
                max = Math.Max(max, Math.Abs(a[i] - b[i]));
            return max;
        }
    }
}
