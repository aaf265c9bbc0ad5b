/*
 * Plays the Summoner Weakness or Enervation curse release. The constructor flag chooses the skill,
 * the colours and the sound. OnRelease captures the caster's position as the centre, seeds five
 * layered ground decals, three spinning circle models and two particle emitters, and plays the
 * sound. Each tick fades and grows the decals, spins the models, spawns particles at random points
 * above the centre and moves every live particle. The effect stays alive until all of these have
 * expired. Drawing covers the decals and models in the world pass and the particle pool in the
 * particle pass.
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

internal sealed class SummonerCurseEffect : AliceSkillEffectBase
{
    private const string ZinTexturePath = "Effect/mzine_typer2.jpg";
    private const string WeaknessSound = "Sound/SE_Ch_summoner_weakness.wav";
    private const string EnervationSound = "Sound/SE_Ch_summoner_innovation.wav";
    private static readonly string[] CircleModels =
    {
        "Effect/Suhwanzin2.bmd", "Effect/Suhwanzin22.bmd", "Effect/Suhwanzin222.bmd"
    };

    private readonly bool _weakness;
    /// <summary>
    /// Five ground decal layers. SubType 0 and 1 fade in place, and SubType 2 layers grow as they
    /// fade.
    /// </summary>
    private readonly Zin[] _zins = new Zin[5];
    /// <summary>
    /// These renderers line up by index with _modelYaw.
    /// </summary>
    private readonly SourceModelRenderer[] _models = new SourceModelRenderer[3];
    private readonly float[] _modelYaw = new float[3];
    /// <summary>
    /// One pool holds both the shiny and the pin particles, with room for 96.
    /// </summary>
    private readonly SourceShinyPinPool _particles = new(96);

    private Texture2D _zinTexture;
    private Texture2D _shiny6Texture;
    private Texture2D _lightTexture;

    private Vector3 _center;
    private Vector3 _modelLight;
    private Vector3 _emitterLight;
    private float _modelLife;
    private float _modelBlendLight;
    private float _shinyLife;
    private float _pinLife;

    public SummonerCurseEffect(WalkerObject caster, bool weakness)
        : base(caster, weakness ? Skill.Weakness : Skill.Enervation, maxQuads: 256)
    {
        _weakness = weakness;
    }

    protected override async Task LoadReleaseContent()
    {
        _zinTexture = await LoadTexture(ZinTexturePath);
        _shiny6Texture = await LoadTexture("Effect/shiny05.jpg");
        _lightTexture = await LoadTexture("Effect/flare01.jpg");
        for (int i = 0; i < CircleModels.Length; i++)
        {
            SourceModelRenderer renderer = await LoadModel(CircleModels[i]);
            if (renderer != null) renderer.AnimationSpeed = 0f;
            _models[i] = renderer;
        }
    }

    protected override void OnRelease()
    {
        // The centre is fixed at release, so the curse stays where it was cast if the caster walks
        // away.
        _center = CasterPosition;
        // Weakness uses a strong red accent. Enervation uses the same green-teal for both accent
        // and ascension.
        Vector3 accent = _weakness
            ? new Vector3(2.0f, 0.1f, 0.1f)
            : new Vector3(0.25f, 1.0f, 0.7f);
        Vector3 ascension = _weakness
            ? new Vector3(2.0f, 0.4f, 0.3f)
            : new Vector3(0.25f, 1.0f, 0.7f);

        // Layer 0 is a wide decal that fades in from zero. The others start fully visible, and
        // layers 2–4 start small and grow.
        _zins[0] = new Zin { SubType = 1, Scale = 7f, Alpha = 0f, LifeTime = 40f, Light = accent };
        _zins[1] = new Zin { SubType = 0, Scale = 2f, Alpha = 1f, LifeTime = 50f, Light = ascension };
        _zins[2] = new Zin { SubType = 2, Scale = 1f, Alpha = 1f, LifeTime = 30f, Light = ascension };
        _zins[3] = new Zin { SubType = 2, Scale = 0.2f, Alpha = 1f, LifeTime = 30f, Light = ascension };
        _zins[4] = new Zin { SubType = 2, Scale = 0.1f, Alpha = 1f, LifeTime = 30f, Light = ascension };

        _modelLight = ascension;
        _modelLife = 40f;
        _modelBlendLight = 0f;
        // All three circles start at the caster's facing and then spin apart.
        _modelYaw[0] = _modelYaw[1] = _modelYaw[2] = CasterYawDegrees;
        _emitterLight = _weakness ? new Vector3(1.4f, 0.2f, 0.2f) : ascension;
        _shinyLife = 24f;
        _pinLife = 40f;

        SoundController.Instance.PlayBuffer(_weakness ? WeaknessSound : EnervationSound);
    }

    protected override void TickRelease(float factor)
    {
        for (int i = 0; i < _zins.Length; i++)
        {
            ref Zin zin = ref _zins[i];
            if (zin.LifeTime <= 0f) continue;
            switch (zin.SubType)
            {
                // SubType 0 fades out below life 20, and otherwise rises towards full alpha.
                // Unlike the summon book circle, these steps are scaled by factor.
                case 0:
                    if (zin.LifeTime < 20f) zin.Alpha -= 0.05f * factor;
                    else if (zin.Alpha < 1f) zin.Alpha += 0.05f * factor;
                    break;
                // The wide SubType 1 layer only climbs to an alpha of about 0.7, and fades more
                // slowly.
                case 1:
                    if (zin.LifeTime < 20f) zin.Alpha -= 0.03f * factor;
                    else if (zin.Alpha < 0.7f) zin.Alpha += 0.06f * factor;
                    break;
                default:
                    // Growth stops once the scale reaches 3.5. At factor 1, a layer starting at
                    // scale 1 gets there after about 25 ticks, and one starting at 0.1 reaches
                    // about 3.1 before its 30 life ends.
                    if (zin.Scale < 3.5f) zin.Scale += 0.1f * factor;
                    if (zin.LifeTime < 20f) zin.Alpha -= 0.05f * factor;
                    else if (zin.Alpha < 1f) zin.Alpha += 0.05f * factor;
                    break;
            }
            zin.LifeTime -= factor;
        }

        if (_modelLife > 0f)
        {
            // The blend steps are fixed per call, not scaled by factor. The model fades in to 0.5,
            // then fades out below life 20.
            if (_modelLife < 20f) _modelBlendLight -= 0.03f;
            else if (_modelBlendLight < 0.5f) _modelBlendLight += 0.05f;
            // The middle ring turns against the outer two.
            _modelYaw[0] += 3f * factor;
            _modelYaw[1] -= 3f * factor;
            _modelYaw[2] += 3f * factor;
            _modelLife -= factor;
        }

        FPSCounter fps = FPSCounter.Instance;
        if (_shinyLife > 0f)
        {
            Vector3 position = RandomEmitterPosition();
            // A shiny particle spawns only on ticks where RandFPSCheck(1) passes. The emitter
            // still runs for 24 units of life.
            if (fps.RandFPSCheck(1)) _particles.SpawnShiny(position, _emitterLight, 0.5f, factor);
            _shinyLife -= factor;
        }
        if (_pinLife > 0f)
        {
            Vector3 position = RandomEmitterPosition();
            // Pins need both checks to pass, so they spawn less often than shinies.
            if (fps.RandFPSCheck(2) && fps.RandFPSCheck(1))
                _particles.SpawnPin(position, _emitterLight, 1f, factor);
            _pinLife -= factor;
        }
        // Particles keep moving after both emitters stop. HasLive then keeps the effect alive
        // until they finish.
        _particles.Move(factor);
    }

    /// <summary>
    /// Random.Next excludes its upper bound, so X and Y fall within −250 to +249 of the centre. Z
    /// ends up between 51 and 150 above it.
    /// </summary>
    private Vector3 RandomEmitterPosition() => new(
        _center.X + MuGame.Random.Next(-250, 250),
        _center.Y + MuGame.Random.Next(-250, 250),
        _center.Z - MuGame.Random.Next(0, 100) + 150f);

    protected override bool HasReleaseContent()
    {
        if (_modelLife > 0f || _shinyLife > 0f || _pinLife > 0f || _particles.HasLive) return true;
        for (int i = 0; i < _zins.Length; i++) if (_zins[i].LifeTime > 0f) return true;
        return false;
    }

    protected override void DrawReleaseWorld()
    {
        TerrainControl terrain = World?.Terrain;
        if (Batch.Begin(_zinTexture, Blendings.OneOneAdditive,
            DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < _zins.Length; i++)
            {
                ref Zin zin = ref _zins[i];
                if (zin.LifeTime <= 0f) continue;
                // For a SubType 1 layer at alpha 0.7, the colour is the light × 0.28. SubType 0 is
                // drawn at double its alpha.
                Vector3 colour = zin.SubType switch
                {
                    0 => zin.Light * (zin.Alpha * 2f),
                    1 => zin.Light * (zin.Alpha / 2.5f),
                    _ => zin.Light * zin.Alpha,
                };
                // Every layer is centred on the release point with no rotation.
                Batch.AddTerrainDecal(terrain, _center.X, _center.Y,
                    zin.Scale, zin.Scale, colour, 0f, 1f, 5f);
            }
            Batch.End();
        }

        // The ground decals still draw after the models expire, but the models stop drawing.
        if (_modelLife <= 0f) return;
        Vector3 modelLight = (terrain?.EvaluateTerrainLight(_center.X, _center.Y) ?? Vector3.Zero)
            + _modelLight;
        // The blend is rounded to 1/50 steps before drawing, as in the summon book circle.
        float quantizedBlend = MathF.Round(_modelBlendLight * 50f) / 50f;
        for (int i = 0; i < _models.Length; i++)
        {
            SourceModelRenderer model = _models[i];
            // A model that failed to load is null and is skipped.
            model?.DrawInstance(_center, new Vector3(0f, 0f, MathHelper.ToRadians(_modelYaw[i])),
                0.6f, modelLight, quantizedBlend, 1f);
        }
    }

    /// <summary>
    /// This curse draws no sprites in that pass.
    /// </summary>
    protected override void DrawReleaseSprites() { }

    protected override void DrawReleaseParticles()
    {
        _particles.Draw(Batch, _shiny6Texture, _lightTexture, PinTexture);
    }

    private struct Zin
    {
        public int SubType;
        public float Scale;
        public float Alpha;
        public float LifeTime;
        public Vector3 Light;
    }
}
