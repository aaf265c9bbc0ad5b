/*
 * A healing skill effect spawns homing particles around a fixed center during a 20-unit spawn
 * window, steers them to a point 120 units above the owner, and draws a fading ground decal,
 * particle trails and short flashes. OnStart fixes the center and decal rotation. OnTick spawns
 * new particles and advances every live slot of a shared 96-slot pool, and OnDraw reads that same
 * pool in three additive batches. HasActiveContent keeps the effect running until the spawn window
 * has closed and every slot is dead. The constructor picks the tint from the subtype and plays the
 * sound straight away.
 */
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// The healing circle effect: a tinted ground halo around the target plus homing
/// healing elements with trails, flashes and an optional sound.
/// </summary>
internal sealed class HealingCircleEffect : SourceSkillEffectBase
{
    private const string MagicTexturePath = "Effect/Magic_Ground2.jpg";
    private const string HealingTexturePath = "Effect/JointEnergy01.jpg";
    private const string ShinyTexturePath = "Effect/Shiny02.jpg";
    private const float ReleaseDelaySeconds = 0.56f;

    private readonly WalkerObject _owner;
    private readonly Vector3 _tint;
    private readonly string _sound;
    /// <summary>
    /// Fixed pool whose dead slots are reused, so no particles are allocated per tick; when all 96
    /// slots are live, CreateHealing skips that burst.
    /// </summary>
    private readonly Healing[] _healings = new Healing[96];
    private Texture2D _magicTexture;
    private Texture2D _healingTexture;
    private Texture2D _shinyTexture;
    private Vector3 _center;
    private float _angleZ;
    private float _lifeTime;

    public HealingCircleEffect(WalkerObject caster, WalkerObject owner, int subType, string sound)
        : base(caster, 5f, ReleaseDelaySeconds, 256)
    {
        _owner = owner;
        _sound = sound;
        // Subtypes 2 and 3 get their own tints, and any other value falls through to the default.
        _tint = subType switch
        {
            2 => new Vector3(0.4f, 1f, 0.6f),
            3 => new Vector3(1f, 0.6f, 0.4f),
            _ => new Vector3(0.4f, 0.6f, 1f),
        };
        if (!string.IsNullOrEmpty(_sound))
        {
            SoundController.Instance.PlayBuffer(_sound);
        }
    }

    protected override async Task LoadEffectContent()
    {
        _magicTexture = await LoadTexture(MagicTexturePath);
        _healingTexture = await LoadTexture(HealingTexturePath);
        _shinyTexture = await LoadTexture(ShinyTexturePath);
    }

    protected override void OnStart()
    {
        // If the owner is disposed or out of the world, the caster's position is used instead;
        // spawning and the decal keep this center for the rest of the effect.
        _center = OwnerAlive ? _owner.WorldPosition.Translation : CasterPosition;
        // Kept in degrees and negated when passed as the decal rotation.
        _angleZ = MathHelper.ToDegrees(_owner.Angle.Z);
        // The spawn window is counted in tick factor units, and OnTick subtracts each tick's
        // factor from it.
        _lifeTime = 20f;
    }

    private bool OwnerAlive => _owner.Status != GameControlStatus.Disposed && _owner.World != null;

    protected override void OnTick(float factor)
    {
        if (_lifeTime > 0f)
        {
            CreateHealing();
            _lifeTime -= factor;
        }

        // While the owner is alive, the target follows it; otherwise the target stays at the
        // frozen center.
        var target = (OwnerAlive ? _owner.WorldPosition.Translation : _center) + new Vector3(0f, 0f, 120f);
        for (var i = 0; i < _healings.Length; i++)
        {
            ref var healing = ref _healings[i];
            if (!healing.Live)
            {
                continue;
            }

            SourceJointMath.AngleBasis(healing.Angle, out var right, out var forward, out var up);
            // Each particle moves against its forward axis and speeds up by 4 per factor unit, so
            // after 3 units its velocity is 12.
            healing.Position += -forward * (healing.Velocity * factor);
            healing.Velocity += factor * 4f;
            SourceJointMath.MoveHoming(ref healing.Position, ref healing.Angle, target, 10f, factor);

            // Brightness grows with age: zero at spawn (LifeTime 12), the full tint at LifeTime 2,
            // and 1.2 times the tint at 0.
            healing.Light = _tint * ((12f - healing.LifeTime) * 0.1f);
            // The cast truncates toward zero, so the flash is on only while LifeTime is in [1, 2).
            healing.Flash = (int)healing.LifeTime == 1;
            healing.FlashPosition = target;
            healing.Trail.Push(healing.Position, right, up, 5f);
            healing.LifeTime -= factor;
            if (healing.LifeTime < 0f)
            {
                healing.Live = false;
            }
        }
    }

    private void CreateHealing()
    {
        var maxTails = SourceJointMath.ScaledMaxTails(2);
        for (var bursts = 0; bursts < 3; bursts++)
        {
            // Random pitch of 0 to 89 and yaw of 0 to 359; a 200-unit offset rotated by these
            // angles is subtracted from the center.
            var angle = new Vector3(MuGame.Random.Next(90), 0f, MuGame.Random.Next(360));
            var position = _center - SourceJointMath.Rotate(new Vector3(0f, -200f, 0f), angle);
            position.Z += 120f;
            // Each burst claims the first free slot and stops there (see the break), so one tick
            // adds at most three particles.
            for (var i = 0; i < _healings.Length; i++)
            {
                ref var healing = ref _healings[i];
                if (healing.Live)
                {
                    continue;
                }

                healing.Live = true;
                healing.Position = position;
                healing.Angle = angle;
                healing.Velocity = 0f;
                healing.LifeTime = 12f;
                healing.Flash = false;
                healing.Light = Vector3.Zero;
                // A trail is reused when its capacity matches the current scaled tail count and
                // rebuilt otherwise.
                if (healing.Trail == null || healing.Trail.MaxTails != maxTails)
                {
                    healing.Trail = new SourceTrail(maxTails);
                }
                else
                {
                    healing.Trail.Clear();
                }

                healing.Trail.Push(position, angle, 5f);
                break;
            }
        }
    }

    protected override bool HasActiveContent()
    {
        // The effect stays active during the spawn window even when no particle is live.
        if (_lifeTime > 0f)
        {
            return true;
        }

        for (var i = 0; i < _healings.Length; i++)
        {
            if (_healings[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        if (_lifeTime > 0f && Batch.Begin(_magicTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // The decal fades out over the last 5 units; for example, a _lifeTime of 2.5 gives 1 -
            // 2.5 * 0.2 = 0.5.
            var alpha = _lifeTime < 5f ? 1f - ((5f - _lifeTime) * 0.2f) : 1f;
            // The decal grows from 0 at the start of the window toward 3 as _lifeTime nears 0.
            var scale = (20f - _lifeTime) * 0.15f;
            Batch.AddTerrainDecal(World?.Terrain, _center.X, _center.Y, scale, scale, _tint * alpha, -_angleZ, 1f, 5f);
            Batch.End();
        }

        if (Batch.Begin(_healingTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _healings.Length; i++)
            {
                ref var healing = ref _healings[i];
                if (healing.Live)
                {
                    Batch.AddTrail(healing.Trail, SourceQuadBatch.TrailFaces.Both, healing.Light, SourceQuadBatch.TrailShade.Flat, healing.Trail.MaxTails - 1);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(_shinyTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _healings.Length; i++)
            {
                ref var healing = ref _healings[i];
                if (healing.Live && healing.Flash)
                {
                    // The flash is drawn at the target rather than the particle, with a random
                    // size from 1.6 to 3.0 and a random rotation every frame.
                    Batch.AddSprite(healing.FlashPosition, (MuGame.Random.Next(8) + 8) * 0.2f, healing.Light, MuGame.Random.Next(360));
                }
            }

            Batch.End();
        }
    }

    /// <summary>
    /// Each particle's state lives in the array and is always accessed by ref, so changes are
    /// written back to the slot.
    /// </summary>
    private struct Healing
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Light;
        public float Velocity;
        public float LifeTime;
        public bool Flash;
        public Vector3 FlashPosition;
        public SourceTrail Trail;
    }
}
