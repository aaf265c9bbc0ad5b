using Microsoft.Xna.Framework;

namespace Client.Main.Objects
{
    /// <summary>
    /// A weapon held on one of its parent's bones (a hand), following that bone, drawn with the
    /// extra passes of its item.
    /// </summary>
    public class WeaponObject : ModelObject
    {
        public WeaponObject(int parentBoneLink)
        {
            ParentBoneLink = parentBoneLink;
            RenderShadow = false;
        }

        public int ParentBoneLink { get; }

        protected override bool IsOverlayOnlyMesh(int mesh) => IsSpecialItemOverlayOnlyMesh(mesh);

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            DrawSpecialItemPasses(gameTime);
        }

        public override Matrix WorldPosition
        {
            get
            {
                var local = Matrix.CreateScale(Scale) * Matrix.CreateTranslation(Position);
                if (Parent is not ModelObject owner)
                    return local;
                var bones = owner.GetBoneTransforms();
                var bone = ParentBoneLink >= 0 && ParentBoneLink < bones.Length ? bones[ParentBoneLink] : Matrix.Identity;
                return local * bone * owner.WorldPosition;
            }
        }
    }
}
