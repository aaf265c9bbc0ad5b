/*
 * Draws a damage-over-time effect on a target walker in one of two modes fixed at construction.
 * Flame mode spawns short-lived emitters bound to random bones, each spawning rising flame
 * particles from its bone while it lives. The other mode spawns swirling, fading mist straight
 * from a random bone. Each OnTick spawns unless stopped, advances all particles, then stores the
 * target position so the next tick can shift every particle by how far the target moved. Stop only
 * halts new spawns; HasActiveContent keeps the effect running until emitters and particles drain,
 * and OnDraw renders live particles additively with one texture.
 */
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace Client.Main.Effects;

/// <summary>
/// Dot de Summoner/Fairy Elf: Flame of Evil (llamas) y Condemn (niebla).
/// Llamas o niebla que flotan desde los huesos del objetivo y lo siguen mientras dura el dot;
/// al terminar, las partículas vivas mueren solas.
/// </summary>
internal sealed class SummonDotEffect : SourceSkillEffectBase
{
    private const string FireTexturePath = "Effect/firehik02.jpg";
    private const string SmokeTexturePath = "Effect/fi01.jpg";

    private struct Emitter
    {
        public bool Live;
        public int Bone;
        public float LifeTime;
    }

    private struct Particle
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 TurningForce;
        public float Scale;
        public float Rotation;
        public float Gravity;
        public float LifeTime;
        public float Alpha; // la niebla de Condemn se desvanece; la llama no usa
    }

    /// <summary>
    /// Pool sizes; a spawn into a full pool is silently dropped.
    /// </summary>
    private const int MaxEmitters = 24;
    private const int MaxFireParticles = 384;
    private const int MaxNeilParticles = 48;

    /// <summary>
    /// In mist mode _emitters stays null, so the emitter methods may only run when _neil is false,
    /// as OnTick ensures.
    /// </summary>
    private readonly bool _neil;
    private readonly Emitter[] _emitters;
    private readonly Particle[] _particles;
    private int _emitterCount;
    /// <summary>
    /// Count of live particle slots, kept in step with the Live flags so loops and drawing can skip
    /// an empty pool.
    /// </summary>
    private int _particleCount;
    private bool _stopped;
    private Texture2D _texture;
    private Vector3 _targetPosition; // posición del objetivo en el tick anterior

    public SummonDotEffect(WalkerObject target, bool neil)
        : base(target, 0f, 0f, neil ? MaxNeilParticles : MaxFireParticles)
    {
        _neil = neil;
        _particles = new Particle[neil ? MaxNeilParticles : MaxFireParticles];
        if (!neil) _emitters = new Emitter[MaxEmitters];
    }

    /// <summary>Fin del dot: sin nuevos emisores; las partículas vivas mueren solas.</summary>
    public void Stop() => _stopped = true;

    protected override async Task LoadEffectContent()
    {
        _texture = await LoadTexture(_neil ? SmokeTexturePath : FireTexturePath);
    }

    /// <summary>
    /// Seeds the previous position so the first tick's displacement is zero.
    /// </summary>
    protected override void OnStart() => _targetPosition = CasterPosition;

    protected override void OnTick(float factor)
    {
        var worldPosition = CasterPosition;
        // Keeps the effect's own Position on the target each tick.
        Position = worldPosition;

        // With no bones nothing spawns, but existing particles still move and age.
        var bones = Caster.GetBoneTransforms();
        bool hasBones = bones != null && bones.Length > 0;
        var fps = FPSCounter.Instance;

        if (_neil)
        {
            if (!_stopped && hasBones && fps.RandFPSCheck(1))
                SpawnNeil(BonePosition(bones, MuGame.Random.Next(bones.Length)), factor);
            MoveNeil(factor, worldPosition);
        }
        else
        {
            // Both random checks must pass for an emitter, where mist needs only one.
            if (!_stopped && hasBones && fps.RandFPSCheck(2) && fps.RandFPSCheck(1))
                SpawnEmitter(MuGame.Random.Next(bones.Length));
            // Runs after Stop too, so live emitters keep spawning flames until their 10 units of
            // life end.
            MoveEmitters(factor, bones);
            MoveFires(factor, worldPosition);
        }

        // Updated after the moves, so the displacement they applied is the movement since the
        // previous tick.
        _targetPosition = worldPosition;
    }

    private Vector3 BonePosition(Matrix[] bones, int bone)
    {
        // Indexes past the bone array fall back to bone 0.
        SourceOwnerBones.TryGet(Caster, bone < bones.Length ? bone : 0, Vector3.Zero, out var point);
        return point;
    }

    /// <summary>CreateEffect(BITMAP_FIREHIK1, Proj Creator->Bones[bone]) del Dot: llamas cada ciclo.</summary>
    private void SpawnEmitter(int bone)
    {
        var emitters = _emitters;
        for (int i = 0; i < emitters.Length; i++)
        {
            ref var emitter = ref emitters[i];
            if (emitter.Live) continue;

            emitter.Live = true;
            emitter.Bone = bone;
            emitter.LifeTime = 10f;
            _emitterCount++;
            return;
        }
    }

    private void MoveEmitters(float factor, Matrix[] bones)
    {
        if (_emitterCount == 0) return;

        var emitters = _emitters;
        bool hasBones = bones != null && bones.Length > 0;

        for (int i = 0; i < emitters.Length; i++)
        {
            ref var emitter = ref emitters[i];
            if (!emitter.Live) continue;

            // Each live emitter may add one flame per tick at its bone's current position, so
            // flames track the target's animation.
            if (hasBones && FPSCounter.Instance.RandFPSCheck(1))
                SpawnFire(BonePosition(bones, emitter.Bone));

            // Ages after spawning, so an emitter still gets a chance on the tick it expires.
            emitter.LifeTime -= factor;
            if (emitter.LifeTime <= 0)
            {
                emitter.Live = false;
                _emitterCount--;
            }
        }
    }

    /// <summary>Proj_Creator(BITMAP_FIREHIK1): FIRE_UP1, +z en vez de gravedad, giro sin extensión.</summary>
    private void SpawnFire(Vector3 position)
    {
        var particles = _particles;
        for (int i = 0; i < particles.Length; i++)
        {
            ref var particle = ref particles[i];
            if (particle.Live) continue;

            particle.Live = true;
            particle.Position = position;
            // Life is 16 to 27, Scale 0.4 to 0.98, and Gravity 0.3 to 0.58.
            particle.LifeTime = MuGame.Random.Next(12) + 16;
            particle.Scale = (MuGame.Random.Next(30) + 20) * 0.02f;
            particle.Rotation = MuGame.Random.Next(360);
            particle.Gravity = (MuGame.Random.Next(15) + 15) * 0.02f;
            _particleCount++;
            return;
        }
    }

    private void MoveFires(float factor, Vector3 target)
    {
        if (_particleCount == 0) return;

        var displacement = target - _targetPosition;
        var particles = _particles;

        for (int i = 0; i < particles.Length; i++)
        {
            ref var particle = ref particles[i];
            if (!particle.Live) continue;

            particle.LifeTime -= factor;
            // Shrinks by 0.03 per factor unit, so a 0.4 flame goes negative after about 13.3
            // units, before its shortest life ends. A 0.98 flame would last about 32.7 units, so
            // its life ends first.
            particle.Scale -= 0.03f * factor;
            if (particle.LifeTime <= 0f || particle.Scale < 0f)
            {
                particle.Live = false;
                _particleCount--;
                continue;
            }

            // Rises 3 to 5.8 units per factor unit.
            particle.Position.Z += particle.Gravity * 10f * factor;
            particle.Position += displacement;
        }
    }

    /// <summary>Niebla del Condemn: sube girando desde el hueso y se desvanece.</summary>
    private void SpawnNeil(Vector3 position, float factor)
    {
        var particles = _particles;
        for (int i = 0; i < particles.Length; i++)
        {
            ref var particle = ref particles[i];
            if (particle.Live) continue;

            particle.Live = true;
            particle.Position = position;
            particle.LifeTime = 21f;
            // Depends on the spawn tick's factor: 0.08 to 0.11 at factor 1, half that at factor
            // 0.5.
            particle.Scale = (MuGame.Random.Next(4) + 8) * 0.01f * factor;
            particle.Gravity = 0.4f; // y -= 0.4 por fps
            var angle = new Vector3(
                MathHelper.ToDegrees(Caster.Angle.X),
                MathHelper.ToDegrees(Caster.Angle.Y),
                MuGame.Random.Next(360));
            // A push of 6.0 or 6.1 along Y is rotated by the caster's heading and pitch plus a
            // random spin of 0 to 359, giving each puff its own sideways direction.
            particle.TurningForce =
                SourceJointMath.Rotate(new Vector3(0, (MuGame.Random.Next(2) + 60) * 0.1f, 0), angle);
            particle.TurningForce.Z += 4f * factor; // +z: "float move upward"
            // The starting rotation comes from world time, not from Random.
            particle.Rotation = (int)FPSCounter.Instance.WorldTime % 360;
            particle.Alpha = 1f;
            _particleCount++;
            return;
        }
    }

    private void MoveNeil(float factor, Vector3 target)
    {
        if (_particleCount == 0) return;

        var displacement = target - _targetPosition;
        // Sideways damping per tick scales with factor: 0.6 at factor 1, 0.36 at factor 2.
        float movement = MathF.Pow(0.6f, factor); // 0.6 por fps
        var particles = _particles;

        for (int i = 0; i < particles.Length; i++)
        {
            ref var particle = ref particles[i];
            if (!particle.Live) continue;

            particle.LifeTime -= factor;
            if (particle.LifeTime <= 0f)
            {
                particle.Live = false;
                _particleCount--;
                continue;
            }

            // Upward speed falls by 0.4 per factor unit, so the 4-unit lift added at factor 1
            // turns downward after 10 units, ignoring any Z from the rotation.
            particle.TurningForce.Z -= particle.Gravity * factor;
            particle.Position += particle.TurningForce * factor;
            particle.Scale += factor * 0.04f;

            // Fading starts once life drops below 10, at 0.1 per factor unit. At factor 1 alpha is
            // still about 0.1 when life hits 0, so the life check usually ends the particle first.
            if (particle.LifeTime < 10f)
                particle.Alpha -= factor * 0.1f;

            // Damping starts after the first factor unit of the 21-unit life.
            if (particle.LifeTime < 20f)
            {
                particle.TurningForce.X *= movement;
                particle.TurningForce.Y *= movement;
            }

            if (particle.Alpha < 0f)
            {
                particle.Live = false;
                _particleCount--;
                continue;
            }

            // Target movement is added after the particle's own motion, as with flames.
            particle.Position += displacement;
            particle.Rotation += factor;
        }
    }

    protected override bool HasActiveContent() =>
        !_stopped || _emitterCount > 0 || _particleCount > 0;

    protected override void OnDraw()
    {
        // Nothing draws while the target is hidden, but OnTick keeps simulating.
        if (_particleCount == 0 || Caster.Hidden) return;
        if (!Batch.Begin(_texture, Blendings.OneOneAdditive,
            DepthStencilState.DepthRead, SamplerState.LinearClamp)) return;

        // La llama usa un tinte gris fijo; la niebla de Condemn guarda su (alpha, 0, alpha*0.6).
        var fireLight = new Vector3(0.3f); // tinte (0.3,0.3,0.3)

        var particles = _particles;
        for (int i = 0; i < particles.Length; i++)
        {
            ref var particle = ref particles[i];
            if (!particle.Live) continue;

            // Mist fades toward black, which adds nothing under additive blending; flames keep a
            // fixed tint for their whole life.
            var light = _neil
                ? new Vector3(particle.Alpha, 0f, particle.Alpha * 0.6f)
                : fireLight;
            Batch.AddSprite(particle.Position, particle.Scale, light, particle.Rotation);
        }

        Batch.End();
    }
}
