/*
 * Sets up a model object to draw as a faint, alpha-blended overlay at 35 percent opacity, lit by a
 * fixed warm color, with lighting, sunlight and shadow turned off.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Vector3 = Microsoft.Xna.Framework.Vector3;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Translucent weapon overlay used by Twisting Slash wheel pieces.
/// </summary>
public sealed class TwistingSlashWeaponShadow : ModelObject
{
    public TwistingSlashWeaponShadow()
    {
        IsTransparent = true;
        AffectedByTransparency = true;
        BlendState = BlendState.AlphaBlend;
        BlendMeshState = BlendState.AlphaBlend;
        BlendMesh = -2;
        BlendMeshLight = 0.35f;
        Alpha = 0.35f;
        LightEnabled = false;
        Light = new Vector3(0.35f, 0.3f, 0.25f);
        RenderShadow = false;
        UseSunLight = false;
        // Reads depth but does not write it, so later draws are not blocked by the overlay.
        DepthState = DepthStencilState.DepthRead;
    }
}
