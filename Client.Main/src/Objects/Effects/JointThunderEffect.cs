/*
 * A sprite object that draws one fixed texture with additive blending and lighting enabled at full
 * white. Its Update only passes through to the base class.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

public class JointThunderEffect : SpriteObject
{
    public override string TexturePath => "Effect/JointThunder01.jpg";

    public JointThunderEffect()
    {
        BlendState = BlendState.Additive;
        LightEnabled = true;
        Light = Vector3.One;
    }

    public override void Update(GameTime gameTime) => base.Update(gameTime);
}
