/*
 * Two particle effects that track a walker's bones: an Alice debuff effect and a Berserker buff
 * aura. Each tick, OnTick snaps the effect to the caster, emits new particles while the effect is
 * not stopped, and then ages the live ones by the frame factor. OnDraw batches the live particles
 * as sprites. Particles sit in fixed-size arrays whose free slots are reused. After Stop, emission
 * ends, but HasActiveContent stays true until the remaining particles have died.
 */
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Effects;

/// <summary>
/// Alice's sleep/blind/debuff effects. Each one stays attached to the caster until it is stopped
/// and fades out afterwards.
/// </summary>
internal sealed class AliceDebuffEffect(WalkerObject target, AliceDebuffEffect.Kind kind)
    : SourceSkillEffectBase(target, 0f, 0f, MaxParticles)
{
    /// <summary>
    /// Sleep and Blind use the local particle array; AttackDown and DefenseDown use the shiny/pin
    /// sparkle pool instead.
    /// </summary>
    public enum Kind
    {
        Sleep,
        Blind,
        AttackDown,
        DefenseDown,
    }

    private struct Particle
    {
        public bool Live;
        public Vector3 Position, TurningForce, Light;
        public float Scale, Rotation, Gravity, LifeTime, Alpha;
    }

    private const string CraTexturePath = "Effect/cra_04.jpg";
    private const string WaterTexturePath = "Effect/water.jpg";
    /// <summary>
    /// Also passed to the base constructor, so the base capacity and the local array size stay
    /// equal.
    /// </summary>
    private const int MaxParticles = 72;

    private readonly Kind _kind = kind;
    /// <summary>
    /// The default arm covers DefenseDown and any other value.
    /// </summary>
    private readonly Vector3 _light = kind switch
    {
        Kind.Sleep => new Vector3(0.7f, 0.1f, 0.9f),
        Kind.Blind => Vector3.One,
        Kind.AttackDown => new Vector3(1.4f, 0.2f, 0.2f),
        _ => new Vector3(0.25f, 1f, 0.7f),
    };

    /// <summary>
    /// For any one kind, only one of these two fields is non-null, so code that touches _particles
    /// only runs for Sleep and Blind.
    /// </summary>
    private readonly Particle[] _particles = kind is Kind.Sleep or Kind.Blind ? new Particle[MaxParticles] : null;
    private readonly SourceShinyPinPool _sparkles = kind is Kind.AttackDown or Kind.DefenseDown ? new SourceShinyPinPool(48) : null;

    private Texture2D _texture;
    private Texture2D _shinyTexture, _lightTexture, _pinTexture;
    private Vector3 _angle;
    private int _particleCount;
    private bool _stopped;

    /// <summary>
    /// Only emission stops; ticking continues so existing particles finish their lives.
    /// </summary>
    public void Stop() => _stopped = true;

    protected override async Task LoadEffectContent() { switch (_kind) { case Kind.Sleep: _texture = await LoadTexture(WaterTexturePath); break; case Kind.Blind: _texture = await LoadTexture(CraTexturePath); break; default: _shinyTexture = await LoadTexture("Effect/shiny05.jpg"); _lightTexture = await LoadTexture("Effect/flare01.jpg"); _pinTexture = await LoadTexture("Effect/pin_lights.jpg"); break; } }
    /// <summary>
    /// The caster's facing is captured once, in degrees; Blind particles rotate their launch
    /// velocity by it, so later turns of the caster do not bend the spray.
    /// </summary>
    protected override void OnStart() => _angle = new Vector3(MathHelper.ToDegrees(Caster.Angle.X), MathHelper.ToDegrees(Caster.Angle.Y), MathHelper.ToDegrees(Caster.Angle.Z));

    protected override void OnTick(float factor)
    {
        Position = CasterPosition;
        // A bone count above zero also keeps Random.Next(bones) valid; a hidden or boneless caster
        // skips emission, but the movement below still ages live particles.
        var bones = SourceOwnerBones.Count(Caster);
        if (!_stopped && bones > 0 && !Caster.Hidden)
            Emit(bones, factor);

        switch (_kind)
        {
            case Kind.Sleep: MoveWater(factor); break;
            case Kind.Blind: MoveBlind(factor); break;
            default: _sparkles.Move(factor); break;
        }
    }

    private void Emit(int bones, float factor)
    {
        var fps = FPSCounter.Instance;
        switch (_kind)
        {
            case Kind.Sleep:
                {
                    // One random bone per tick; a dummy or unresolved bone skips this tick, and a
                    // spawn also needs both random frame checks to pass.
                    var bone = MuGame.Random.Next(bones);
                    if (SourceOwnerBones.IsDummy(Caster, bone) || !SourceOwnerBones.TryGet(Caster, bone, Vector3.Zero, out var point))
                        return;
                    if (fps.RandFPSCheck(2) && fps.RandFPSCheck(1))
                    {
                        point.Z -= 20;
                        SpawnWater(point, factor);
                    }
                    break;
                }
            case Kind.Blind:
                {
                    // A dummy first bone ends the tick before the second pick, while the second
                    // bone is used without a dummy check.
                    var first = MuGame.Random.Next(bones);
                    if (SourceOwnerBones.IsDummy(Caster, first))
                        return;
                    if (SourceOwnerBones.TryGet(Caster, first, Vector3.Zero, out var point) && fps.RandFPSCheck(1))
                        SpawnBlind(point, factor);
                    var second = MuGame.Random.Next(bones);
                    if (SourceOwnerBones.TryGet(Caster, second, Vector3.Zero, out point) && fps.RandFPSCheck(1))
                        SpawnBlind(point, factor);
                    break;
                }
            default:
                {
                    // Bone points are taken 100 units up and then lowered by 20; the first sample
                    // spawns a shiny at scale 0.5 and the second a pin at scale 1.
                    var offset = new Vector3(0, 0, 100);
                    var first = MuGame.Random.Next(bones);
                    if (!SourceOwnerBones.IsDummy(Caster, first) && SourceOwnerBones.TryGet(Caster, first, offset, out var point) && fps.RandFPSCheck(2) && fps.RandFPSCheck(1))
                    {
                        point.Z -= 20;
                        _sparkles.SpawnShiny(point, _light, 0.5f, factor);
                    }
                    var second = MuGame.Random.Next(bones);
                    if (!SourceOwnerBones.IsDummy(Caster, second) && SourceOwnerBones.TryGet(Caster, second, offset, out point) && fps.RandFPSCheck(2) && fps.RandFPSCheck(1))
                    {
                        point.Z -= 20;
                        _sparkles.SpawnPin(point, _light, 1f, factor);
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// First-free-slot search. The slot is reset to default so no stale fields survive.
    /// _particleCount must equal the number of Live entries, so every Live=false elsewhere is
    /// paired with a decrement. When all 72 slots are live, this returns false and the caller drops
    /// the spawn.
    /// </summary>
    private bool TryNew(out int index)
    {
        for (var i = 0; i < _particles.Length; i++)
        {
            if (_particles[i].Live)
                continue;
            _particles[i] = default;
            _particles[i].Live = true;
            _particleCount++;
            index = i;
            return true;
        }
        index = -1;
        return false;
    }

    private void SpawnBlind(Vector3 position, float factor)
    {
        if (!TryNew(out var i))
            return;
        ref var particle = ref _particles[i];
        particle.Position = position;
        particle.LifeTime = 21;
        // The scale is 1.5 plus 0.08 to 0.11, so 1.58 to 1.61.
        particle.Scale = 1.5f + (MuGame.Random.Next(4) + 8) * 0.01f;
        particle.Gravity = 0.1f;
        // The speed is 6.0 or 6.1 along Y, rotated by the caster's X/Y angle and a random 0–359 Z
        // angle, giving a random horizontal direction; the next line adds an upward push scaled by
        // factor.
        particle.TurningForce = SourceJointMath.Rotate(new Vector3(0, (MuGame.Random.Next(2) + 60) * 0.1f, 0), new Vector3(_angle.X, _angle.Y, MuGame.Random.Next(360)));
        particle.TurningForce.Z += 2f * factor;
        particle.Rotation = (int)FPSCounter.Instance.WorldTime % 360;
        particle.Alpha = 1;
        particle.Light = _light;
    }

    /// <summary>
    /// Life starts at 21. Horizontal velocity is damped once life is below 20, alpha falls by 0.1
    /// per unit below 10, and gravity pulls Z down throughout. A particle dies when life reaches 0
    /// or alpha goes negative.
    /// </summary>
    private void MoveBlind(float factor)
    {
        if (_particleCount == 0)
            return;
        // 0.6^factor keeps damping frame-rate independent: one step at factor 2 gives 0.36, the
        // same as two steps at factor 1.
        var damping = MathF.Pow(0.6f, factor);
        foreach (ref var p in _particles.AsSpan())
        {
            if (!p.Live)
                continue;
            p.LifeTime -= factor;
            if (p.LifeTime > 0)
            {
                p.TurningForce.Z -= p.Gravity * factor;
                p.Position += p.TurningForce * factor;
                p.Scale += factor * 0.04f;
                if (p.LifeTime < 10)
                    p.Alpha -= factor * 0.1f;
                if (p.LifeTime < 20)
                {
                    p.TurningForce.X *= damping;
                    p.TurningForce.Y *= damping;
                }
                // Colour tracks alpha as grey because this effect is drawn with negative blending,
                // where a darker value means a weaker effect.
                p.Light = new Vector3(p.Alpha);
                p.Rotation += 2f * factor;
            }
            if (p.LifeTime <= 0 || p.Alpha < 0)
            {
                p.Live = false;
                _particleCount--;
            }
        }
    }

    private void SpawnWater(Vector3 position, float factor)
    {
        if (!TryNew(out var i))
            return;
        ref var particle = ref _particles[i];
        // Life is 60 to 69; scale is (50..81)*0.02, so 1.00 to 1.62.
        particle.LifeTime = 60 + MuGame.Random.Next(10);
        particle.Scale = (MuGame.Random.Next(32) + 50) * 0.02f;
        // The horizontal offset is -20 to 19 and the height offset is 0 to 39.
        particle.Position = position + new Vector3(MuGame.Random.Next(40) - 20, MuGame.Random.Next(40) - 20, MuGame.Random.Next(40));
        // Gravity here is 2.0 to 2.9 and is added to Z in MoveWater, so droplets rise rather than
        // fall.
        particle.Gravity = (MuGame.Random.Next(10) + 20) * 0.1f;
        particle.Light = _light;
    }

    private void MoveWater(float factor)
    {
        if (_particleCount == 0)
            return;
        // 0.98039216 is 1/1.02 applied per unit of factor; after 35 units the light is about half
        // its start value, since 1.02^35 ≈ 2.
        var brightness = MathF.Pow(0.98039216f, factor);
        foreach (ref var p in _particles.AsSpan())
        {
            if (!p.Live)
                continue;
            p.LifeTime -= factor;
            // Shrinking 0.026 per unit, a 1.00-scale droplet vanishes after about 38 units, well
            // before its life ends, while a 1.62 one needs about 62.
            p.Scale -= factor * 0.026f;
            if (p.LifeTime <= 0 || p.Scale <= 0)
            {
                p.Live = false;
                _particleCount--;
            }
            else
            {
                p.Position.Z += p.Gravity * factor;
                p.Light *= brightness;
            }
        }
    }

    protected override bool HasActiveContent()
        => !_stopped || _particleCount > 0 || (_sparkles?.HasLive ?? false);

    protected override void OnDraw()
    {
        // Sparkle kinds draw only the pool and return, because their _particles array is null.
        if (_sparkles is not null)
        {
            _sparkles.Draw(Batch, _shinyTexture, _lightTexture, _pinTexture);
            return;
        }
        if (_particleCount == 0)
            return;

        // Blind's particles use negative blending; Sleep's water droplets are additive.
        var blend = _kind == Kind.Blind ? Blendings.Negative : Blendings.OneOneAdditive;
        // If Begin fails, nothing is drawn and End is not called.
        if (!Batch.Begin(_texture, blend, DepthStencilState.DepthRead, SamplerState.LinearClamp))
            return;
        foreach (var particle in _particles)
        {
            if (particle.Live)
                Batch.AddSprite(particle.Position, particle.Scale, particle.Light, particle.Rotation);
        }
        Batch.End();
    }
}

/// <summary>
/// Berserker's buff aura: the orora rings and the sparks on the body, plus the flickering
/// <c>lightmarks.jpg</c> sprites on the caster's bones.
/// </summary>
internal sealed class BerserkerBuffEffect(WalkerObject owner) : SourceSkillEffectBase(owner, 0f, 0f, 64)
{
    /// <summary>
    /// Spark separates the spark sprites from orora rings. SubType 0–3 picks the bone and spin
    /// direction: even values are clockwise on bone 37, odd values counter-clockwise on bone 28.
    /// Values 2 and up are the faster inner rings. Frame picks a cell of the spark sheet.
    /// </summary>
    private struct Particle
    {
        public bool Live, Spark;
        public int SubType;
        public Vector3 Position, Light;
        public float Scale, Rotation, LifeTime;
        public int Frame;
    }

    private const string OroraTexturePath = "Effect/hikorora.jpg";
    private const string SparkTexturePath = "Effect/Spark.jpg";
    private const string MarksTexturePath = "Effect/lightmarks.jpg";
    private const int MaxParticles = 24;

    private static readonly Vector3 AuraLight = new(0.9f, 0f, 0.1f);
    /// <summary>
    /// MarkBones and MarkScales are parallel arrays of 14 entries, read with the same index in
    /// OnDraw, so their lengths must match.
    /// </summary>
    private static readonly int[] MarkBones = [20, 20, 19, 18, 17, 2, 35, 26, 36, 27, 37, 28, 39, 30];
    private static readonly float[] MarkScales = [1.5f, 1.5f, 0.6f, 1.1f, 0.9f, 0.8f, 0.6f, 0.6f, 0.8f, 0.8f, 0.8f, 0.8f, 0.7f, 0.7f];

    private readonly Particle[] _particles = new Particle[MaxParticles];
    /// <summary>
    /// Restart countdowns per orora subtype, kept apart from each particle's own lifetime.
    /// </summary>
    private readonly float[] _ororaLife = new float[4];

    private Texture2D _ororaTexture;
    private Texture2D _sparkTexture;
    private Texture2D _marksTexture;

    /// <summary>
    /// The marks pulse on a 65→5 cycle. From 65 to 35 the light is divided by 1.035 per unit, and
    /// from 35 to 5 it is multiplied by the same amount. Since 1.035^30 ≈ 2.8, it dims to about a
    /// third and then returns near AuraLight.
    /// </summary>
    private Vector3 _marksLight = AuraLight;
    private float _marksLife = 65;
    private int _particleCount;
    private bool _stopped;

    public void Stop() => _stopped = true;

    protected override async Task LoadEffectContent()
    {
        _ororaTexture = await LoadTexture(OroraTexturePath);
        _sparkTexture = await LoadTexture(SparkTexturePath);
        _marksTexture = await LoadTexture(MarksTexturePath);
    }

    protected override void OnStart()
    {
        for (var i = 0; i < 4; i++)
            StartOrora(i);
    }

    private void StartOrora(int subType)
    {
        // Outer rings (subtypes 0–1) live 100 units and inner ones 25. The countdown is reset even
        // when no slot is free, so a full array delays the retry by a whole cycle.
        var life = subType < 2 ? 100f : 25f;
        _ororaLife[subType] = life;
        ref var particle = ref NewParticle(out var found);
        if (!found)
            return;
        particle.Spark = false;
        particle.SubType = subType;
        particle.Position = CasterPosition;
        particle.Light = AuraLight;
        particle.Scale = 0.2f;
        particle.Rotation = 0;
        particle.LifeTime = life;
    }

    /// <summary>
    /// On failure this returns a reference to slot 0. Callers must check found before writing, or
    /// they would overwrite a live particle.
    /// </summary>
    private ref Particle NewParticle(out bool found)
    {
        for (var i = 0; i < _particles.Length; i++)
        {
            if (!_particles[i].Live)
            {
                _particles[i] = default;
                _particles[i].Live = true;
                _particleCount++;
                found = true;
                return ref _particles[i];
            }
        }
        found = false;
        return ref _particles[0];
    }

    protected override void OnTick(float factor)
    {
        Position = CasterPosition;
        var isPlayer = Caster is Objects.Player.PlayerObject;

        // Emission, ring restarts and the marks pulse run only for player casters that have not
        // been stopped.
        if (!_stopped && isPlayer)
        {
            for (var i = 0; i < 4; i++)
            {
                // Restarting at 5 means a new ring starts before the previous one's life ends, so
                // consecutive rings overlap briefly.
                if (_ororaLife[i] <= 5)
                    StartOrora(i);
                _ororaLife[i] -= factor;
            }

            var fps = FPSCounter.Instance;
            for (var subType = 2; subType <= 3; subType++)
            {
                if (!fps.RandFPSCheck(60) || !fps.RandFPSCheck(1))
                    continue;
                ref var particle = ref NewParticle(out var found);
                if (!found)
                    continue;
                particle.Spark = true;
                particle.SubType = subType;
                particle.Position = CasterPosition;
                particle.Light = Vector3.One;
                particle.Scale = 0.4f;
                // Sparks live 16 units; below, Frame = (16 − life)/4 steps 0, 1, 2, 3 across that
                // life. For example, life 9 gives frame 1.
                particle.LifeTime = 16;
            }

            if (_marksLife <= 5)
                _marksLife = 65;
            var marksBrightness = MathF.Pow(1.035f, factor);
            _marksLight = _marksLife >= 35 ? _marksLight / marksBrightness : _marksLight * marksBrightness;
            _marksLife -= factor;
        }

        if (_particleCount == 0)
            return;
        foreach (ref var p in _particles.AsSpan())
        {
            if (!p.Live)
                continue;
            p.LifeTime -= factor;
            if (p.LifeTime <= 0)
            {
                p.Live = false;
                _particleCount--;
                continue;
            }
            var clockwise = (p.SubType & 1) == 0;
            // Positions snap to the bone each tick instead of drifting, so rings and sparks stay
            // on the body as it moves.
            p.Position = GetCasterBonePosition(clockwise ? 37 : 28, 100);
            if (p.Spark)
            {
                p.Frame = (int)((16 - p.LifeTime) / 4);
                continue;
            }
            var inner = p.SubType >= 2;
            // An outer ring grows from 0.2 to 0.8 in 60 of its 100 units; an inner one does so in
            // 15 of its 25. Only after reaching 0.8 does the light fade, by 1/1.05 or 1/1.33 per
            // unit.
            p.Rotation += (clockwise ? 1f : -1f) * (inner ? 20 : 5) * factor;
            p.Scale += (inner ? 0.04f : 0.01f) * factor;
            if (p.Scale >= 0.8f)
                p.Light *= MathF.Pow(1f / (inner ? 1.33f : 1.05f), factor);
        }
    }

    protected override bool HasActiveContent() => !_stopped || _particleCount > 0;

    protected override void OnDraw()
    {
        // A hidden caster draws nothing, but OnTick still ages particles, so they may have expired
        // by the time the caster reappears.
        if (Caster.Hidden)
            return;

        if (!_stopped && Caster is Objects.Player.PlayerObject && Batch.Begin(_marksTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < MarkBones.Length; i++)
                Batch.AddSprite(GetCasterBonePosition(MarkBones[i], 100), 0.9f * MarkScales[i], _marksLight, 0);
            Batch.End();
        }

        if (_particleCount == 0)
            return;

        if (Batch.Begin(_ororaTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (var particle in _particles)
            {
                if (particle.Live && !particle.Spark)
                    Batch.AddSprite(particle.Position, particle.Scale, particle.Light, particle.Rotation);
            }
            Batch.End();
        }

        if (_sparkTexture is not null && Batch.Begin(_sparkTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (var particle in _particles)
            {
                if (!particle.Live || !particle.Spark)
                    continue;
                // The spark texture is a 2×2 sheet: Frame%2 picks the column and Frame/2 the row,
                // each half the texture. The sprite size is the full texture size times the
                // particle scale.
                Batch.AddSpriteRegion(particle.Position, _sparkTexture.Width * particle.Scale, _sparkTexture.Height * particle.Scale, particle.Light, 0,
                    particle.Frame % 2 * 0.5f, particle.Frame / 2 * 0.5f, 0.5f, 0.5f);
            }
            Batch.End();
        }
    }
}
