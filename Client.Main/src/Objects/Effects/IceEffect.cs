/*
 * Plays an ice skill effect on a target: an ice model appears at the target's position, five
 * shards burst outward and bounce on the terrain, and smoke puffs rise from the ice and the
 * shards. OnStart places everything only when the target exists, is not disposed and is in a
 * world; otherwise nothing goes live. OnTick advances the ice animation, the shard physics and a
 * 48-slot smoke pool whose spawns take the first free slot. OnDraw renders that same state, with
 * smoke drawn last in an additive sprite batch.
 */
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

internal sealed class IceEffect : SourceSkillEffectBase
{
    private const string IceModelPath = "Skill/Ice01.bmd";
    private const string SmallModelPath = "Skill/Ice02.bmd";
    private const string SmokeTexturePath = "Effect/smoke01.jpg";
    private const string SoundPath = "Sound/sIce.wav";
    private const int SkillId = 7;
    private const float ReleaseDelaySeconds = 0.56f;
    private const float ModelVelocity = 0.3f;

    /// <summary>
    /// Read only in OnStart, so later target movement does not move the ice.
    /// </summary>
    private readonly WalkerObject _target;
    private SourceModelRenderer _iceModel;
    private SourceModelRenderer _smallModel;
    private Texture2D _smokeTexture;

    /// <summary>
    /// The ice ends when its alpha drops below zero or its 50-unit life runs out, whichever comes
    /// first.
    /// </summary>
    private bool _iceLive;
    private Vector3 _icePosition;
    private Vector3 _iceAngle;
    private float _iceLifeTime;
    private float _iceAlpha;
    private float _iceFrame;
    private float _iceVelocity;
    private float _smallFrame;

    /// <summary>
    /// All five shards start together in OnStart and are never respawned; smoke slots are reused
    /// once they die.
    /// </summary>
    private readonly Shard[] _shards = new Shard[5];
    private readonly Smoke[] _smokes = new Smoke[48];

    public IceEffect(WalkerObject caster, WalkerObject target)
        : base(caster, 5f, ReleaseDelaySeconds, 128)
    {
        _target = target;
    }

    protected override async Task LoadEffectContent()
    {
        _smokeTexture = await LoadTexture(SmokeTexturePath);
        _iceModel = await LoadModel(IceModelPath, 0, -1);
        _smallModel = await LoadModel(SmallModelPath, -1, -1);

        if (_iceModel != null)
        {
            _iceModel.AnimationSpeed = 0f;
            _iceModel.UseNormalBlend();
        }

        if (_smallModel != null)
        {
            _smallModel.AnimationSpeed = 0f;
            _smallModel.UseNormalBlend();
        }
    }

    protected override void OnStart()
    {
        // Returning here leaves every slot dead, so no sound plays and HasActiveContent reports
        // false.
        if (_target == null || _target.Status == Models.GameControlStatus.Disposed || _target.World == null)
        {
            return;
        }

        var targetPosition = _target.WorldPosition.Translation;
        var iceAngle = new Vector3(0f, 0f, CasterYawDegrees);

        _iceLive = true;
        _icePosition = targetPosition;
        _iceAngle = iceAngle;
        _iceLifeTime = 50f;
        _iceAlpha = 1f;
        _iceVelocity = 1f;

        for (var i = 0; i < _shards.Length; i++)
        {
            ref var shard = ref _shards[i];
            shard.Live = true;
            shard.Position = targetPosition;
            shard.Angle = iceAngle;
            // Life is 32 to 47 units, scale 0.8 to 1.1, and rising speed 8 to 23.
            shard.LifeTime = MuGame.Random.Next(16) + 32;
            shard.Scale = (MuGame.Random.Next(4) + 8) * 0.1f;
            shard.Angle.Z = MuGame.Random.Next(360);
            // The push is 6.4 to 31.9 units along Y ((Next(256) + 64) × 0.1), rotated by the
            // shard's angle with its random Z.
            shard.Direction = SourceJointMath.Rotate(
                new Vector3(0f, (MuGame.Random.Next(256) + 64) * 0.1f, 0f),
                shard.Angle);
            shard.Gravity = MuGame.Random.Next(16) + 8;
        }

        PlayUnmappedSound(SkillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        if (_iceLive)
        {
            // The animation runs at speed 1 until the frame reaches 5, then freezes; only after
            // that does the ice shed smoke and fade.
            if (_iceFrame >= 5f)
            {
                _iceVelocity = 0f;
                if (FpsCheck(2, factor) && FpsCheck(1, factor))
                {
                    // Smoke appears within ±32 units of the ice in X and Y, and 32 to 159 units
                    // above it.
                    SpawnSmoke(new Vector3(
                        _icePosition.X + MuGame.Random.Next(64) - 32f,
                        _icePosition.Y + MuGame.Random.Next(64) - 32f,
                        _icePosition.Z + MuGame.Random.Next(128) + 32f));
                }

                // Alpha falls 0.05 per unit, so fading from 1 takes about 20 units. The frame
                // reaches 5 after about 5 units, so the fade normally ends the ice before its
                // 50-unit life.
                _iceAlpha -= 0.05f * factor;
                if (_iceAlpha < 0f)
                {
                    _iceLive = false;
                }
            }

            _iceFrame += _iceVelocity * factor;
            _iceLifeTime -= factor;
            if (_iceLifeTime <= 0f)
            {
                _iceLive = false;
            }
        }

        var hasLiveShard = false;
        for (var i = 0; i < _shards.Length; i++)
        {
            ref var shard = ref _shards[i];
            if (!shard.Live)
            {
                continue;
            }

            hasLiveShard = true;
            shard.Position += shard.Direction * factor;
            // The push loses a tenth of its size every tick.
            shard.Direction *= 0.9f;
            shard.Position.Z += shard.Gravity * factor;
            // Rising speed drops 3 per unit, so a shard that starts at 8 to 23 rises and then
            // falls.
            shard.Gravity -= 3f * factor;

            var terrainHeight = TerrainHeight(shard.Position);
            // On hitting the terrain, the shard is clamped to it and bounces with half its speed
            // reversed, so -12 becomes 6; ground contact also costs 4 extra life per unit.
            if (shard.Position.Z < terrainHeight)
            {
                shard.Position.Z = terrainHeight;
                shard.Gravity = -shard.Gravity * 0.5f;
                shard.LifeTime -= 4f * factor;
                // Spin about X is four times faster on the ground: scale 1 gives 128 degrees per
                // unit instead of 32.
                shard.Angle.X -= shard.Scale * 128f * factor;
            }
            else
            {
                shard.Angle.X -= shard.Scale * 32f * factor;
            }

            if (FpsCheck(10, factor) && FpsCheck(1, factor))
            {
                // Each live shard leaves a smoke trail; spawns are dropped when all 48 smoke slots
                // are live.
                SpawnSmoke(shard.Position);
            }

            shard.LifeTime -= factor;
            if (shard.LifeTime <= 0f)
            {
                shard.Live = false;
            }
        }

        if (hasLiveShard)
        {
            // _smallFrame is shared by all shards and advances only while one is live.
            _smallFrame += ModelVelocity * factor;
        }

        for (var i = 0; i < _smokes.Length; i++)
        {
            ref var smoke = ref _smokes[i];
            if (!smoke.Live)
            {
                continue;
            }

            smoke.LifeTime -= factor;
            if (smoke.LifeTime <= 0f)
            {
                smoke.Live = false;
                continue;
            }

            // Light follows remaining life, so life 16 gives 2 and life 4 gives 0.5, dimming the
            // smoke over its last 8 units.
            smoke.Light = smoke.LifeTime / 8f;
            // Rising speed starts at 6.0 to 9.1 and grows by 0.2 per unit, while the puff swells
            // by 0.05 per unit.
            smoke.Gravity += 0.2f * factor;
            smoke.Position.Z += smoke.Gravity * factor;
            smoke.Scale += factor * 0.05f;
        }
    }

    private void SpawnSmoke(Vector3 position)
    {
        for (var i = 0; i < _smokes.Length; i++)
        {
            ref var smoke = ref _smokes[i];
            if (smoke.Live)
            {
                continue;
            }

            smoke.Live = true;
            smoke.Position = position;
            // Light starts at 1 but becomes LifeTime / 8 on the next tick, about 2.4 at factor 1
            // (19 / 8).
            smoke.Light = 1f;
            smoke.LifeTime = 20f;
            // Scale is 0.64 to 1.27 and rotation is 0 to 359.
            smoke.Scale = (MuGame.Random.Next(64) + 64) * 0.01f;
            smoke.Rotation = MuGame.Random.Next(360);
            smoke.Gravity = (MuGame.Random.Next(32) + 60) * 0.1f;
            return;
        }
    }

    protected override bool HasActiveContent()
    {
        if (_iceLive)
        {
            return true;
        }

        for (var i = 0; i < _shards.Length; i++)
        {
            if (_shards[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _smokes.Length; i++)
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
        var terrain = World?.Terrain;

        if (_iceLive && _iceModel != null)
        {
            _iceModel.SetAnimationTime(_iceFrame);
            _iceModel.Update(LastGameTime);
            var light = terrain?.EvaluateTerrainLight(_icePosition.X, _icePosition.Y) ?? Vector3.One;
            // Only yaw is applied to the ice, and the 0.003 floor keeps the fading alpha positive.
            _iceModel.DrawInstance(
                _icePosition,
                new Vector3(0f, 0f, MathHelper.ToRadians(_iceAngle.Z)),
                0.8f,
                light,
                1f,
                MathF.Max(_iceAlpha, 0.003f));
        }

        if (_smallModel != null)
        {
            var hasLiveShard = false;
            for (var i = 0; i < _shards.Length; i++)
            {
                ref var shard = ref _shards[i];
                if (!shard.Live)
                {
                    continue;
                }

                if (!hasLiveShard)
                {
                    // Animation time and Update are applied once per draw, before the first live
                    // shard is drawn.
                    _smallModel.SetAnimationTime(_smallFrame);
                    _smallModel.Update(LastGameTime);
                    hasLiveShard = true;
                }

                var light = terrain?.EvaluateTerrainLight(shard.Position.X, shard.Position.Y) ?? Vector3.One;
                // Shards turn about all three axes, converted from degrees, so the X spin from
                // OnTick is visible.
                _smallModel.DrawInstance(
                    shard.Position,
                    new Vector3(
                        MathHelper.ToRadians(shard.Angle.X),
                        MathHelper.ToRadians(shard.Angle.Y),
                        MathHelper.ToRadians(shard.Angle.Z)),
                    shard.Scale,
                    light,
                    1f,
                    1f);
            }
        }

        // Smoke uses additive blending with depth read only; a failed Begin skips all smoke.
        if (!Batch.Begin(_smokeTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        for (var i = 0; i < _smokes.Length; i++)
        {
            ref var smoke = ref _smokes[i];
            if (!smoke.Live)
            {
                continue;
            }

            // Light is used as an equal RGB tint, so dimmer smoke adds less color.
            Batch.AddSprite(
                smoke.Position,
                smoke.Scale,
                new Vector3(smoke.Light),
                smoke.Rotation);
        }

        Batch.End();
    }

    protected override void DisposeEffect()
    {
        // Disposes both model renderers; null ones are skipped.
        _iceModel?.Dispose();
        _smallModel?.Dispose();
    }

    /// <summary>
    /// Direction is the decaying push, Gravity the upward speed, and Angle is in degrees.
    /// </summary>
    private struct Shard
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Direction;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }

    /// <summary>
    /// Light is the grey tint passed to AddSprite, and Gravity is the upward speed.
    /// </summary>
    private struct Smoke
    {
        public bool Live;
        public Vector3 Position;
        public float Light;
        public float Scale;
        public float Rotation;
        public float Gravity;
        public float LifeTime;
    }
}
