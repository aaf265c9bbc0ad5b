/*
 * Loads a BMD model by path and shows it as a transparent, lit and continuously animated object
 * without a shadow. Its meshes are always blended additively, and the constructor flag picks the
 * blend state for the whole model. Remove detaches the model from its parent or world and disposes
 * it.
 */
using System.Threading.Tasks;
using Client.Main.Content;
using Client.Main.Graphics;
using Client.Main.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Support;

/// <summary>
/// A BMD effect body (.bmd bullets, burst parts, fans, meteors) rendered with an
/// additive "bright" state or non-premultiplied blending.
/// </summary>
public sealed class SourceFxModel : ModelObject
{
    private readonly string _modelPath;

    public SourceFxModel(string modelPath, bool bright)
    {
        _modelPath = modelPath;
        ContinuousAnimation = true;
        AnimationSpeed = 4f;
        LightEnabled = true;
        RenderShadow = false;
        IsTransparent = true;
        AffectedByTransparency = true;
        DepthState = DepthStencilState.DepthRead;
        BlendMeshState = Blendings.OneOneAdditive;
        // When bright is true, the whole model uses additive blending. Otherwise it uses
        // non-premultiplied alpha blending, while the mesh blend stays additive.
        BlendState = bright ? Blendings.OneOneAdditive : BlendState.NonPremultiplied;
        Light = Vector3.One;
        BlendMeshLight = 1f;
    }

    protected override bool ForceTwoSidedMeshes => true;

    public override async Task Load()
    {
        try
        {
            // A failed load sets Model to null, but base.Load still runs, so the object continues
            // its normal lifecycle without geometry.
            Model = await BMDLoader.Instance.Prepare(_modelPath, null);
        }
        catch
        {
            Model = null;
        }

        await base.Load();
    }

    public void Remove()
    {
        // This check makes Remove safe to call more than once. SourceFxEffect calls it for every
        // tracked slot, including models that are already disposed.
        if (Status == GameControlStatus.Disposed)
        {
            return;
        }

        if (Parent is not null)
        {
            Parent.Children.Remove(this);
        }
        else
        {
            World?.RemoveObject(this);
        }

        Dispose();
    }
}
