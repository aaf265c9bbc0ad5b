/*
 * Plays a two-part skill effect: a blow near the caster and a blow at the target position. Models
 * and particles live in fixed-size pools of structs, each with a Live flag. A spawn takes the
 * first free slot and is dropped silently when the pool is full. OnStart sets the blow positions
 * and `_ownerAngle` that every later step reads. OnTick ages the blows, fires spawns at set
 * lifetime thresholds, then moves all pooled items. OnDraw renders decals, model instances grouped
 * by kind, flare sprites and particles, and HasActiveContent reports whether anything is still
 * live.
 */
using System;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Strike of Destruction: a blow in front of the caster that throws a line of
/// ground cracks towards the target, and a blow at the target that splashes
/// waterfall and smoke particles and spawns night-water and crack models.
/// Both blows leave terrain decals and fade out; the caster-side blow also
/// shakes the camera for its first ticks.
/// </summary>
internal sealed class StrikeOfDestructionEffect : SourceSkillEffectBase
{
    private const string DecalTexturePath = "Effect/flareBlue.jpg";
    private const string SwordTexturePath = "Effect/SwordEff_mono.jpg";
    private const string LightTexturePath = "Effect/flare01.jpg";
    private const string Waterfall3TexturePath = "Effect/WATERFALL3.jpg";
    private const string Waterfall5TexturePath = "Effect/WATERFALL5.jpg";
    private const string SmokeTexturePath = "Effect/smoke01.jpg";
    /// <summary>
    /// Added to each kind's shared frame counter per unit of `factor`: at factor 1, a 25-tick model
    /// advances 7.5 frames.
    /// </summary>
    private const float ModelVelocity = 0.3f;

    /// <summary>
    /// Indexed by `(int)Kind` in LoadEffectContent, so the order must match the enum order of
    /// `Kind`.
    /// </summary>
    private static readonly string[] ModelPaths =
    {
        "Effect/nightwater01.bmd", "Effect/knight_plancrack_a.bmd",
        "Effect/knight_plancrack_b.bmd", "Effect/knight_plancrack_grand.bmd",
    };

    /// <summary>
    /// `Count` is not a real kind; it sizes the per-kind arrays, so a new kind also needs a
    /// matching `ModelPaths` entry.
    /// </summary>
    private enum Kind { NightWater, CrackA, CrackB, CrackGrand, Count }

    /// <summary>
    /// LifeTime counts down from 40, but a blow only acts and draws once it is at or below 24, so
    /// the first 16 units are a silent delay.
    /// </summary>
    private struct Blow
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Light;
        public float LifeTime;
    }

    /// <summary>
    /// Alpha fades on its own schedule beside LifeTime, and draw skips an instance whose Alpha is
    /// at or below 0 even while it is still live.
    /// </summary>
    private struct ModelFx
    {
        public bool Live;
        public Kind Kind;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Light;
        public float Scale;
        public float Alpha;
        public float LifeTime;
    }

    /// <summary>
    /// Used by both the waterfall pool and the smoke pool, and each pool reads only the fields it
    /// needs.
    /// </summary>
    private struct Particle
    {
        public bool Live;
        // WATERFALL5 or WATERFALL3.
        public bool Waterfall5;
        public Vector3 Position;
        public Vector3 Light;
        public float VelocityZ;
        public float Scale;
        // Smoke only.
        public float Gravity;
        // Smoke only.
        public float Rotation;
        public float LifeTime;
    }

    /// <summary>
    /// Null makes the impact land at the caster's own position.
    /// </summary>
    private readonly Vector3? _target;
    private Texture2D _decalTexture;
    private Texture2D _swordTexture;
    private Texture2D _lightTexture;
    private Texture2D _waterfall3Texture;
    private Texture2D _waterfall5Texture;
    private Texture2D _smokeTexture;
    private Blow _blow0;
    private Blow _blow1;

    // The target's ground position, or the caster's own when there is no target.
    private Vector3 _startPosition;

    // Angle of the caster-side effects: only the caster's yaw.
    private Vector3 _ownerAngle;

    /// <summary>
    /// Pool capacities: spawns beyond these counts are dropped, not queued.
    /// </summary>
    private readonly ModelFx[] _models = new ModelFx[48];
    private readonly Particle[] _waterfalls = new Particle[192];
    private readonly Particle[] _smokes = new Particle[128];

    /// <summary>
    /// A slot stays null when its model fails to load, and OnDraw then skips that kind.
    /// </summary>
    private readonly SourceModelRenderer[] _renderers = new SourceModelRenderer[(int)Kind.Count];

    // One shared frame counter per model kind.
    private readonly float[] _kindFrame = new float[(int)Kind.Count];

    public StrikeOfDestructionEffect(WalkerObject caster, Vector3? target)
        : base(caster, 0f, 0f, 1024)
    {
        _target = target;
    }

    protected override async Task LoadEffectContent()
    {
        _decalTexture = await LoadTexture(DecalTexturePath);
        _swordTexture = await LoadTexture(SwordTexturePath);
        _lightTexture = await LoadTexture(LightTexturePath);
        _waterfall3Texture = await LoadTexture(Waterfall3TexturePath);
        _waterfall5Texture = await LoadTexture(Waterfall5TexturePath);
        _smokeTexture = await LoadTexture(SmokeTexturePath);
        for (int kind = 0; kind < (int)Kind.Count; kind++)
        {
            SourceModelRenderer renderer = await LoadModel(ModelPaths[kind], -2, -1);
            if (renderer == null)
            {
                // A missing model still lets instances of its kind be pooled and aged; they are
                // simply never drawn.
                continue;
            }

            // Static models: the frame is driven by _kindFrame.
            renderer.AnimationSpeed = 0f;
            _renderers[kind] = renderer;
        }
    }

    protected override void OnStart()
    {
        Vector3 caster = CasterPosition;
        _ownerAngle = new Vector3(0f, 0f, CasterYawDegrees);
        Vector3 target = _target ?? caster;
        // The target's X and Y with the caster's Z, so the crack line built in SpawnCasterCracks
        // stays level.
        _startPosition = new Vector3(target.X, target.Y, caster.Z);
        // The (-20, -100, 0) offset is rotated by the caster's yaw, so the blow follows the
        // caster's facing.
        _blow0 = new Blow
        {
            Live = true,
            LifeTime = 40f,
            Light = new Vector3(1.2f, 1.2f, 1.2f),
            Position = caster + SourceJointMath.Rotate(new Vector3(-20f, -100f, 0f), _ownerAngle),
        };
        _blow1 = new Blow
        {
            Live = true,
            LifeTime = 40f,
            Light = new Vector3(1.2f, 1.2f, 1.2f),
            Position = new Vector3(_startPosition.X, _startPosition.Y, _startPosition.Z + 150f),
        };
    }

    protected override void OnTick(float factor)
    {
        // Raising the per-unit multiplier to `factor` makes the fade independent of tick length:
        // two ticks at factor 1 fade the same as one tick at factor 2.
        float fade = MathF.Pow(0.952381f, factor);

        // --- blow 0: in front of the caster ---
        if (_blow0.Live)
        {
            if (_blow0.LifeTime <= 24f)
            {
                // Between lifetime 24 and 15 the shake strength is (Next(8) - 4) * 0.1, so from
                // -0.4 to 0.3. Below 15 it is set to 0 on every tick, which stops the shake.
                Camera.Instance.SetEarthQuake(
                    _blow0.LifeTime >= 15f ? (MuGame.Random.Next(8) - 4) * 0.1f : 0f);
                // The trigger fires while the truncated lifetime is 23. At factor 1 (40, 39, … 23)
                // it fires once. At factor 0.5 it fires at 23.5 and again at 23.0. At factor 2 (…
                // 24, 22) it never fires.
                if ((int)_blow0.LifeTime == 23)
                {
                    SpawnCasterCracks(factor);
                }

                _blow0.Light *= fade;
            }

            // Aging comes after the effects, so the tick that takes LifeTime to 0 still runs them.
            Age(ref _blow0, factor);
        }

        // --- blow 1: at the target ---
        if (_blow1.Live)
        {
            if (_blow1.LifeTime <= 24f)
            {
                // Splashes spawn on every tick with lifetime from 24 down to 15, about ten ticks
                // at factor 1, with up to 15 points each.
                if (_blow1.LifeTime >= 15f)
                {
                    SpawnSplash(factor);
                }

                if ((int)_blow1.LifeTime == 23)
                {
                    var modelLight = new Vector3(0.3f, 0.3f, 1f);
                    if (SourceSkillEffectBase.FpsCheck(1, factor))
                    {
                        SpawnModel(Kind.NightWater, _blow1.Position, _ownerAngle, modelLight, 2f);
                    }

                    if (SourceSkillEffectBase.FpsCheck(1, factor))
                    {
                        SpawnModel(Kind.NightWater, _blow1.Position, _ownerAngle, modelLight, 1f);
                    }

                    if (SourceSkillEffectBase.FpsCheck(1, factor))
                    {
                        SpawnModel(Kind.CrackGrand, _blow1.Position, _ownerAngle, modelLight, 0.2f);
                    }
                }

                _blow1.Light *= fade;
            }

            Age(ref _blow1, factor);
        }

        // Models and particles keep moving after both blows die, so they finish their own
        // lifetimes.
        MoveModels(factor);
        MoveParticles(factor);
    }

    private static void Age(ref Blow blow, float factor)
    {
        blow.LifeTime -= factor;
        if (blow.LifeTime <= 0f)
        {
            blow.Live = false;
        }
    }

    // Two night-water models and a plancrack_a at the caster-side blow, then
    // a line of plancrack_b models towards the target, 55 units apart and
    // turned alternately left and right.
    private void SpawnCasterCracks(float factor)
    {
        var modelLight = new Vector3(0.3f, 0.3f, 1f);
        Vector3 origin = _blow0.Position;
        if (SourceSkillEffectBase.FpsCheck(1, factor))
        {
            SpawnModel(Kind.NightWater, origin, _ownerAngle, modelLight, 0.9f);
        }

        if (SourceSkillEffectBase.FpsCheck(1, factor))
        {
            SpawnModel(Kind.NightWater, origin, _ownerAngle, modelLight, 0.9f);
        }

        if (SourceSkillEffectBase.FpsCheck(1, factor))
        {
            SpawnModel(Kind.CrackA, origin, _ownerAngle, modelLight, 1.2f);
        }

        // The direction is normalised only when the length is non-zero. A zero length leaves a
        // zero vector, so every crack then sits at the origin.
        Vector3 line = _startPosition - origin;
        float length = line.Length();
        if (length > 0f)
        {
            line /= length;
        }

        // Count comes from the length in steps of 100, but the spacing is 55. A length of 450
        // gives 5 cracks at 0, 55, 110, 165 and 220 units from the origin.
        int count = (int)(length / 100f) + 1;
        for (int i = 0; i < count; i++)
        {
            Vector3 position = origin + line * (55f * i);
            var angle = _ownerAngle;
            // Even indices turn 10 to 29 degrees one way and odd indices the other, which gives
            // the zig-zag.
            if (i % 2 == 0)
            {
                angle.Z += MuGame.Random.Next(20) + 10;
            }
            else
            {
                angle.Z -= MuGame.Random.Next(20) + 10;
            }

            if (SourceSkillEffectBase.FpsCheck(1, factor))
            {
                SpawnModel(Kind.CrackB, position, angle, modelLight, 1f);
            }
        }
    }

    // 15 jittered points around the impact, each maybe spawning a waterfall
    // (WATERFALL5 or WATERFALL3) and maybe a smoke puff.
    private void SpawnSplash(float factor)
    {
        for (int i = 0; i < 15; i++)
        {
            // Each axis is offset by -150 to 149 units from the impact, including height.
            Vector3 position = _blow1.Position + new Vector3(
                MuGame.Random.Next(300) - 150, MuGame.Random.Next(300) - 150, MuGame.Random.Next(300) - 150);
            // Scale runs from 1.6 to 2.5 in steps of 0.1.
            float scale = 1.6f + MuGame.Random.Next(10) * 0.1f;
            // The texture choice is a separate FpsCheck call from the one that decides whether the
            // waterfall spawns at all.
            bool water5 = SourceSkillEffectBase.FpsCheck(2, factor);
            if (SourceSkillEffectBase.FpsCheck(1, factor))
            {
                SpawnWaterfall(position, scale, water5, factor);
            }

            if (SourceSkillEffectBase.FpsCheck(2, factor)
                && SourceSkillEffectBase.FpsCheck(1, factor))
            {
                SpawnSmoke(position);
            }
        }
    }

    /// <summary>
    /// Takes the first free slot and returns after filling it. When all 48 slots are live, nothing
    /// is spawned.
    /// </summary>
    private void SpawnModel(Kind kind, Vector3 position, Vector3 angle, Vector3 light, float scale)
    {
        for (int i = 0; i < _models.Length; i++)
        {
            if (_models[i].Live)
            {
                continue;
            }

            // The frame counter is shared per kind: it restarts only when no
            // model of that kind is still live.
            if (!AnyLive(kind))
            {
                _kindFrame[(int)kind] = 0f;
            }

            // The whole slot is overwritten with a fresh struct, so nothing from the previous
            // occupant survives before the per-kind changes below.
            _models[i] = new ModelFx
            {
                Live = true,
                Kind = kind,
                Position = position,
                Angle = angle,
                Light = light,
                Scale = scale,
                Alpha = 1f,
            };
            switch (kind)
            {
                // NightWater, CrackA and CrackGrand replace the given yaw with a random one. Only
                // CrackB keeps the caller's turn, plus 90 degrees.
                case Kind.NightWater:
                    _models[i].LifeTime = 25f;
                    _models[i].Angle.Z = MuGame.Random.Next(360);
                    break;
                case Kind.CrackA:
                    _models[i].LifeTime = 25f;
                    _models[i].Angle.Z = MuGame.Random.Next(360);
                    // CrackA gets 0 to 0.45 of extra scale: the 1.2 passed in becomes 1.2 to 1.65.
                    _models[i].Scale = scale + MuGame.Random.Next(10) * 0.05f;
                    _models[i].Position.Z += 10f;
                    break;
                case Kind.CrackB:
                    _models[i].LifeTime = 25f;
                    _models[i].Position.Z += 15f;
                    _models[i].Angle.Z += 90f;
                    break;
                case Kind.CrackGrand:
                    _models[i].LifeTime = 40f;
                    // CrackGrand is called with 0.2, so it ends at 1.2.
                    _models[i].Scale = scale + 1f;
                    _models[i].Position.Z += 30f;
                    _models[i].Angle.Z = MuGame.Random.Next(360);
                    break;
            }

            return;
        }
    }

    /// <summary>
    /// A linear scan over all 48 slots, used both when spawning, to reset a kind's frame, and when
    /// drawing, to skip kinds with nothing live.
    /// </summary>
    private bool AnyLive(Kind kind)
    {
        for (int i = 0; i < _models.Length; i++)
        {
            if (_models[i].Live && _models[i].Kind == kind)
            {
                return true;
            }
        }

        return false;
    }

    // Advances every kind's shared frame counter, then fades and ages each
    // live model.
    private void MoveModels(float factor)
    {
        // Counters advance for every kind even when none of that kind is live; the reset in
        // SpawnModel brings them back to 0.
        for (int kind = 0; kind < (int)Kind.Count; kind++)
        {
            _kindFrame[kind] += ModelVelocity * factor;
        }

        for (int i = 0; i < _models.Length; i++)
        {
            ref ModelFx model = ref _models[i];
            if (!model.Live)
            {
                continue;
            }

            // At factor 1 a 25-unit model loses 0.04 per tick and reaches alpha 0 as it dies.
            // CrackGrand loses 0.03 and reaches 0 after about 33 of its 40 units, so it turns
            // invisible before it expires.
            model.Alpha -= (model.Kind == Kind.CrackGrand ? 0.03f : 0.04f) * factor;
            model.LifeTime -= factor;
            if (model.LifeTime <= 0f)
            {
                model.Live = false;
            }
        }
    }

    private void SpawnWaterfall(Vector3 position, float scale, bool waterfall5, float factor)
    {
        for (int i = 0; i < _waterfalls.Length; i++)
        {
            ref Particle particle = ref _waterfalls[i];
            if (particle.Live)
            {
                continue;
            }

            particle = new Particle
            {
                Live = true,
                Waterfall5 = waterfall5,
                Position = position,
                Light = new Vector3(0.5f, 0.5f, 1f),
                LifeTime = 30f,
            };
            // WATERFALL5 rises slowly at 1 to 3 and grows from the given scale. WATERFALL3 starts
            // at 5 to 9 and takes a scale of 0.5 to 0.95 that ignores the scale argument.
            if (waterfall5)
            {
                particle.VelocityZ = MuGame.Random.Next(3) + 1;
                particle.Scale = scale + (MuGame.Random.Next(5) + 5) * 0.05f * factor;
            }
            else
            {
                particle.VelocityZ = MuGame.Random.Next(5) + 5;
                particle.Scale = (MuGame.Random.Next(10) + 10) * 0.05f;
            }

            return;
        }
    }

    // World time modulo 360 as the smoke's initial spin.
    private void SpawnSmoke(Vector3 position)
    {
        for (int i = 0; i < _smokes.Length; i++)
        {
            ref Particle particle = ref _smokes[i];
            if (particle.Live)
            {
                continue;
            }

            particle = new Particle
            {
                Live = true,
                Position = position,
                Light = Vector3.One,
                LifeTime = 30f,
                Scale = 1f + (MuGame.Random.Next(32) + 48) * 0.01f,
                Rotation = (long)FPSCounter.Instance.WorldTime % 360L,
            };
            return;
        }
    }

    private void MoveParticles(float factor)
    {
        // These are per-unit multipliers of about 1/1.1 for waterfalls and 1/1.08 for smoke,
        // raised to `factor` like the blow fade.
        float lightFade = MathF.Pow(0.9090909f, factor);
        float smokeLightFade = MathF.Pow(0.9259259f, factor);

        // Waterfalls rise, slow down, grow and fade.
        for (int i = 0; i < _waterfalls.Length; i++)
        {
            ref Particle particle = ref _waterfalls[i];
            if (!particle.Live)
            {
                continue;
            }

            // Expiry is checked before motion, so a particle is not moved on the tick it dies.
            particle.LifeTime -= factor;
            if (particle.LifeTime <= 0f)
            {
                particle.Live = false;
                continue;
            }

            particle.Position.Z += particle.VelocityZ * factor;
            particle.Scale += factor * 0.05f;
            // Velocity drops by 0.6 per unit. A WATERFALL3 starting at 5 climbs for about 9 ticks
            // at factor 1, then sinks for the rest of its 30.
            particle.VelocityZ -= 0.6f * factor;
            particle.Light *= lightFade;
        }

        // Smoke rises faster over time, grows and fades.
        for (int i = 0; i < _smokes.Length; i++)
        {
            ref Particle particle = ref _smokes[i];
            if (!particle.Live)
            {
                continue;
            }

            particle.LifeTime -= factor;
            if (particle.LifeTime <= 0f)
            {
                particle.Live = false;
                continue;
            }

            // Upward speed grows by 0.1 per unit, so after n ticks at factor 1 the puff rises
            // 0.1·n per tick and speeds up over its life.
            particle.Gravity += 0.1f * factor;
            particle.Position.Z += particle.Gravity * factor;
            particle.Scale += factor * 0.05f;
            particle.Light *= smokeLightFade;
        }
    }

    /// <summary>
    /// Returns false only once both blows and every pooled model, waterfall and smoke have expired.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (_blow0.Live || _blow1.Live)
        {
            return true;
        }

        for (int i = 0; i < _models.Length; i++)
        {
            if (_models[i].Live)
            {
                return true;
            }
        }

        for (int i = 0; i < _waterfalls.Length; i++)
        {
            if (_waterfalls[i].Live)
            {
                return true;
            }
        }

        for (int i = 0; i < _smokes.Length; i++)
        {
            if (_smokes[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        // Terrain may be null; the model light lookup below falls back to full white in that case.
        TerrainControl terrain = World?.Terrain;

        // One shared decal pass: the two blows and every model but the grand crack.
        if (Batch.Begin(_decalTexture, Blendings.OneOneAdditive, depth: DepthStencilState.DepthRead,
            sampler: SamplerState.LinearClamp))
        {
            // Decals follow the same 24-unit active window as the tick logic. Models live 25
            // units, so their decals appear after one unit.
            if (_blow0.Live && _blow0.LifeTime <= 24f)
            {
                // The decal is turned by the negated yaw of the caster-side angle.
                Batch.AddTerrainDecal(terrain, _blow0.Position.X, _blow0.Position.Y,
                    4f, 4f, _blow0.Light, -_ownerAngle.Z, 1f, 5f);
            }

            if (_blow1.Live && _blow1.LifeTime <= 24f)
            {
                Batch.AddTerrainDecal(terrain, _blow1.Position.X, _blow1.Position.Y,
                    6f, 6f, _blow1.Light, -_ownerAngle.Z, 1f, 5f);
            }

            for (int i = 0; i < _models.Length; i++)
            {
                ref ModelFx model = ref _models[i];
                if (model.Live && model.Kind != Kind.CrackGrand && model.LifeTime <= 24f)
                {
                    Batch.AddTerrainDecal(terrain, model.Position.X, model.Position.Y,
                        4f, 4f, model.Light, -model.Angle.Z, 1f, 5f);
                }
            }

            Batch.End();
        }

        // Each kind is drawn with one renderer. Its animation time is set from the kind's shared
        // frame and updated once, so all instances of a kind show the same frame.
        for (int kind = 0; kind < (int)Kind.Count; kind++)
        {
            SourceModelRenderer renderer = _renderers[kind];
            if (renderer == null || !AnyLive((Kind)kind))
            {
                continue;
            }

            // Only the two plancrack line models scroll their mesh 1.
            if ((Kind)kind == Kind.CrackA || (Kind)kind == Kind.CrackB)
            {
                // The scroll offset runs from 0 to about -0.2 and repeats every 2000 units of
                // world time.
                renderer.SetMeshScrollV(1,
                    -((long)FPSCounter.Instance.WorldTime % 2000L) * 0.0001f);
            }

            renderer.SetAnimationTime(_kindFrame[kind]);
            renderer.Update(LastGameTime);
            for (int i = 0; i < _models.Length; i++)
            {
                ref ModelFx model = ref _models[i];
                // Skipping alpha at or below 0 keeps an expired-looking CrackGrand from being
                // drawn with negative light.
                if (!model.Live || (int)model.Kind != kind || model.Alpha <= 0f)
                {
                    continue;
                }

                // Each instance samples the terrain light at its own origin,
                // tinted by its light and faded by its alpha.
                Vector3 terrainLight = terrain?.EvaluateTerrainLight(
                    model.Position.X, model.Position.Y) ?? Vector3.One;
                Vector3 modelLight = terrainLight * model.Light;
                // Angles are stored in degrees throughout and converted only here.
                renderer.DrawInstance(model.Position, DegreesToRadians(model.Angle), model.Scale,
                    modelLight * model.Alpha, 1f, 1f);
            }
        }

        // blow 0 -- an additive sword flash 65 units above the blow.
        if (_blow0.Live && _blow0.LifeTime <= 24f
            && Batch.Begin(_swordTexture, Blendings.OneOneAdditive,
                depth: DepthStencilState.DepthRead,
                sampler: SamplerState.LinearClamp))
        {
            // Size jitters between 3.0 and 3.099 on every frame.
            Batch.AddSprite(_blow0.Position + new Vector3(0f, 0f, 65f),
                MuGame.Random.Next(10) * 0.011f + 3f,
                new Vector3(0.5f, 0.5f, 1f), 0f);
            Batch.End();
        }

        // blow 1 -- a bluish flare 100 units above the blow.
        if (_blow1.Live && _blow1.LifeTime <= 24f
            && Batch.Begin(_lightTexture, Blendings.OneOneAdditive,
                depth: DepthStencilState.DepthRead,
                sampler: SamplerState.LinearClamp))
        {
            // Red and green are halved while blue keeps the blow's faded light, so the flare tints
            // blue as it fades.
            var flareColor = new Vector3(
                _blow1.Light.X * 0.5f,
                _blow1.Light.Y * 0.5f,
                _blow1.Light.Z);
            Batch.AddSprite(_blow1.Position + new Vector3(0f, 0f, 100f), 5f,
                flareColor, 0f);
            Batch.End();
        }

        // Two passes, because each batch binds a single texture; a particle's Waterfall5 flag
        // picks its pass.
        DrawWaterfalls(_waterfall5Texture, waterfall5: true);
        DrawWaterfalls(_waterfall3Texture, waterfall5: false);

        if (Batch.Begin(_smokeTexture, Blendings.OneOneAdditive,
            depth: DepthStencilState.DepthRead,
            sampler: SamplerState.LinearClamp))
        {
            for (int i = 0; i < _smokes.Length; i++)
            {
                ref Particle particle = ref _smokes[i];
                if (particle.Live)
                {
                    Batch.AddSprite(particle.Position, particle.Scale, particle.Light, particle.Rotation);
                }
            }

            Batch.End();
        }
    }

    // Draws the live waterfalls that use the given texture.
    private void DrawWaterfalls(Texture2D texture, bool waterfall5)
    {
        // When Begin returns false, the pass is skipped and End is not called.
        if (!Batch.Begin(texture, Blendings.OneOneAdditive,
            depth: DepthStencilState.DepthRead,
            sampler: SamplerState.LinearClamp))
        {
            return;
        }

        for (int i = 0; i < _waterfalls.Length; i++)
        {
            ref Particle particle = ref _waterfalls[i];
            if (particle.Live && particle.Waterfall5 == waterfall5)
            {
                Batch.AddSprite(particle.Position, particle.Scale, particle.Light, 0f);
            }
        }

        Batch.End();
    }

    /// <summary>
    /// Converts each Euler component on its own, leaving the axis order to the renderer.
    /// </summary>
    private static Vector3 DegreesToRadians(Vector3 degrees) => new(
        MathHelper.ToRadians(degrees.X), MathHelper.ToRadians(degrees.Y), MathHelper.ToRadians(degrees.Z));

    protected override void DisposeEffect()
    {
        for (int i = 0; i < _renderers.Length; i++)
        {
            // The null check covers kinds whose model failed to load.
            _renderers[i]?.Dispose();
        }
    }
}
