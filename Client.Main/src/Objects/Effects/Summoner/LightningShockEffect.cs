/*
 * Plays a skill effect in which an orb drops from 280 units above where the caster stood and
 * bursts into lightning when it reaches the ground. Each tick, OnTick moves the orb through
 * TickOrb; once the orb sinks below the terrain, StartImpact sets the impact timers and EmitImpact
 * runs until they run out. A fixed pool of 3000 particles, kept as a free stack and a list of live
 * indices, holds every spark and smoke puff. OnDraw reads the state the tick left, drawing the
 * crack models and then one additive batch per texture. _spritesVisible is cleared at the start of
 * each tick and set only while the orb moves, so the orb sprites are drawn only on ticks where
 * TickOrb ran.
 */
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Summoner;

/// <summary>
/// Lightning Shock: an orb falls from above the caster, surrounded by lightning sparks, and
/// detonates on the ground with crossed crack models, a burst of lightning bolts, fading
/// scorch marks, an additive flash decal and lifting smoke.
/// </summary>
internal sealed class LightningShockEffect : SourceSkillEffectBase
{
    private const int MaxParticles = 3000;
    private readonly Vector3 _initialPosition;
    private readonly Vector3 _initialAngle;
    private readonly Particle[] _particles = new Particle[MaxParticles];
    /// <summary>
    /// _free is a stack of unused pool slots and _active lists the live slots in no fixed order;
    /// _freeCount plus _count always equals MaxParticles.
    /// </summary>
    private readonly int[] _active = new int[MaxParticles], _free = new int[MaxParticles];
    private readonly Vector3[] _flarePositions = new Vector3[11], _marks = new Vector3[5];
    private readonly Crack[] _cracks = new Crack[3];
    private readonly Texture2D?[] _mega = new Texture2D?[3];
    private int _freeCount = MaxParticles, _count;
    private Texture2D? _magic, _shiny, _pin, _light, _smoke, _damage;
    private SourceModelRenderer? _crackRenderer;
    private Vector3 _orb, _spriteOrb, _impact, _crackPosition;
    /// <summary>
    /// _orbLife caps the fall at 20 ticks; if it runs out before the orb reaches the ground,
    /// StartImpact never runs and no cracks, flash or marks appear.
    /// </summary>
    private float _yaw, _velocity, _orbLife = 20f, _impactLife, _gravity = 1f;
    private float _crackAlpha = 1f, _crackLife, _markLife, _markAlpha = 1f, _markLight = 1f, _markScale;
    private float _flashLife, _flashScale = 0.1f, _flashLight = 1f;
    private float _rotation, _pinRotation1, _pinRotation2;
    private bool _orbAlive = true, _spritesVisible;

    /// <summary>
    /// Mega1 to Mega3 must stay at values 1 to 3, because SpawnMega and OnDraw build these kinds as
    /// 1 plus an index into _mega.
    /// </summary>
    private enum Kind : byte { Magic, Mega1, Mega2, Mega3, Smoke58, Smoke54 }

    private struct Particle
    {
        public Kind Kind; public Vector3 Position, Angle, Velocity, Light, OriginalLight;
        public float Life, Scale, Rotation, Alpha, Gravity;
    }

    private struct Crack { public float Angle, Scale; }

    public LightningShockEffect(WalkerObject caster) : base(caster, 0f, 0f, 4096)
    {
        // Position and angle are copied once, so the orb's path does not follow the caster if it
        // moves or turns afterwards.
        _initialPosition = caster.WorldPosition.Translation;
        _initialAngle = caster.Angle;
        // The stack is filled in reverse, so slot 0 is handed out first.
        for (int i = 0; i < MaxParticles; i++) _free[i] = MaxParticles - 1 - i;
    }

    protected override async Task LoadEffectContent()
    {
        _crackRenderer = await LoadModel("Effect/knight_plancrack_a.bmd", -2, -1);
        // Speed 0 holds the crack model still; only the UV scroll in OnDraw moves it.
        if (_crackRenderer != null) _crackRenderer.AnimationSpeed = 0f;
        _magic = await LoadTexture("Effect/Magic_Ground1.jpg");
        _shiny = await LoadTexture("Effect/Shiny02.jpg");
        _pin = await LoadTexture("Effect/pin_lights.jpg");
        _light = await LoadTexture("Effect/flare01.jpg");
        _smoke = await LoadTexture("Effect/smoke01.jpg");
        _damage = await LoadTexture("Effect/damage01mono.jpg");
        _mega[0] = await LoadTexture("Effect/lighting_mega01.jpg");
        _mega[1] = await LoadTexture("Effect/lighting_mega02.jpg");
        _mega[2] = await LoadTexture("Effect/lighting_mega03.jpg");
    }

    protected override void OnStart()
    {
        // The caster's angles are in radians, while SourceJointMath.Rotate is given degrees, so
        // the yaw is kept in degrees.
        _yaw = MathHelper.ToDegrees(_initialAngle.Z);
        // Start height is 280 units above the caster.
        _orb = _initialPosition + Vector3.UnitZ * 280f;
        PlayUnmappedSound(230, "Sound/lightning_shock.wav");
    }

    protected override void OnTick(float factor)
    {
        _spritesVisible = false;
        // planted is read before TickOrb can call StartImpact, so the crack, flash and mark timers
        // start counting down on the tick after impact rather than on the impact tick.
        bool planted = _markLife > 0f;
        if (_orbAlive) TickOrb(factor);
        else if (_impactLife > 0f) { EmitImpact(factor); _impactLife -= factor; }
        // Raising the factor to a power keeps the fade steady at any frame rate: factor 2 gives
        // 0.81, the same as two ticks at 0.9.
        if (planted && _crackLife > 0f) { _crackAlpha *= MathF.Pow(0.9f, factor); _crackLife -= factor; }
        if (planted && _flashLife > 0f)
        {
            _flashScale += 0.5f * factor;
            // Starting at 0.1 and growing by 0.5 per tick, the scale passes 3.5 on the seventh
            // tick, so the flash spends its last few ticks dimming.
            if (_flashScale > 3.5f) _flashLight *= MathF.Pow(0.5f, factor);
            _flashLife -= factor;
        }
        if (planted && _markLife > 0f)
        {
            // The alpha falls 0.05 per tick to about zero by tick 20, and the scale grows by each
            // new alpha: 0.95, 0.9 and so on, passing 5 on tick 7 (4.95 after six ticks, 5.6 after
            // seven).
            _markAlpha = _markAlpha > 0f ? _markAlpha - 0.05f * factor : 0f;
            _markScale += _markAlpha * factor;
            if (_markScale > 5f) _markLight *= MathF.Pow(0.5f, factor);
            _markLife -= factor;
        }
        MoveParticles(factor);
    }

    private void TickOrb(float factor)
    {
        Vector3 localStep = Vector3.Zero;
        // The orb hangs until the caster's animation passes frame 6 or more than five ticks have
        // gone by.
        if (Caster.CurrentFrame > 6f || _orbLife < 15f)
        {
            // The step uses the velocity from before this tick's update: on flat ground with no
            // pitch or roll, the drops are 75, 76.1 and 77.3 units, so the orb falls through the
            // 280 units in about four ticks.
            localStep = new Vector3(0f, -20f, -75f - _velocity);
            _gravity += 0.1f * factor;
            _velocity += _gravity * factor;
        }
        _spriteOrb = _orb;
        _spritesVisible = true;
        // The two sprites in each orb pair are drawn with plus and minus this value, so they spin
        // in opposite directions.
        _rotation = (float)FPSCounter.Instance.WorldTime * 0.0006f * 360f;
        _pinRotation1 = MuGame.Random.Next(360);
        _pinRotation2 = MuGame.Random.Next(360);
        if (FPSCounter.Instance.RandFPSCheck(1))
            AddParticle(new Particle { Kind = Kind.Magic, Position = _orb, Light = new Vector3(1f, 0.3f, 0.3f), Scale = 0.8f, Life = 10f });
        for (int i = 0; i < _flarePositions.Length; i++)
        {
            float size = (MuGame.Random.Next(80) + 32) * 0.01f;
            Vector3 flare = _orb + new Vector3(MuGame.Random.Next(70) - 35, MuGame.Random.Next(70) - 35, MuGame.Random.Next(70) - 35);
            _flarePositions[i] = flare;
            if (MuGame.Random.Next(3) == 0) SpawnMega(flare, new Vector3(1f, 0.7f, 0.4f), size);
        }
        // Sparks attach to a random bone from 0 to 40; the spark is skipped if there are no bone
        // transforms or the caster has fewer bones.
        Matrix[]? bones = Caster.GetBoneTransforms();
        for (int i = 0; i < 2; i++)
        {
            float size = (MuGame.Random.Next(60) + 22) * 0.01f;
            int bone = MuGame.Random.Next(41);
            Vector3 jitter = new(MuGame.Random.Next(30) - 15, MuGame.Random.Next(30) - 15, MuGame.Random.Next(30) - 15);
            if (bones != null && bone < bones.Length)
            {
                // The jitter of plus or minus 15 is applied in bone space, then carried into the
                // world through the caster's world matrix.
                Vector3 world = Vector3.Transform(Vector3.Transform(jitter, bones[bone]), Caster.WorldPosition);
                SpawnMega(world, new Vector3(1f, 0.5f, 0.4f), size);
            }
        }
        // The terrain test uses the position from before this tick's move, so the orb is already
        // below ground by the time it is checked.
        if (_orb.Z < TerrainHeight(_orb))
        {
            _orbAlive = false;
            StartImpact();
        }
        else
        {
            _orb += SourceJointMath.Rotate(localStep, new Vector3(MathHelper.ToDegrees(_initialAngle.X),
                MathHelper.ToDegrees(_initialAngle.Y), _yaw)) * factor;
            _orbLife -= factor;
            if (_orbLife <= 0f) _orbAlive = false;
        }
    }

    private void StartImpact()
    {
        _impact = _orb;
        _impactLife = 12f;
        _flashLife = 10f;
        _markLife = _crackLife = 20f;
        // Crack models sit 20 units above the terrain.
        _crackPosition = new Vector3(_orb.X, _orb.Y, TerrainHeight(_orb) + 20f);
        for (int i = 0; i < _marks.Length; i++)
            _marks[i] = _orb + SourceJointMath.Rotate(new Vector3(0f, 150f, 0f), new Vector3(0f, 0f, _yaw + i * 72f));
        for (int i = 0; i < _cracks.Length; i++)
        {
            float baseScale = 1f + MuGame.Random.Next(4) * 0.1f;
            _cracks[i].Angle = MuGame.Random.Next(360);
            // Each crack's scale ranges from 1.0 to 1.75: a base of 1.0 to 1.3 plus 0 to 0.45.
            _cracks[i].Scale = baseScale + MuGame.Random.Next(10) * 0.05f;
        }
    }

    private void EmitImpact(float factor)
    {
        // The cube of 11 sparks around the impact matches the flare spread in TickOrb.
        for (int i = 0; i < 11; i++)
        {
            float size = (MuGame.Random.Next(80) + 32) * 0.01f;
            Vector3 p = _impact + new Vector3(MuGame.Random.Next(70) - 35, MuGame.Random.Next(70) - 35,
                MuGame.Random.Next(70) - 35);
            SpawnMega(p, new Vector3(1f, 0.7f, 0.4f), size);
        }
        for (int i = 0; i < 6; i++)
        {
            float size = (MuGame.Random.Next(60) + 22) * 0.01f;
            // These six sparks land within 400 units in a random direction and are lifted 20 units
            // above the ground at their own spot.
            Vector3 p = _impact + SourceJointMath.Rotate(new Vector3(0f, MuGame.Random.Next(400), 0f),
                new Vector3(0f, 0f, _yaw + MuGame.Random.Next(360)));
            p.Z = TerrainHeight(p) + 20f;
            SpawnMega(p, Vector3.UnitX, size);
        }
        Vector3 crater = new(_impact.X, _impact.Y, TerrainHeight(_impact) + 10f);
        for (int i = 0; i < 2; i++) SpawnSmoke58(crater, factor);
        // The Smoke54 scale adds a random part of 0 to 0.49 scaled by factor to a base of 2.8, and
        // the upward drift starts between 2.5 and 3.95.
        if (FPSCounter.Instance.RandFPSCheck(2) && FPSCounter.Instance.RandFPSCheck(1))
            AddParticle(new Particle { Kind = Kind.Smoke54, Position = crater, Scale = 2.8f + MuGame.Random.Next(50) * 0.01f * factor, Life = 22f, Rotation = MuGame.Random.Next(360), Gravity = (MuGame.Random.Next(30) + 50) * 0.05f, Light = Vector3.UnitX });
    }

    private void SpawnMega(Vector3 position, Vector3 light, float scale)
    {
        // Next(3) returns 0 to 2, so the kind is always Mega1, Mega2 or Mega3.
        Kind kind = (Kind)(byte)(1 + MuGame.Random.Next(3));
        if (FPSCounter.Instance.RandFPSCheck(1))
            AddParticle(new Particle { Kind = kind, Position = position, OriginalLight = light, Scale = scale, Life = 5f, Alpha = 1f, Rotation = MuGame.Random.Next(360) });
    }

    private void SpawnSmoke58(Vector3 position, float factor)
    {
        if (!FPSCounter.Instance.RandFPSCheck(1)) return;
        float size = (MuGame.Random.Next(32) + 80) * 0.01f;
        // The offset is scaled by factor, so it grows with longer ticks; the Z offset is always
        // upward, from 32 to 95 units.
        position += new Vector3((MuGame.Random.Next(64) - 32) * factor, (MuGame.Random.Next(64) - 32) * factor,
            (MuGame.Random.Next(64) + 32) * factor);
        AddParticle(new Particle
        {
            Kind = Kind.Smoke58, Position = position,
            Angle = new Vector3(MuGame.Random.Next(90) - 45, MathHelper.ToDegrees(_initialAngle.Y), MuGame.Random.Next(360)),
            Velocity = new Vector3(0f, -(MuGame.Random.Next(8) + 40), 0f), Scale = size, Life = 50f, Light = Vector3.UnitX
        });
    }

    private void AddParticle(Particle particle)
    {
        // When the pool is full, the new particle is dropped without notice.
        if (_freeCount == 0) return;
        int index = _free[--_freeCount];
        _particles[index] = particle;
        _active[_count++] = index;
    }

    private void MoveParticles(float factor)
    {
        // The index moves forward only when a particle survives, because a removed entry is
        // replaced by the last active one, which must still be processed this pass.
        for (int active = 0; active < _count;)
        {
            // A ref into the array is needed so that changes made in the switch persist, since
            // Particle is a struct.
            int index = _active[active]; ref Particle particle = ref _particles[index];
            particle.Life -= factor;
            if (particle.Life <= 0f) { _active[active] = _active[--_count]; _free[_freeCount++] = index; continue; }
            switch (particle.Kind)
            {
                case Kind.Magic: particle.Scale -= 0.05f * factor; particle.Light -= Vector3.One * (0.01f * factor); break;
                case Kind.Mega1:
                case Kind.Mega2:
                case Kind.Mega3:
                    particle.Alpha -= 0.15f * factor;
                    // Light is rebuilt from OriginalLight each tick instead of being multiplied
                    // again, so the fade follows Alpha in a straight line.
                    particle.Light = particle.OriginalLight * particle.Alpha;
                    if (particle.Alpha < 0.1f) particle.Life = 0f;
                    break;
                case Kind.Smoke58:
                    // Velocity shrinks by 0.4 each tick (40, 16, 6.4 and so on), so the smoke
                    // drifts near the crater and then nearly stops, while its brightness falls in
                    // a straight line over its 50 ticks.
                    particle.Position += SourceJointMath.Rotate(particle.Velocity, particle.Angle) * factor;
                    particle.Light = Vector3.UnitX * (particle.Life / 50f);
                    particle.Velocity *= 0.4f;
                    particle.Scale += 0.05f * factor;
                    break;
                case Kind.Smoke54:
                    // The light shrinks by a fixed ratio each tick; with Life set to 22, the life
                    // usually runs out before the 0.05 cutoff is reached.
                    particle.Light *= MathF.Pow(0.98039216f, factor);
                    if (particle.Light.X <= 0.05f) particle.Life = 0f;
                    particle.Gravity -= 0.05f * factor;
                    // Rising speed is scale plus gravity; gravity falls by 0.05 per tick while
                    // scale grows by 1% per tick.
                    particle.Position.Z += (particle.Scale + particle.Gravity) * 1.5f * factor;
                    particle.Scale += particle.Scale * factor / 100f;
                    break;
            }
            active++;
        }
    }

    protected override bool HasActiveContent() =>
        _orbAlive || _spritesVisible || _impactLife > 0f || _crackLife > 0f || _flashLife > 0f || _markLife > 0f || _count > 0;

    protected override void OnDraw()
    {
        if (_crackRenderer != null && _crackLife > 0f)
        {
            // Mesh 1's V offset goes down from 0 to -0.1999 and then wraps every 2000 WorldTime
            // units.
            _crackRenderer.SetMeshScrollV(1, -((int)FPSCounter.Instance.WorldTime % 2000) * 0.0001f);
            Vector3 crackLight = new Vector3(1f, 0.4f, 0.2f) * _crackAlpha;
            _crackRenderer.Light = crackLight; _crackRenderer.Update(LastGameTime);
            for (int i = 0; i < _cracks.Length; i++)
                _crackRenderer.DrawInstance(_crackPosition, new Vector3(_initialAngle.X, _initialAngle.Y,
                    MathHelper.ToRadians(_cracks[i].Angle)), _cracks[i].Scale, crackLight, 1f, 1f);
        }
        if (Batch.Begin(_damage, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            if (_flashLife > 0f)
            {
                // The two decals cover the same spot with different tints; with additive blending,
                // their colors add together.
                Batch.AddTerrainDecal(World?.Terrain, _impact.X, _impact.Y, _flashScale, _flashScale,
                    new Vector3(1f, 0.8f, 0.5f) * _flashLight, -_yaw, 1f, 5f);
                Batch.AddTerrainDecal(World?.Terrain, _impact.X, _impact.Y, _flashScale, _flashScale,
                    Vector3.UnitX * _flashLight, -_yaw, 1f, 5f);
            }
            Batch.End();
        }
        if (Batch.Begin(_magic, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            if (_markLife > 0f)
                foreach (Vector3 mark in _marks)
                    for (int draws = 0; draws < 2; draws++)
                        Batch.AddTerrainDecal(World?.Terrain, mark.X, mark.Y, _markScale, _markScale,
                            new Vector3(1f, 0.2f, 0.05f) * _markLight, -_yaw, 1f, 5f);
            if (_spritesVisible)
            {
                Batch.AddSprite(_spriteOrb, 0.8f, new Vector3(1f, 0.2f, 0.2f), _rotation);
                Batch.AddSprite(_spriteOrb, 0.4f, new Vector3(1f, 0.2f, 0.2f), -_rotation);
            }
            DrawParticles(Kind.Magic);
            Batch.End();
        }
        if (Batch.Begin(_shiny, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            if (_spritesVisible)
            {
                Batch.AddSprite(_spriteOrb, 3.2f, new Vector3(1f, 0.4f, 0.4f), _rotation);
                Batch.AddSprite(_spriteOrb, 2.4f, new Vector3(1f, 0.4f, 0.4f), -_rotation);
            }
            Batch.End();
        }
        if (Batch.Begin(_pin, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            if (_spritesVisible)
            {
                Batch.AddSprite(_spriteOrb, 1.6f, new Vector3(1f, 0.4f, 0.4f), _pinRotation1);
                Batch.AddSprite(_spriteOrb, 1.6f, new Vector3(1f, 0.4f, 0.4f), _pinRotation2);
            }
            Batch.End();
        }
        if (Batch.Begin(_light, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            if (_spritesVisible)
                for (int i = 0; i < _flarePositions.Length; i++)
                    Batch.AddSprite(_flarePositions[i], 2.2f, new Vector3(1f, 0.2f, 0.1f), 0f);
            Batch.End();
        }
        if (Batch.Begin(_smoke, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            DrawParticles(Kind.Smoke58); DrawParticles(Kind.Smoke54); Batch.End();
        }
        for (int i = 0; i < _mega.Length; i++)
        {
            // Lightning textures use wrap sampling, while every other pass uses clamp.
            if (!Batch.Begin(_mega[i], Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap)) continue;
            // Texture index i draws the kind with value 1 plus i, so _mega[0] goes with Mega1.
            DrawParticles((Kind)(byte)(1 + i));
            Batch.End();
        }
    }

    private void DrawParticles(Kind kind)
    {
        for (int i = 0; i < _count; i++)
        {
            ref Particle particle = ref _particles[_active[i]];
            // Particles whose Life was set to zero inside MoveParticles stay in the list until the
            // next tick; this check hides them, except Smoke54, which is drawn one last time.
            if (particle.Kind != kind || (particle.Life <= 0f && kind != Kind.Smoke54)) continue;
            Batch.AddSprite(particle.Position, particle.Scale, particle.Light, particle.Rotation);
        }
    }

    protected override void DisposeEffect() => _crackRenderer?.Dispose();
}
