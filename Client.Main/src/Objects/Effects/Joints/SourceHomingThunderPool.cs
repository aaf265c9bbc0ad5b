/*
 * Runs one shared pool of homing lightning bolts with trails and a second pool of energy and smoke
 * particles. Both pools are keyed by an owner object, and a non-null Owner marks a slot as in use.
 * SpawnThunder fills a free slot and resets its trail. Each Move steers every bolt of that owner
 * toward its target, tracking a walker that is still present at 80 units above it, and pushes
 * jittered trail points. Near the target a bolt may spawn energy, smoke and, for subType 0, a
 * forked subType-28 bolt into the same pool. Particles age separately, with smoke rising, growing
 * and dimming. Draw renders the owner's trails, then smoke, then energy, and Release frees every
 * slot of the owner at once.
 */
using System;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Joints
{
    internal sealed class SourceHomingThunderPool
    {
        public const string ThunderTexturePath = "Effect/JointThunder01.jpg";
        public const string EnergyTexturePath = "Effect/Thunder01.jpg";
        public const string SmokeTexturePath = "Effect/smoke01.jpg";
        /// <summary>
        /// The base distance a bolt moves per factor unit. The homing steps scale it by factor.
        /// </summary>
        private const float Velocity = 50.0f;
        /// <summary>
        /// When a pool is full, new thunders or particles are silently not spawned.
        /// </summary>
        private const int MaxThunders = 256;
        private const int MaxParticles = 512;

        public static readonly SourceHomingThunderPool Shared = new();

        private readonly Thunder[] _thunders = new Thunder[MaxThunders];
        private readonly Particle[] _particles = new Particle[MaxParticles];

        private SourceHomingThunderPool()
        {
        }

        public void SpawnThunder(
            object owner,
            int subType,
            Vector3 from,
            Vector3 angleDeg,
            Vector3 light,
            float scale,
            WalkerObject target,
            Vector3 targetPosition)
        {
            for (var i = 0; i < _thunders.Length; i++)
            {
                ref var thunder = ref _thunders[i];
                if (thunder.Owner != null)
                {
                    continue;
                }

                // Each slot creates its trail on first use and keeps it for later spawns. Reset
                // sets the tail count that MoveThunders uses as its per-frame step limit.
                thunder.Trail ??= new SourceTrail(200);
                thunder.Trail.Reset(SourceJointMath.ScaledMaxTails(50));
                thunder.Owner = owner;
                thunder.SubType = subType;
                thunder.Target = target;
                thunder.Position = from;
                thunder.Angle = angleDeg;
                thunder.TargetPosition = targetPosition;
                thunder.Light = light;
                thunder.Scale = scale;
                // Lives 2 units. With factor 1 that is three Moves, as the lifetime goes 2, 1, 0,
                // then -1.
                thunder.LifeTime = 2.0f;
                // The first trail point sits at the spawn origin.
                thunder.Trail.Push(from, angleDeg, scale);
                break;
            }
        }

        public void SpawnEnergy(object owner, Vector3 position, Vector3 light)
        {
            // Returns without effect when no particle slot is free.
            var index = FindFreeParticle();
            if (index < 0)
            {
                return;
            }

            ref var particle = ref _particles[index];
            particle.Owner = owner;
            particle.IsSmoke = false;
            particle.Position = position;
            particle.Light = light;
            // Energy is 0.6..1.3 in size. Its Gravity of 20 is used by MoveParticles as spin
            // speed, not as a lift.
            particle.Scale = (MuGame.Random.Next(8) + 6) * 0.1f;
            particle.Rotation = MuGame.Random.Next(360);
            particle.Gravity = 20.0f;
            particle.LifeTime = 2.0f;
        }

        private void SpawnSmoke(object owner, Vector3 position, Vector3 light)
        {
            var index = FindFreeParticle();
            if (index < 0)
            {
                return;
            }

            ref var particle = ref _particles[index];
            particle.Owner = owner;
            particle.IsSmoke = true;
            particle.Position = position;
            particle.Light = light;
            // Smoke lives 16 units and starts 0.48..0.79 in size, turned by world time. Its
            // Gravity starts at 0 and grows as it rises.
            particle.LifeTime = 16;
            particle.Scale = (MuGame.Random.Next(32) + 48) * 0.01f;
            particle.Rotation = (long)FPSCounter.Instance.WorldTime % 360L;
            particle.Gravity = 0.0f;
        }

        /// <summary>
        /// Returns the first slot whose Owner is null, or -1 when all are taken.
        /// </summary>
        private int FindFreeParticle()
        {
            for (var i = 0; i < _particles.Length; i++)
            {
                if (_particles[i].Owner == null)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// True while any thunder or particle is still tagged with this exact owner object.
        /// </summary>
        public bool HasLive(object owner)
        {
            for (var i = 0; i < _thunders.Length; i++)
            {
                if (ReferenceEquals(_thunders[i].Owner, owner))
                {
                    return true;
                }
            }

            for (var i = 0; i < _particles.Length; i++)
            {
                if (ReferenceEquals(_particles[i].Owner, owner))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Also clears each Target, so freed slots keep no reference to a walker.
        /// </summary>
        public void Release(object owner)
        {
            for (var i = 0; i < _thunders.Length; i++)
            {
                if (ReferenceEquals(_thunders[i].Owner, owner))
                {
                    _thunders[i].Owner = null;
                    _thunders[i].Target = null;
                }
            }

            for (var i = 0; i < _particles.Length; i++)
            {
                if (ReferenceEquals(_particles[i].Owner, owner))
                {
                    _particles[i].Owner = null;
                }
            }
        }
        /// <summary>
        /// Thunders move first, so energy and smoke spawned during this call already age in the
        /// same Move.
        /// </summary>
        public void Move(object owner, float factor)
        {
            MoveThunders(owner, factor);
            MoveParticles(owner, factor);
        }

        private void MoveThunders(object owner, float factor)
        {
            // True during the first half of every 1000-unit world-time cycle. Forks spawn only in
            // that half.
            var phase = (long)FPSCounter.Instance.WorldTime % 1000L < 500L;
            for (var i = 0; i < _thunders.Length; i++)
            {
                ref var thunder = ref _thunders[i];
                if (!ReferenceEquals(thunder.Owner, owner))
                {
                    continue;
                }

                // Tracks the target only while it is present. After that the bolt heads for the
                // last recorded point.
                if (IsPresent(thunder.Target))
                {
                    thunder.TargetPosition = thunder.Target.WorldPosition.Translation + new Vector3(0.0f, 0.0f, 80.0f);
                }

                // The basis from the angle at the start of the frame is kept for the final trail
                // point pushed after the loop.
                SourceJointMath.AngleBasis(
                    thunder.Angle,
                    out var rightAxis,
                    out var forwardAxis,
                    out var upAxis);
                // Moves by Velocity times factor along the negative forward axis of the current
                // angle.
                thunder.Position += -forwardAxis * (Velocity * factor);

                var trail = thunder.Trail;
                var tails = trail.MaxTails;
                // Runs up to MaxTails homing steps per frame, pushing one trail point per step,
                // and stops early near the target.
                for (var step = 0; step < tails; step++)
                {
                    // Turns and moves the bolt toward TargetPosition. The returned value is tested
                    // against 75 below to detect arrival.
                    var remaining = SourceJointMath.MoveHoming(
                        ref thunder.Position,
                        ref thunder.Angle,
                        thunder.TargetPosition,
                        Velocity,
                        factor);

                    float yaw;
                    float pitch;
                    // Forks (subType 28) jitter yaw and pitch by -128..127. Other bolts jitter by
                    // -512..511 divided by scale, so larger bolts wiggle less: at scale 50 that is
                    // about -10..10.
                    if (thunder.SubType == 28)
                    {
                        yaw = MuGame.Random.Next(256) - 128;
                        pitch = MuGame.Random.Next(256) - 128;
                    }
                    else
                    {
                        yaw = (MuGame.Random.Next(1024) - 512) / thunder.Scale;
                        pitch = (MuGame.Random.Next(1024) - 512) / thunder.Scale;
                    }

                    SourceJointMath.AngleBasis(
                        new Vector3(
                            thunder.Angle.X + (yaw * factor),
                            thunder.Angle.Y,
                            thunder.Angle.Z + (pitch * factor)),
                        out var tailRightAxis,
                        out var tailForwardAxis,
                        out var tailUpAxis);
                    // The jittered axes affect only this trail point's orientation. The bolt's own
                    // Angle stays as MoveHoming left it.
                    trail.Push(thunder.Position, tailRightAxis, tailUpAxis, thunder.Scale);

                    // Near the target, bolts with any scale other than 50 stop stepping for this
                    // frame. Only scale-50 bolts can emit energy, smoke and forks.
                    if (remaining < 75.0f)
                    {
                        if (thunder.Scale != 50.0f)
                        {
                            break;
                        }

                        if (FPSCounter.Instance.RandFPSCheck(1))
                        {
                            SpawnEnergy(owner, thunder.Position, thunder.Light);
                        }

                        if (FPSCounter.Instance.RandFPSCheck(8))
                        {
                            // Three values are drawn and discarded, advancing MuGame.Random before
                            // the smoke spawns.
                            _ = MuGame.Random.Next(64);
                            _ = MuGame.Random.Next(64);
                            _ = MuGame.Random.Next(64);
                            SpawnSmoke(owner, thunder.Position, thunder.Light);
                        }

                        // A fork needs subType 0, the first half of the world-time cycle and a
                        // passing RandFPSCheck(16). Otherwise stepping stops here.
                        if (thunder.SubType != 0 || !phase || !FPSCounter.Instance.RandFPSCheck(16))
                        {
                            break;
                        }

                        // The fork starts near the target, offset -50..49 on X and Y and -60..59
                        // on Z. It keeps this bolt's angle, light and target and has a scale of
                        // 6..13.
                        var forkOffset = new Vector3(
                            MuGame.Random.Next(100) - 50,
                            MuGame.Random.Next(100) - 50,
                            MuGame.Random.Next(120) - 60);
                        var forkAngle = thunder.Angle;
                        var forkLight = thunder.Light;
                        var forkTarget = thunder.Target;
                        var forkTargetPosition = thunder.TargetPosition;
                        var forkScale = 6.0f + MuGame.Random.Next(8);
                        // The fork may land in a later slot, which this same loop then moves in
                        // the current frame. A fork in an earlier slot first moves on the next
                        // Move.
                        SpawnThunder(
                            owner,
                            subType: 28,
                            forkTargetPosition + forkOffset,
                            forkAngle,
                            forkLight,
                            forkScale,
                            forkTarget,
                            forkTargetPosition);
                        break;
                    }

                    // This step scales by factor squared. For example, factor 0.5 moves 50 * 0.25
                    // = 12.5 units.
                    thunder.Position += -tailForwardAxis * (Velocity * factor * factor);
                }

                // The closing trail point uses the axes from the start of the frame, without
                // jitter.
                trail.Push(thunder.Position, rightAxis, upAxis, thunder.Scale);

                thunder.LifeTime -= factor;
                // Expires only below zero, so a LifeTime of exactly 0 survives one more Move.
                // Particles, by contrast, expire at 0 or below.
                if (thunder.LifeTime < 0.0f)
                {
                    thunder.Owner = null;
                    thunder.Target = null;
                }
            }
        }

        private void MoveParticles(object owner, float factor)
        {
            for (var i = 0; i < _particles.Length; i++)
            {
                ref var particle = ref _particles[i];
                if (!ReferenceEquals(particle.Owner, owner))
                {
                    continue;
                }

                particle.LifeTime -= factor;
                if (particle.LifeTime <= 0.0f)
                {
                    particle.Owner = null;
                }
                else if (particle.IsSmoke)
                {
                    // Smoke light is LifeTime / 8, so it dims linearly. For example, 16 gives 2.0
                    // and 4 gives 0.5.
                    particle.Light = new Vector3(particle.LifeTime / 8.0f);
                    // Smoke rises ever faster, its speed growing 0.2 per factor unit, and it
                    // widens 0.05 per unit.
                    particle.Gravity += 0.2f * factor;
                    particle.Position.Z += particle.Gravity * factor;
                    particle.Scale += factor * 0.05f;
                }
                else
                {
                    // Energy only spins, by its Gravity value of 20 per factor unit.
                    particle.Rotation += particle.Gravity * factor;
                }
            }
        }

        public void Draw(
            object owner,
            SourceQuadBatch batch,
            Texture2D thunderTexture,
            Texture2D smokeTexture,
            Texture2D energyTexture)
        {
            // Wrap sampling lets the trail's animated texture offsets, up to 2.0, repeat the
            // texture instead of clamping.
            if (batch.Begin(
                    thunderTexture,
                    Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead,
                    SamplerState.LinearWrap))
            {
                // Cycles from 0 to just under 1 over every 1000 units of world time.
                var animation = (long)FPSCounter.Instance.WorldTime % 1000L * 0.001f;
                // The trail length passed below is the tail count minus one, divided by 2 to the
                // power of SourceJointMath.FrameFactor. For example, 50 tails with FrameFactor 1
                // give 24.5.
                var stride = MathF.Pow(2.0f, SourceJointMath.FrameFactor);
                for (var i = 0; i < _thunders.Length; i++)
                {
                    ref var thunder = ref _thunders[i];
                    if (!ReferenceEquals(thunder.Owner, owner))
                    {
                        continue;
                    }

                    batch.AddTrail(
                        thunder.Trail,
                        SourceQuadBatch.TrailFaces.Both,
                        thunder.Light,
                        SourceQuadBatch.TrailShade.Flat,
                        (thunder.Trail.MaxTails - 1) / stride,
                        animation,
                        false,
                        2.0f * animation,
                        0);
                }

                batch.End();
            }

            // Smoke is drawn before energy, each kind in its own batch pass.
            DrawParticles(owner, batch, smokeTexture, smoke: true);
            DrawParticles(owner, batch, energyTexture, smoke: false);
        }

        private void DrawParticles(object owner, SourceQuadBatch batch, Texture2D texture, bool smoke)
        {
            // Returns without End when Begin fails, skipping only this particle kind.
            if (!batch.Begin(
                    texture,
                    Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead,
                    SamplerState.LinearClamp))
            {
                return;
            }

            for (var i = 0; i < _particles.Length; i++)
            {
                ref var particle = ref _particles[i];
                if (ReferenceEquals(particle.Owner, owner) && particle.IsSmoke == smoke)
                {
                    batch.AddSprite(particle.Position, particle.Scale, particle.Light, particle.Rotation);
                }
            }

            batch.End();
        }

        /// <summary>
        /// A walker counts as present when it exists, is not disposed and still belongs to a world.
        /// </summary>
        private static bool IsPresent(WalkerObject walker)
        {
            return walker != null && walker.Status != GameControlStatus.Disposed && walker.World != null;
        }
        /// <summary>
        /// Shared by energy and smoke. IsSmoke selects the movement rule and the draw pass.
        /// </summary>
        private struct Particle
        {
            public object Owner;

            public bool IsSmoke;

            public Vector3 Position;

            public Vector3 Light;

            public float Scale;

            public float Rotation;

            public float Gravity;

            public float LifeTime;
        }

        /// <summary>
        /// A free slot keeps its Trail object, which SpawnThunder resets and reuses.
        /// </summary>
        private struct Thunder
        {
            public object Owner;

            public int SubType;

            public WalkerObject Target;

            public Vector3 Position;

            public Vector3 Angle;

            public Vector3 TargetPosition;

            public Vector3 Light;

            public float Scale;

            public float LifeTime;

            public SourceTrail Trail;
        }
    }
}
