/*
 * Loads the Fire.bmd skill mesh as an endlessly playing model with additive mesh blending, an
 * orange-red light of its own, and transparent depth-read drawing, so it glows over the scene
 * without writing depth.
 */
using Client.Main.Content;
using Client.Main.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

public sealed class FireBallCoreModel : ModelObject
{
    public FireBallCoreModel()
    {
        ContinuousAnimation = true;
        AnimationSpeed = 7f;
        BlendMesh = 1;
        BlendMeshState = BlendState.Additive;
        BlendMeshLight = 0.9f;
        LightEnabled = true;
        Light = new Vector3(1f, 0.25f, 0.08f);
        IsTransparent = true;
        DepthState = DepthStencilState.DepthRead;
    }

    public override async Task Load()
    {
        Model = await BMDLoader.Instance.Prepare("Skill/Fire.bmd");
        await base.Load();
    }
}
