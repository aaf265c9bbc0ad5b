using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects;
using Client.Main.Objects.Player;
using Client.Main.Objects.Effects.Joints;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Fire slash skill effect: joint gathering around the hand, then one slash wave
/// driven by the force tail trail plus random thunders and a fire/spark particle pool.
/// </summary>
internal sealed class FireSlashEffect : SourceSkillEffectBase
{
    private const string ForceTexturePath = "Effect/motion_blur_r2.jpg";
    private const string ThunderTexturePath = "Effect/JointThunder01.jpg";
    private const string FireTexturePath = "Effect/Fire01.jpg";
    private const string ShinyTexturePath = "Effect/Shiny02.jpg";
    private const string SparkTexturePath = "Effect/Spark03.jpg";
    private const string SwingSoundPath = "Sound/sKnightSkill3.wav";

    // FireSlash src: TailManager.CreateTail (g_slashForce, 18, ...)
    private const int ForceTails = 18;

    // FireSlash src: TailManager.CreateTail (g_slashForce, 18, 150, 145, ...)
    private const float ForceScale = 150f;

    // FireSlash src: g_slashForce.RenderTail2(Pos, Direction, 145 * 1)
    private const float ForceRadius = 145f;

    // FireSlash src: CreateJoint (BITMAP_JOINT_ENERGY, ..., 20, 10)
    private const float GatheringLife = 20f;

    // The slash starts once the caster's animation reaches this frame; the
    // timeout starts it anyway when the animation does not get there.
    private const float SlashTriggerFrame = 3f;
    private const float SlashTriggerTimeout = 0.35f;

    // Thunder light colour (0.5, 0.5, 1)
    private static readonly Vector3 ThunderLight = new Vector3(0.5f, 0.5f, 1f);

    private readonly int _skillId;
    private readonly SourceTrail _trail = new SourceTrail(200);
    private readonly SourceThunderPool _thunders = new SourceThunderPool(12 * 16);

    // FireSlash src: std::vector<sBodyLight> slashFire (96)
    private readonly Particle[] _fires = new Particle[96];

    // FireSlash src: std::vector<sBodyLight> slashSpark (64)
    private readonly Particle[] _sparks = new Particle[64];

    private Texture2D? _forceTexture;
    private Texture2D? _thunderTexture;
    private Texture2D? _fireTexture;
    private Texture2D? _shinyTexture;
    private Texture2D? _sparkTexture;

    // FireSlash src: g_CurrentHandPosition = GetBonePosition(33) + vec3(0, 0, 10)
    private Vector3 _handPosition;
    private float _gatheringLife = GatheringLife;

    // FireSlash src: g_ShinyScale / g_bowRotationAngle
    private float _shinyScale;
    private float _shinyRotation;

    private bool _slashStarted;
    private float _slashWait;

    // FireSlash src: Angle.z = Owner->Angle[2] + 45.f + 30.f
    private Vector3 _slashCenter;
    private Vector3 _slashAngle;
    private float _slashDirection;
    private Vector3 _slashPosition;

    private float _slashLight;
    private float _slashLife;
    private int _slashPushes;

    public FireSlashEffect(WalkerObject caster, int skillId)
        : base(caster, 0f, 0f, 512)
    {
        _skillId = skillId;
    }

    protected override async Task LoadEffectContent()
    {
        _forceTexture = await LoadTexture(ForceTexturePath);
        _thunderTexture = await LoadTexture(ThunderTexturePath);
        _fireTexture = await LoadTexture(FireTexturePath);
        _shinyTexture = await LoadTexture(ShinyTexturePath);
        _sparkTexture = await LoadTexture(SparkTexturePath);
    }

    protected override void OnStart()
    {
        // FireSlash src: CreateFireSlash — GetBonePosition(33) + (0, 0, 10) at cast start.
        _handPosition = GetCasterBonePosition(33, 100f) + Vector3.UnitZ * 10f;
    }

    protected override void OnTick(float factor)
    {
        // Existing thunders and particles are moved before new ones spawn, so this tick's spawns
        // first age on the next tick.
        _thunders.Move(factor);
        MoveParticles(factor);
        TickGathering(factor);

        if (!_slashStarted)
        {
            // The wait grows by factor / 25, so the 0.35 timeout trips after about 8.75 factor
            // units without the trigger frame.
            _slashWait += factor / 25f;
            if (IsReleasedImmediately
                || Caster.CurrentFrame >= SlashTriggerFrame
                || _slashWait >= SlashTriggerTimeout)
            {
                StartSlash();
            }
            return;
        }

        TickSlash(factor);
    }

    private void TickGathering(float factor)
    {
        if (_gatheringLife <= 0f)
        {
            return;
        }

        // FireSlash src: g_CurrentHandPosition = GetBonePosition(33) + (0, 0, 10)
        _handPosition = GetCasterBonePosition(33, 100f) + Vector3.UnitZ * 10f;

        // FireSlash src: g_ShinyScale = (rand() % 8 + 8) * 0.2f;
        _shinyScale = (MuGame.Random.Next(8) + 8) * 0.2f;
        _shinyRotation = MuGame.Random.Next(360);

        for (int i = 0; i < 3; i++)
        {
            // Stops the loop at the first failed check, so the remaining iterations spawn nothing
            // this tick.
            if (!FpsCheck(1, factor))
            {
                break;
            }

            Vector3 direction = new Vector3(MuGame.Random.Next(360), 0f, MuGame.Random.Next(360));
            Vector3 start = _handPosition + SourceJointMath.Rotate(new Vector3(0f, 120f, 0f), direction);

            // The whole part of the remaining life selects the spawn type, so whole lives
            // alternate between thunder and spark. The first tick, at life 20, spawns thunder.
            if ((int)_gatheringLife % 2 == 0)
            {
                // FireSlash src: CreateJoint (6, ..., Vector(0.5f, 0.5f, 1.f), 3, 10, 10.f, 10.f, 10.f, 10)
                if (FpsCheck(1, factor))
                {
                    _thunders.Spawn(start, _handPosition, direction, 3,
                        10f, 10f, 10f,
                        10, ThunderLight);
                }
            }
            else
            {
                // FireSlash src: CreateParticle (BITMAP_SPARK + 1, Start, (HandPosition - Start) / 10.f,
                //   (rand() % 50 + 10) / 100.f, Vector(1, 1, 1))
                if (FpsCheck(1, factor))
                {
                    // Sparks fly from a point on a 120-unit sphere toward the hand, covering a
                    // tenth of the gap per factor unit. Their scale ranges from 0.10 to 0.59.
                    SpawnParticle(_sparks, start, (_handPosition - start) / 10f,
                        (MuGame.Random.Next(50) + 10) / 100f, Vector3.One, lifeTime: 15f);
                }
            }
        }

        _gatheringLife -= factor;
    }

    private void StartSlash()
    {
        _slashStarted = true;

        // FireSlash src: CreateSound (SOUND_FIRE_SLASH)
        PlayUnmappedSound(_skillId, SwingSoundPath);

        // FireSlash src: Angle.z = Owner->Angle[2] + 45.f + 30.f
        float yaw = CasterYawDegrees + 45f + 30f;

        // FireSlash src: Position = Owner->Position + (0, 0, 100)
        _slashCenter = CasterPosition + Vector3.UnitZ * 100f;
        _slashAngle = new Vector3(0f, 0f, yaw);
        _slashDirection = yaw;

        // FireSlash src: Angle.y = 180.f; RotateVector(points, Angle, points2);
        // Position = Center + points2
        _slashPosition = _slashCenter + SourceJointMath.Rotate(new Vector3(0f, -180f, 0f), _slashAngle);

        _slashLife = GatheringLife;
        _slashLight = 2f / 3f;
        _slashPushes = 0;
        // The trail capacity is reset for every slash, and the push count restarts from zero.
        _trail.Reset(SourceJointMath.ScaledMaxTails(ForceTails));
    }

    private void TickSlash(float factor)
    {
        if (_slashLife <= 0f)
        {
            return;
        }

        // Up to 8 trail points per tick until the trail is full.
        for (int i = 0; i < 8 && _slashPushes < _trail.MaxTails; i++)
        {
            Vector3 previous = _slashPosition;

            // FireSlash src:
            //   Position = Center + RotateVector(point, (0, 0, Direction), Relative);
            _slashPosition = _slashCenter + SourceJointMath.Rotate(
                new Vector3(0f, -ForceRadius, 0f),
                new Vector3(0f, 0f, _slashDirection));
            _trail.Push(_slashPosition, _slashAngle, ForceScale);
            _slashPushes++;

            // The sweep turns 11 degrees per factor unit between pushes, and the position for each
            // push uses the angle left by the previous one.
            _slashDirection -= 11f * factor;

            // FireSlash src: FpsCheck(2) && CreateParticle (BITMAP_FIRE_CURSEDLICH,
            //   Position, RotateVector((0, -(rand() % 16 + 32) * 0.1f, 0), Angle, Relative), ...)
            if (FpsCheck(2, factor))
            {
                Vector3 velocity = SourceJointMath.Rotate(
                    new Vector3(0f, -(MuGame.Random.Next(16) + 32) * 0.1f, 0f),
                    _slashAngle);
                SpawnParticle(_fires, _slashPosition, velocity,
                    scale: (MuGame.Random.Next(64) + 128) * 0.01f,
                    new Vector3(_slashLight), lifeTime: 24f);
            }

            // FireSlash src: CreateJoint (BITMAP_JOINT_THUNDER, Position, Start, Angle, 3,
            //   rand() % 10 + 5.f, 5.f, 10.f, 10, Vector3(0.5f, 0.5f, 1.f))
            if (FpsCheck(1, factor))
            {
                _thunders.Spawn(previous, _slashPosition, _slashAngle, 3,
                    MuGame.Random.Next(10) + 5f, 5f,
                    10f, 10, ThunderLight);
            }

            // FireSlash src: CreateJoint (..., 3, rand() % 8 + 4.f, 5.f, ...)
            if (FpsCheck(1, factor))
            {
                _thunders.Spawn(previous, _slashPosition, _slashAngle, 3,
                    MuGame.Random.Next(8) + 4f, 5f,
                    10f, 10, ThunderLight);
            }
        }

        _slashLife -= factor;

        // FireSlash src:
        //   if (s->m_Life < 10.f) light /= powf(1.5f, FPS);
        //   else light = s->m_Life / 30.f;
        _slashLight = _slashLife < 10f
            ? _slashLight / MathF.Pow(1.5f, factor)
            : _slashLife / 30f;
    }

    private static void SpawnParticle(
        Particle[] pool, Vector3 position, Vector3 velocity, float scale,
        Vector3 light, float lifeTime)
    {
        // Takes the first free slot. When every slot is live, the new particle is dropped and
        // nothing is replaced.
        foreach (ref Particle p in pool.AsSpan())
        {
            if (!p.Live)
            {
                p = new Particle
                {
                    Live = true,
                    Position = position,
                    Velocity = velocity,
                    Scale = scale,
                    Light = light,
                    LifeTime = lifeTime,
                    Rotation = MuGame.Random.Next(360),
                };
                return;
            }
        }
    }

    private void MoveParticles(float factor)
    {
        // Fire: Position += move; Gravity += 0.004f; Scale -= 0.04f;
        //   Position.z += Gravity * 10.f * FPS;
        for (int i = 0; i < _fires.Length; i++)
        {
            ref Particle p = ref _fires[i];
            if (!p.Live)
            {
                continue;
            }

            p.LifeTime -= factor;
            if (p.LifeTime <= 0f)
            {
                p.Live = false;
                continue;
            }

            p.Position += p.Velocity * factor;
            // Gravity starts at zero and adds to Z each tick, so fire climbs faster with age:
            // after 10 units it moves 0.4 along Z per unit.
            p.Gravity += 0.004f * factor;
            // Scales start between 1.28 and 1.91. At 0.04 per unit over a 24-unit life, the
            // smallest fire ends at 0.32.
            p.Scale -= 0.04f * factor;
            p.Position.Z += p.Gravity * 10f * factor;
        }

        // Sparks: lifetime capped at 5 once gathering is over, light fades with
        //   lifetime, Scale += FPS * 0.05, Position += move.
        for (int i = 0; i < _sparks.Length; i++)
        {
            ref Particle p = ref _sparks[i];
            if (!p.Live)
            {
                continue;
            }

            p.LifeTime -= factor;
            if (p.LifeTime <= 0f)
            {
                p.Live = false;
                continue;
            }

            // Once gathering has ended, sparks keep at most 5 units of life, so none outlives the
            // gathering by more than 5 units.
            if (p.LifeTime > 5f && _gatheringLife <= 0f)
            {
                p.LifeTime = 5f;
            }

            {
                // Light equals lifetime / 5, so a fresh spark with lifetime 15 is at 3 and it only
                // drops below 1 in its last 5 units.
                p.Light = new Vector3(p.LifeTime / 5f);
                p.Scale += factor * 0.05f;
            }
            p.Position += p.Velocity * factor;
        }
    }

    private bool AnyParticle()
    {
        foreach (Particle p in _fires)
        {
            if (p.Live)
            {
                return true;
            }
        }

        foreach (Particle p in _sparks)
        {
            if (p.Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override bool HasActiveContent()
    {
        // Stays active from the cast until the slash and gathering have both run out and every
        // thunder and particle is dead.
        return !_slashStarted || _slashLife > 0f || _gatheringLife > 0f
            || _thunders.HasLive || AnyParticle();
    }

    protected override void OnDraw()
    {
        // FireSlash src: RenderSlash (g_slashForce, m_slashLife > 0.f)
        //   RenderTail (Tail, p->Light, BITMAP_FORCE, 2) — section 2
        if (_slashStarted && _slashLife > 0f
            && Batch.Begin(
                    _forceTexture,
                    Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead,
                    SamplerState.LinearWrap))
        {
            Batch.AddTrail(_trail, SourceQuadBatch.TrailFaces.Two, new Vector3(_slashLight),
                SourceQuadBatch.TrailShade.JointForce, _trail.MaxTails - 1, 0f, false, 0f, 0);

            Batch.End();
        }

        // FireSlash src: CJoint::Render (additive, light)
        _thunders.Draw(Batch, _thunderTexture);

        if (_fireTexture is not null
            && Batch.Begin(
                    _fireTexture,
                    Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead,
                    SamplerState.LinearClamp))
        {
            // FireSlash src: BITMAP_FIRE_CURSEDLICH EndRender —
            //   RenderBitmap(BITMAP_FIRE_CURSEDLICH, 0, num / 4.f, 0, 0.25f, 1.f) additive
            foreach (Particle p in _fires)
            {
                if (p.Live)
                {
                    // Frame index advances as the particle ages.
                    int frame = (int)((23f - p.LifeTime) / 6f);
                    float u = (frame % 4) * 0.25f;
                    Batch.AddSpriteRegion(
                        p.Position,
                        _fireTexture.Width * p.Scale * 0.25f,
                        _fireTexture.Height * p.Scale,
                        p.Light,
                        0f,
                        u, 0f, 0.25f, 1f);
                }
            }

            Batch.End();
        }

        // FireSlash src: BITMAP_SPARK + 1 EndRender with the lifecycle-faded light
        if (Batch.Begin(
                _sparkTexture,
                Blendings.OneOneAdditive,
                DepthStencilState.DepthRead,
                SamplerState.LinearClamp))
        {
            foreach (Particle p in _sparks)
            {
                if (p.Live)
                {
                    Batch.AddSprite(p.Position, p.Scale, p.Light, 0f);
                }
            }

            Batch.End();
        }

        // FireSlash src: RenderBitmap (BITMAP_SHINY + 1, CurrentHandPosition, ...)
        if (_gatheringLife > 0f
            && Batch.Begin(
                    _shinyTexture,
                    Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead,
                    SamplerState.LinearClamp))
        {
            Batch.AddSprite(_handPosition, _shinyScale, Vector3.One, _shinyRotation);
            Batch.End();
        }
    }

    private struct Particle
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Velocity;
        public Vector3 Light;
        public float Scale;
        public float Gravity;
        public float Rotation;
        public float LifeTime;
    }
}
