/*
 * Loads an effect model with blend mesh 0 and a warm-tinted light enabled, then runs the base
 * model load.
 */
namespace Client.Main.Objects.Effects;

public class MoveTargetPostEffectObject : ModelObject
{
    public override async Task Load()
    {
        this.Model = await Content.BMDLoader.Instance.Prepare("Effect/MoveTargetPosEffect.bmd");
        this.BlendMesh = 0;
        this.LightEnabled = true;
        this.Light = new(1.0f, 0.7f, 0.3f);
        await base.Load();
    }
}
