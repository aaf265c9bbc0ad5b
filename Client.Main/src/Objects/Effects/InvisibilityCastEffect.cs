/*
 * Plays a fading-out cast on a walker: for 60 ticks it lowers the owner's alpha, sprays glowing
 * particles from random bones and spins ground rings, then walks alpha back to its starting value.
 * OnStart stops the owner's elf support orbits and records the start position and original alpha.
 * OnTick runs the life timer, the alpha ramp and the ageing of particles and rings, while OnDraw
 * spawns rings and draws them and the particles. Particles live in a fixed array managed by two
 * index stacks, _active and _free, whose counts always sum to MaxParticles. DisposeEffect restores
 * the original alpha only if nothing has written alpha since this effect did.
 */
namespace Client.Main.Objects.Effects;

using System;
using System.Threading.Tasks;
using Client.Data.BMD;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Helpers;
using Client.Main.Models;
using Client.Main.Objects;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class InvisibilityCastEffect : SourceSkillEffectBase
{
    private const int MaxParticles = 3000;
    private const int MaxRings = 200;
    private const string LightTexturePath = "Effect/flare01.jpg";
    private const string GroundTexturePath = "Effect/Magic_Ground2.jpg";
    private const string SoundPath = "Sound/BattleCastle/sDTrans.wav";

    private readonly WalkerObject _owner;
    private readonly Particle[] _particles = new Particle[MaxParticles];
    /// <summary>
    /// Indices of live particles, packed in [0, _activeCount); their order is not kept because
    /// removal swaps the last entry in.
    /// </summary>
    private readonly int[] _active = new int[MaxParticles];
    /// <summary>
    /// Stack of unused particle indices in [0, _freeCount); spawning pops from the top.
    /// </summary>
    private readonly int[] _free = new int[MaxParticles];
    private readonly Ring[] _rings = new Ring[MaxRings];
    private int _activeCount;
    private int _freeCount = MaxParticles;
    /// <summary>
    /// Remaining cast ticks; it also sets the owner's alpha and the number of spawn attempts per
    /// tick.
    /// </summary>
    private float _life = 60f;
    private Texture2D? _lightTexture;
    private Texture2D? _groundTexture;
    private Vector3 _startPosition;
    private float _originalAlpha;
    /// <summary>
    /// Last alpha this effect wrote, compared at disposal to detect a later writer.
    /// </summary>
    private float _lastOwnedAlpha;
    private bool _changedAlpha;
    private bool _alphaRecovered;

    public InvisibilityCastEffect(WalkerObject owner)
        : base(owner, 0f, 0f, 1024)
    {
        _owner = owner;
        for (int i = 0; i < _free.Length; i++)
        {
            // Filled in reverse so the first pop takes index 0: with _freeCount 3000, _free[2999]
            // is 0, then 1 comes out next.
            _free[i] = MaxParticles - 1 - i;
        }
    }

    protected override async Task LoadEffectContent()
    {
        _lightTexture = await LoadTexture(LightTexturePath);
        _groundTexture = await LoadTexture(GroundTexturePath);
    }

    protected override void OnStart()
    {
        var objects = World?.Objects;
        if (objects != null)
        {
            // Walks backward so the walk stays valid if Stop removes the entry from the list.
            for (int i = objects.Count - 1; i >= 0; i--)
            {
                if (objects[i] is SpearSkillOrbitEffect orbit &&
                    orbit.IsElfSupportOrbit &&
                    orbit.IsOwnedBy(_owner))
                {
                    orbit.Stop();
                }
            }
        }

        var ownerChildren = _owner.Children;
        for (int i = ownerChildren.Count - 1; i >= 0; i--)
        {
            if (ownerChildren[i] is SpearSkillOrbitEffect orbit && orbit.IsElfSupportOrbit)
            {
                orbit.Stop();
            }
        }

        // Spawn offsets are measured from this point, not from where the owner later stands.
        _startPosition = _owner.WorldPosition.Translation;
        _originalAlpha = _owner.Alpha;

        // This random draw is taken and discarded before both paths.
        MuGame.Random.Next(50);
        // The sound plays only when the world index is 31.
        if (World?.WorldIndex == 31)
        {
            SoundController.Instance.PlayBuffer(SoundPath);
        }
    }

    protected override void OnTick(float factor)
    {
        if (_life > 0f)
        {
            _ = MuGame.Random.Next(10);
            SpawnParticles();
            // Alpha is remaining life over 80, so it starts at 0.75 and reaches 0 as life runs
            // out; with 40 ticks left the owner is drawn at 0.5.
            _lastOwnedAlpha = _life / 80f;
            _owner.Alpha = _lastOwnedAlpha;
            _changedAlpha = true;
            _life -= factor;
        }
        else if (!_alphaRecovered)
        {
            float alpha = _owner.Alpha;
            // Steps 0.05 per tick, not scaled by factor, and clamps on arrival so equality is
            // reached exactly; from 0 back to 1 takes 20 ticks.
            _lastOwnedAlpha = alpha < _originalAlpha
                ? Math.Min(alpha + 0.05f, _originalAlpha)
                : Math.Max(alpha - 0.05f, _originalAlpha);
            _owner.Alpha = _lastOwnedAlpha;
            _alphaRecovered = _lastOwnedAlpha == _originalAlpha;
        }

        MoveParticles(factor);
        for (int i = 0; i < _rings.Length; i++)
        {
            if (!_rings[i].Active)
            {
                continue;
            }

            // Rings age here but rotate in OnDraw.
            _rings[i].Life -= factor;
            if (_rings[i].Life <= 0f)
            {
                _rings[i].Active = false;
            }
        }
    }

    private void SpawnParticles()
    {
        var bones = _owner.Model?.Bones;
        var transforms = _owner.GetBoneTransforms();
        if (bones == null || bones.Length == 0 || transforms == null)
        {
            return;
        }

        var world = _owner.WorldPosition;
        // Offset from the current position back to the cast start; adding it to each world-space
        // point keeps particles spawning where the cast began even if the owner has moved.
        var start = _startPosition - world.Translation;
        // Attempts per tick equal the remaining life rounded up: 60 at first and 11 when 10.5 is
        // left, so the spray thins as it ends.
        for (int count = 0; count < _life; count++)
        {
            int bone = MuGame.Random.Next(bones.Length);
            // Skips a bone that has no transform or is the dummy bone.
            if (bone >= transforms.Length || ReferenceEquals(bones[bone], BMDTextureBone.Dummy))
            {
                continue;
            }

            // Local offset ranges from -50 to 49 along X and -10 to 9 along Y and Z.
            var local = new Vector3(
                MuGame.Random.Next(100) - 50f,
                MuGame.Random.Next(20) - 10f,
                MuGame.Random.Next(20) - 10f);
            var position = Vector3.Transform(local, transforms[bone] * world) + start;
            // The point is computed before the RandFPSCheck gate and the full-pool check, so a
            // rejected attempt still uses up its random draws.
            if (!FPSCounter.Instance.RandFPSCheck(1) || _freeCount == 0)
            {
                continue;
            }

            int index = _free[--_freeCount];
            // Life runs from 10 to 19 ticks and scale from 0.5 to 0.99.
            float life = MuGame.Random.Next(10) + 10f;
            _ = MuGame.Random.Next(10); // A second life draw is discarded.
            _particles[index] = new Particle
            {
                Position = position,
                Life = life,
                Scale = (MuGame.Random.Next(50) + 50f) / 100f,
            };
            _active[_activeCount++] = index;
        }
    }

    private void MoveParticles(float factor)
    {
        var wind = SourceParticleWind.Current;
        int i = 0;
        while (i < _activeCount)
        {
            int index = _active[i];
            ref var particle = ref _particles[index];
            particle.Life -= factor;
            // Random jitter of up to ±0.4 per tick plus wind, halved.
            particle.Position.X += (((MuGame.Random.Next(2001) - 1000) * 0.0004f * factor) + wind.X) * 0.5f;
            particle.Position.Y += (((MuGame.Random.Next(2001) - 1000) * 0.0004f * factor) + wind.Y) * 0.5f;
            particle.Position.Z += 2.5f * factor;
            particle.Scale -= 0.05f * factor;
            // Shrinking 0.05 per tick, a particle of scale 0.5 reaches 0.1 after 8 ticks, before
            // even the shortest life of 10 runs out.
            if (particle.Life <= 0f || particle.Scale <= 0.1f)
            {
                // Swap-remove: the last active index fills slot i, and i stays put so the moved
                // entry is processed in this pass.
                _active[i] = _active[--_activeCount];
                _free[_freeCount++] = index;
            }
            else
            {
                i++;
            }
        }
    }

    private void SpawnRing()
    {
        // Takes the first inactive slot; when all 200 are active no ring is added.
        for (int i = 0; i < _rings.Length; i++)
        {
            if (!_rings[i].Active)
            {
                _rings[i] = new Ring { Active = true, Life = 40f, Angle = MuGame.Random.Next(360) };
                return;
            }
        }
    }

    protected override bool HasActiveContent()
    {
        // Stays active after the cast until alpha has fully recovered.
        if (_life > 0f || _activeCount > 0 || !_alphaRecovered)
        {
            return true;
        }

        for (int i = 0; i < _rings.Length; i++)
        {
            if (_rings[i].Active)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        // Runs per draw whenever the truncated life is a multiple of 25, that is 50, 25, or 0
        // while life is below 1; every draw in such a window adds another ring.
        if (_life > 0f && (int)_life % 25 == 0)
        {
            SpawnRing();
        }

        if (Batch.Begin(_groundTexture!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            var center = _owner.WorldPosition.Translation;
            float fps = FPSCounter.Instance.FPS_ANIMATION_FACTOR;
            for (int i = 0; i < _rings.Length; i++)
            {
                ref var ring = ref _rings[i];
                if (!ring.Active)
                {
                    continue;
                }

                // Rotation advances per draw by the animation factor.
                ring.Angle += 10f * fps;
                // Fade rises over the first 10 ticks (life 40 to 30 gives 0 to 1), holds at 1,
                // then falls over the last 5 (life 5 to 0 gives 1 to 0).
                float fade = ring.Life < 5f ? 1f - ((5f - ring.Life) * 0.2f) :
                    ring.Life > 30f ? (40f - ring.Life) * 0.1f : 1f;
                // The decal shrinks with life: 2.8 at 40, 0.35 at 5.
                float scale = ring.Life * 0.07f;
                Batch.AddTerrainDecal(World?.Terrain, center.X, center.Y, scale, scale,
                    new Vector3(0.9f, 0.4f, 0.2f) * fade, -ring.Angle, 1f, 5f);
            }
            Batch.End();
        }

        if (Batch.Begin(_lightTexture!, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < _activeCount; i++)
            {
                ref readonly var particle = ref _particles[_active[i]];
                // Color is weighted by scale, so a shrinking particle dims while keeping the
                // 1:0.5:0.3 ratio.
                Batch.AddSprite(particle.Position, particle.Scale, new Vector3(particle.Scale, particle.Scale * 0.5f, particle.Scale * 0.3f), 0f);
            }
            Batch.End();
        }
    }

    protected override void DisposeEffect()
    {
        // Restores alpha only when this effect wrote it, the owner is not disposed, and alpha
        // still holds the last value written here.
        if (!_changedAlpha || _owner.Status == GameControlStatus.Disposed || _owner.Alpha != _lastOwnedAlpha)
        {
            // A later alpha writer keeps its value rather than being overwritten by disposal.
            return;
        }

        _owner.Alpha = _originalAlpha;
    }

    private struct Particle
    {
        public Vector3 Position;
        public float Scale;
        public float Life;
    }
    private struct Ring
    {
        public bool Active;
        public float Life;
        public float Angle;
    }
}
