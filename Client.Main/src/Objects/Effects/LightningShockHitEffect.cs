/*
 * Plays a hit effect on a target: three randomly rotated and scaled ground-crack model instances,
 * fixed where the effect was created, plus a pooled CPU particle system. For 15 time units it
 * emits flare and mega-lightning sprites at each bone of the target's current pose, plus smoke and
 * rising beam sprites around the original spot. Each tick then ages, fades and moves the live
 * particles. Particles sit in a fixed array reached through two stacks of slot numbers, so
 * emitting and expiring allocate nothing. The effect stays active until cracks, emitter and
 * particles have all run out.
 */
using System;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects
{
    /// <summary>Lightning shock hit: ground cracks plus CPU particles with lifetime and linear-colour fading.</summary>
    internal sealed class LightningShockHitEffect : SourceSkillEffectBase
    {
        private const int MaxParticles = 3000;
        private readonly Vector3 _positionAtInsertion;
        private readonly Vector3 _angleAtInsertion;
        /// <summary>
        /// _life times the crack model and its alpha fade, and _emitterLife the emission window;
        /// both count down in factor units.
        /// </summary>
        private float _life = 20f, _emitterLife = 15f, _alpha = 1f;
        private SourceModelRenderer _renderer;
        private Vector3 _position;
        private readonly Crack[] _cracks = new Crack[3];
        private readonly Particle[] _particles = new Particle[MaxParticles];
        /// <summary>
        /// The first _activeCount entries here are live slot numbers and the first _freeCount
        /// entries of _freeParticles are unused ones; TryAllocate and MoveParticles keep each slot
        /// in exactly one of the two.
        /// </summary>
        private readonly int[] _activeParticles = new int[MaxParticles];
        private readonly int[] _freeParticles = new int[MaxParticles];
        private int _activeCount;
        private int _freeCount = MaxParticles;
        private Texture2D _lightTexture;
        private readonly Texture2D[] _megaTextures = new Texture2D[3];
        private Texture2D _smokeTexture;

        public LightningShockHitEffect(WalkerObject target) : base(target, 0f, 0f, 1)
        {
            // Position and angle are copied once, so the cracks and smoke stay where the hit
            // landed even if the target walks away.
            _positionAtInsertion = target.WorldPosition.Translation;
            _angleAtInsertion = target.Angle;
            // The stack is filled in reverse, so the first pops hand out slots 0, 1, 2 in order.
            for (var i = 0; i < _freeParticles.Length; i++) _freeParticles[i] = MaxParticles - 1 - i;
        }

        protected override async System.Threading.Tasks.Task LoadEffectContent()
        {
            _renderer = await LoadModel("Effect/knight_plancrack_a.bmd", -2, -1);
            if (_renderer is not null) _renderer.AnimationSpeed = 0f;
            _lightTexture = await LoadTexture("Effect/flare01.jpg");
            _smokeTexture = await LoadTexture("Effect/smoke01.jpg");
            _megaTextures[0] = await LoadTexture("Effect/lighting_mega01.jpg");
            _megaTextures[1] = await LoadTexture("Effect/lighting_mega02.jpg");
            _megaTextures[2] = await LoadTexture("Effect/lighting_mega03.jpg");
        }

        protected override void OnStart()
        {
            _position = _positionAtInsertion + Vector3.UnitZ * 10f;
            for (var i = 0; i < _cracks.Length; i++)
            {
                // A base of 0.5..0.8 plus 0..0.45 below gives crack scales from 0.5 to 1.25. Angle
                // is in degrees and is converted when drawn.
                var crackScale = 0.5f + MuGame.Random.Next(4) * 0.1f;
                _cracks[i].Angle = MuGame.Random.Next(360);
                _cracks[i].Scale = crackScale + MuGame.Random.Next(10) * 0.05f;
            }
        }

        protected override void OnTick(float factor)
        {
            // Pow ties the fade to elapsed time: after 20 units alpha is about 0.9^20 ≈ 0.12.
            if (_life > 0f) { _alpha *= MathF.Pow(0.9f, factor); _life -= factor; }
            if (_emitterLife > 0f) { EmitParticles(factor); _emitterLife -= factor; }
            MoveParticles(factor);
        }

        private void EmitParticles(float factor)
        {
            // Bone positions come from the target's current pose, so these sprites follow its
            // movement, unlike the cracks.
            var bones = Caster.Model?.Bones;
            var transforms = Caster.GetBoneTransforms();
            if (bones is null || transforms is null) return;
            var count = Math.Min(bones.Length, transforms.Length);
            var world = Caster.WorldPosition;
            for (var b = 0; b < count; b++)
            {
                var position = Vector3.Transform(transforms[b].Translation, world);
                if (FPSCounter.Instance.RandFPSCheck(60))
                {
                    // Flare scale ranges from 4.0 to 5.9.
                    var scale = 5f + (MuGame.Random.Next(20) - 10) * 0.1f;
                    if (FPSCounter.Instance.RandFPSCheck() && TryAllocate(out var index))
                        _particles[index] = new Particle { Kind = ParticleKind.Light, Position = position, Scale = scale, Life = 50f, Light = new Vector3(0.8f, 0f, 0f) };
                }
                if (FPSCounter.Instance.RandFPSCheck(5))
                {
                    // Mega scale is 0.22..0.91, and kind 0..2 maps to Mega1..Mega3 through the
                    // enum order.
                    var scale = (MuGame.Random.Next(70) + 22) * 0.01f;
                    var kind = MuGame.Random.Next(3);
                    if (FPSCounter.Instance.RandFPSCheck() && TryAllocate(out var index))
                        _particles[index] = new Particle { Kind = (ParticleKind)(1 + kind), Position = position, Scale = scale, Life = 5f, Alpha = 1f, Rotation = MuGame.Random.Next(360), OriginalLight = new Vector3(1f, 0.8f, 0.4f) };
                }
            }
            if (FPSCounter.Instance.RandFPSCheck() && TryAllocate(out var smokeIndex))
            {
                var scale = (MuGame.Random.Next(32) + 80) * 0.01f;
                // X and Y fall in -32..31 and Z in 32..95.
                var position = _positionAtInsertion + new Vector3(MuGame.Random.Next(64) - 32, MuGame.Random.Next(64) - 32, MuGame.Random.Next(64) + 32);
                // Y takes the target's yaw converted to degrees, X tilts -45..44 and Z spins
                // 0..359.
                var angle = new Vector3(MuGame.Random.Next(90) - 45, MathHelper.ToDegrees(_angleAtInsertion.Y), MuGame.Random.Next(360));
                _particles[smokeIndex] = new Particle { Kind = ParticleKind.Smoke58, Position = position, Angle = angle, Velocity = new Vector3(0f, -(MuGame.Random.Next(8) + 40), 0f), Scale = scale, Life = 50f, Light = Vector3.UnitX };
            }
            // Beams start at the hit point. Only the random part of their scale is multiplied by
            // factor, giving 2.8 plus up to 0.49·factor, and Gravity starts at 2.5..3.95.
            if (FPSCounter.Instance.RandFPSCheck(4) && FPSCounter.Instance.RandFPSCheck() && TryAllocate(out var beamIndex))
                _particles[beamIndex] = new Particle { Kind = ParticleKind.Smoke54, Position = _positionAtInsertion, Scale = 2.8f + MuGame.Random.Next(50) * 0.01f * factor, Life = 22f, Rotation = MuGame.Random.Next(360), Gravity = (MuGame.Random.Next(30) + 50) * 0.05f, Light = Vector3.UnitX };
        }

        private bool TryAllocate(out int index)
        {
            // When all 3000 slots are busy, the particle is silently dropped.
            if (_freeCount == 0) { index = -1; return false; }
            index = _freeParticles[--_freeCount];
            _activeParticles[_activeCount++] = index;
            return true;
        }

        private void MoveParticles(float factor)
        {
            // i is not advanced on removal because the last active slot is swapped into position i
            // and must still be processed this tick, so active order is not preserved.
            for (var i = 0; i < _activeCount;)
            {
                var index = _activeParticles[i];
                ref var p = ref _particles[index];
                p.Life -= factor;
                if (p.Life <= 0) { _activeParticles[i] = _activeParticles[--_activeCount]; _freeParticles[_freeCount++] = index; continue; }
                switch (p.Kind)
                {
                    // Light dims by 0.9 per tick regardless of factor, while scale shrinks in step
                    // with elapsed time.
                    case ParticleKind.Light: p.Light *= 0.9f; p.Scale *= MathF.Pow(0.95f, factor); break;
                    case ParticleKind.Mega1:
                    case ParticleKind.Mega2:
                    case ParticleKind.Mega3:
                        // Alpha falls 0.15 per unit, the same units Life loses, and Light follows
                        // it down from the stored colour.
                        p.Alpha -= 0.15f * factor; p.Light = p.OriginalLight * p.Alpha; if (p.Alpha < 0.1f) p.Life = 0; break;
                    case ParticleKind.Smoke58:
                        // Velocity drops to 40% each tick (40, 16, 6.4...), so smoke drifts mainly
                        // in its first few ticks, while red brightness falls linearly with the
                        // life left out of 50.
                        p.Position += SourceJointMath.Rotate(p.Velocity, p.Angle) * factor;
                        p.Light = Vector3.UnitX * (p.Life / 50f);
                        p.Velocity *= 0.4f;
                        p.Scale += 0.05f * factor;
                        break;
                    case ParticleKind.Smoke54:
                        // Only red is set, so X serves as the brightness check. Starting at 1, it
                        // is about 0.65 when the 22-unit life runs out.
                        p.Light *= MathF.Pow(50f / 51f, factor);
                        if (p.Light.X <= 0.05f) p.Life = 0;
                        p.Gravity -= 0.05f * factor;
                        // Gravity drops 0.05 per unit, so the beam rises while scale plus gravity
                        // stays positive. Scale also grows 1% per unit.
                        p.Position.Z += (p.Scale + p.Gravity) * 1.5f * factor;
                        p.Scale += p.Scale * factor / 100f;
                        break;
                }
                i++;
            }
        }

        protected override bool HasActiveContent() => _life > 0f || _emitterLife > 0f || _activeCount > 0;
        protected override void OnDraw()
        {
            if (_renderer is not null && _life > 0f)
            {
                // WorldTime modulo 2000, scaled down, gives a V offset cycling from 0 to about
                // -0.2 on mesh 1, which scrolls the crack texture.
                var scroll = -((int)FPSCounter.Instance.WorldTime % 2000) * 0.0001f;
                _renderer.SetMeshScrollV(1, scroll);
                var tint = new Vector3(1f, 0.4f, 0.2f) * _alpha;
                _renderer.Light = tint;
                _renderer.Update(LastGameTime);
                for (var i = 0; i < _cracks.Length; i++)
                {
                    // Each crack keeps the target's captured X and Y rotation and uses its own
                    // random yaw, converted to radians.
                    var angle = new Vector3(_angleAtInsertion.X, _angleAtInsertion.Y, MathHelper.ToRadians(_cracks[i].Angle));
                    _renderer.DrawInstance(_position, angle, _cracks[i].Scale, tint, 1f, 1f);
                }
            }
            DrawParticles(_lightTexture, ParticleKind.Light, Blendings.OneOneAdditive, SamplerState.LinearClamp);
            // Smoke54 beams are drawn in the smoke texture pass.
            DrawParticles(_smokeTexture, ParticleKind.Smoke58, Blendings.OneOneAdditive, SamplerState.LinearClamp, includeSmoke54: true);
            for (var i = 0; i < _megaTextures.Length; i++) DrawParticles(_megaTextures[i], (ParticleKind)(1 + i), Blendings.OneOneAdditive, SamplerState.LinearWrap);
        }

        private void DrawParticles(Texture2D texture, ParticleKind kind, BlendState blend, SamplerState sampler, bool includeSmoke54 = false)
        {
            // Nothing is drawn for this kind when Begin returns false.
            if (!Batch.Begin(texture, blend, DepthStencilState.DepthRead, sampler)) return;
            for (var i = 0; i < _activeCount; i++)
            {
                ref readonly var p = ref _particles[_activeParticles[i]];
                // Mega particles whose Life was zeroed this tick are skipped here, but Smoke54
                // sprites zeroed by the brightness cutoff still draw until the next MoveParticles
                // removes them.
                if ((p.Life > 0f || p.Kind == ParticleKind.Smoke54) && (p.Kind == kind || includeSmoke54 && p.Kind == ParticleKind.Smoke54))
                    Batch.AddSprite(p.Position, p.Scale, p.Light, p.Rotation);
            }
            Batch.End();
        }

        protected override void DisposeEffect() => _renderer?.Dispose();
        private struct Crack { public float Angle, Scale; }
        private enum ParticleKind : byte { Light, Mega1, Mega2, Mega3, Smoke58, Smoke54 }
        /// <summary>
        /// This is a mutable struct updated in place through ref in MoveParticles. Fields a kind
        /// does not use stay at their defaults.
        /// </summary>
        private struct Particle
        {
            public ParticleKind Kind;
            public Vector3 Position, Angle, Velocity, Light, OriginalLight;
            public float Life, Scale, Rotation, Alpha, Gravity;
        }
    }
}
