/*
 * Base for Summoner book summons. It draws a shared casting circle and leaves the summoned
 * creature to subclasses. The constructor fixes the target corner, the cast yaw and a summon level
 * taken from the caster's weapon. OnStart snaps the target to the terrain, seeds the casting
 * timers and calls OnSummon. Each tick advances the casting circle before the creature, and
 * drawing renders the ground decals, then the seven circle models, then the creature. The effect
 * stays alive while the casting parts or the creature still have content.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Summoner;

internal abstract class SummonBookEffectBase : SourceSkillEffectBase
{
    private const string ImpactTexturePath = "Effect/empact01.jpg";
    private const string LightTexturePath = "Effect/flare01.jpg";

    /// <summary>
    /// These seven model paths line up by index with CastingSpin, _castingRenderers and
    /// _castingModels. Index 6 is the central model, which gets special life, scale and growth.
    /// </summary>
    private static readonly string[] CastingModelPaths =
    {
        "Effect/Suhwanzin1.bmd", "Effect/Suhwanzin11.bmd",
        "Effect/Suhwanzin111.bmd", "Effect/Suhwanzin2.bmd",
        "Effect/Suhwanzin22.bmd", "Effect/Suhwanzin222.bmd",
        "Effect/Suhwanzin4.bmd"
    };

    /// <summary>
    /// Yaw speed in degrees per unit of factor. Neighbouring rings spin in opposite directions, and
    /// index 6 does not spin.
    /// </summary>
    private static readonly float[] CastingSpin =
    {
        -3f, 3f, -3f, 3f, -3f, 3f, 0f
    };

    private readonly SourceModelRenderer[] _castingRenderers = new SourceModelRenderer[CastingModelPaths.Length];
    private readonly CastingModel[] _castingModels = new CastingModel[CastingModelPaths.Length];

    private Texture2D _impactTexture;
    private Texture2D _lightTexture;

    /// <summary>
    /// Centre of the casting circle, captured from the caster's position in OnStart.
    /// </summary>
    private Vector3 _origin;
    /// <summary>
    /// The magic9 fields drive the two additive impact decals. The magic10 fields drive the layered
    /// negative-blend light decal.
    /// </summary>
    private Vector3 _magic9Light;
    private float _magic9Alpha = 1f;
    private float _magic9Life;
    private Vector3 _magic9HeadAngle;
    private float _magic10Life;
    private float _magic10Alpha;

    protected SummonBookEffectBase(WalkerObject caster, Vector3 targetTileCorner, int maxQuads)
        : base(caster, maxQuads: maxQuads)
    {
        TargetCorner = targetTileCorner;
        // The yaw is computed once, from the caster's position at construction towards the target
        // corner. It is not updated if the caster moves later.
        CastYaw = SourceJointMath.CreateAngle(
            caster.WorldPosition.Translation.X,
            caster.WorldPosition.Translation.Y,
            targetTileCorner.X,
            targetTileCorner.Y);
        SummonLevel = ResolveSummonLevel(caster);
    }

    protected Vector3 TargetCorner { get; private set; }
    protected float CastYaw { get; }
    protected int SummonLevel { get; }
    protected Vector3 CastAngle => new(0f, 0f, CastYaw);
    protected abstract Vector3[] CastingPalette { get; }

    /// <summary>
    /// Maps weapon item level to a summon tier: levels 0–6 give 0, 7–10 give 1, and 11 or more give
    /// 2. For example, level 9 fails the check below 11, passes the check of at least 7, and gives
    /// 1. A non-player caster or an empty weapon counts as level 0.
    /// </summary>
    private static int ResolveSummonLevel(WalkerObject caster)
    {
        int level = caster is PlayerObject player ? player.Weapon1?.ItemLevel ?? 0 : 0;
        return level < 11 ? level >= 7 ? 1 : 0 : 2;
    }

    protected override async Task LoadEffectContent()
    {
        _impactTexture = await LoadTexture(ImpactTexturePath);
        _lightTexture = await LoadTexture(LightTexturePath);
        for (int i = 0; i < CastingModelPaths.Length; i++)
        {
            SourceModelRenderer renderer = await LoadModel(CastingModelPaths[i]);
            // Animation speed is set to zero so the circle models stay static. A null renderer is
            // stored as is and skipped when drawing.
            if (renderer != null) renderer.AnimationSpeed = 0f;
            _castingRenderers[i] = renderer;
        }
        // Creature assets load last, after the shared textures and models.
        await LoadCreatureContent();
    }

    protected sealed override void OnStart()
    {
        _origin = CasterPosition;
        // Only the height changes: the target corner's Z is replaced by the terrain height under
        // it.
        TargetCorner = new Vector3(TargetCorner.X, TargetCorner.Y, TerrainHeight(TargetCorner));
        // The palette must hold at least four colours. Index 0 lights the impact decals, and
        // indices 1–3 light the three ring groups.
        Vector3[] palette = CastingPalette;
        _magic10Life = 44f;
        _magic10Alpha = 0f;
        _magic9Life = 40f;
        _magic9Alpha = 1f;
        _magic9Light = palette[0];
        _magic9HeadAngle = Vector3.Zero;

        for (int i = 0; i < _castingModels.Length; i++)
        {
            // Models 0–2 take palette[1], models 3–5 take palette[2], and model 6 takes
            // palette[3]. Model 6 lives 25 instead of 40 and starts at full scale.
            _castingModels[i] = new CastingModel
            {
                Live = true,
                LifeTime = i == 6 ? 25f : 40f,
                Scale = i == 6 ? 1f : 0.9f,
                Yaw = CastYaw,
                BlendMeshLight = 0f,
                Light = i < 3 ? palette[1] : i < 6 ? palette[2] : palette[3],
            };
        }

        // OnSummon runs after every casting field is reset, so subclasses can rely on them.
        OnSummon();
    }

    protected abstract Task LoadCreatureContent();
    protected abstract void OnSummon();

    protected sealed override void OnTick(float factor)
    {
        TickCasting(factor);
        TickCreature(factor);
    }

    private void TickCasting(float factor)
    {
        // The alpha step is the same on every call, while life drains by factor. Above life 20
        // alpha rises by 0.05 until it reaches 1, and below 20 it falls by 0.03.
        if (_magic10Life > 0f)
        {
            if (_magic10Life < 20f) _magic10Alpha -= 0.03f;
            else if (_magic10Alpha < 1f) _magic10Alpha += 0.05f;
            _magic10Life -= factor;
        }

        if (_magic9Life > 0f)
        {
            if (_magic9Life < 20f) _magic9Alpha -= 0.05f;
            else if (_magic9Alpha < 1f) _magic9Alpha += 0.05f;
            // Only the Y and Z components are read, as decal rotations in OnDraw.
            _magic9HeadAngle += new Vector3(4f, -8f, 4f) * factor;
            _magic9Life -= factor;
        }

        for (int i = 0; i < _castingModels.Length; i++)
        {
            ref CastingModel model = ref _castingModels[i];
            if (!model.Live) continue;
            // The blend fades in up to 0.5, then fades out once life drops under 20.
            if (model.LifeTime < 20f) model.BlendMeshLight -= 0.03f;
            else if (model.BlendMeshLight < 0.5f) model.BlendMeshLight += 0.05f;
            model.Yaw += CastingSpin[i] * factor;
            // The central model keeps growing. At factor 1 over its 25 life it goes from scale 1
            // to 16.
            if (i == 6) model.Scale += 0.6f * factor;
            model.LifeTime -= factor;
            if (model.LifeTime <= 0f) model.Live = false;
        }
    }

    protected abstract void TickCreature(float factor);

    protected sealed override bool HasActiveContent()
    {
        // Creature content only keeps the effect alive after every casting part has expired.
        if (_magic9Life > 0f || _magic10Life > 0f) return true;
        for (int i = 0; i < _castingModels.Length; i++) if (_castingModels[i].Live) return true;
        return HasCreatureContent();
    }

    protected abstract bool HasCreatureContent();

    protected sealed override void OnDraw()
    {
        TerrainControl terrain = World?.Terrain;

        if (_magic10Life > 0f
            && Batch.Begin(_lightTexture, Blendings.Negative, DepthStencilState.DepthRead,
                SamplerState.LinearClamp))
        {
            Vector3 fade = Vector3.One * _magic10Alpha;
            // Fewer stacked layers are drawn as life runs out. Life 10 fails the checks below 3, 6
            // and 9 and passes the check below 12, giving 4 overlapping decals. Life under 3 gives
            // one.
            int layers = _magic10Life < 3f ? 1
                : _magic10Life < 6f ? 2
                : _magic10Life < 9f ? 3
                : _magic10Life < 12f ? 4 : 5;
            for (int i = 0; i < layers; i++)
                Batch.AddTerrainDecal(terrain, _origin.X, _origin.Y,
                    12f, 12f,
                    fade, -CastYaw, 1f, 5f);
            Batch.End();
        }

        if (_magic9Life > 0f
            && Batch.Begin(_impactTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead,
                SamplerState.LinearClamp))
        {
            Vector3 light = _magic9Light * _magic9Alpha;
            // Two impact decals at slightly different sizes turn at different rates, using the Y
            // and Z head angles.
            Batch.AddTerrainDecal(terrain, _origin.X, _origin.Y,
                2.4f, 2.4f,
                light, _magic9HeadAngle.Y, 1f, 5f);
            Batch.AddTerrainDecal(terrain, _origin.X, _origin.Y,
                2.88f, 2.88f,
                light, _magic9HeadAngle.Z, 1f, 5f);
            Batch.End();
        }

        for (int i = 0; i < _castingModels.Length; i++)
        {
            ref CastingModel model = ref _castingModels[i];
            SourceModelRenderer renderer = _castingRenderers[i];
            if (!model.Live || renderer == null) continue;
            // Without terrain, the base light is zero and only the model's own colour is used.
            Vector3 terrainLight = terrain?.EvaluateTerrainLight(_origin.X, _origin.Y) ?? Vector3.Zero;
            Vector3 light = terrainLight + model.Light;
            // The blend is rounded to steps of 1/50. For example, 0.437 becomes round(21.85)/50 =
            // 0.44.
            float quantizedBlend = MathF.Round(model.BlendMeshLight * 50f) / 50f;
            renderer.DrawInstance(_origin, new Vector3(0f, 0f, MathHelper.ToRadians(model.Yaw)),
                model.Scale, light, quantizedBlend, 1f);
        }

        // The creature is drawn after the casting circle, so it appears over it.
        DrawCreature();
    }

    protected abstract void DrawCreature();

    private struct CastingModel
    {
        public bool Live;
        public float LifeTime;
        public float Scale;
        public float Yaw;
        public float BlendMeshLight;
        public Vector3 Light;
    }
}
