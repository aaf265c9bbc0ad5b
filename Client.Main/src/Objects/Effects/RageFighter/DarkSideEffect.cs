/*
 * Plays a skill effect in two phases, driven by the base class calling OnStart once, then OnTick
 * and OnDraw each frame. At the caster's start position it fades ground decals and a chain of wind
 * rings. After a delay scaled by the caster's play speed, one strike spawns a shock wave near the
 * caster and a sprite shard at the target, but only if the target is still live. Fixed-size struct
 * arrays hold the pooled particles, and HasActiveContent keeps the effect alive until every phase
 * has ended.
 */
using Client.Data.BMD;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.RageFighter;

/// <summary>
/// Rage Fighter Dark Side. Ground magic and cloud decals plus spinning wind waves play at the
/// caster; once the strike lands, a shock wave travels from in front of the caster and Damage2
/// sprite shards burst at the target.
/// </summary>
internal sealed class DarkSideEffect : SourceSkillEffectBase
{
    private const string WindPath = "Effect/wind_foce.bmd";
    private const string ShockWavePath = "Effect/shockwave01.bmd";
    private const string CloudTexturePath = "Effect/clouds2.jpg";
    private const string MagicTexturePath = "Effect/Magic_Ground1.jpg";
    private const string Damage2TexturePath = "Effect/Damage2.jpg";
    private const string AttackSoundPath = "Sound/Ragefighter/Rage_Darkside_Att.wav";
    /// <summary>
    /// Distance from the caster, toward the target, of the point that anchors the shock wave.
    /// </summary>
    private const float GhostDistance = 31.25f;
    private readonly ushort _targetId;
    private WalkerObject _target;
    private SourceModelRenderer _windRenderer;
    private SourceModelRenderer _shockRenderer;
    private Texture2D _cloudTexture;
    private Texture2D _magicTexture;
    private Texture2D _damageTexture;

    private Vector3 _origin;
    private Vector3 _ownerAngle;
    private float _cloudLife = 30f;
    private float _cloudScale = 1f;
    private Vector3 _cloudLight = new(1f, 0.6f, 0.6f);
    private float _magicLife = 30f;
    private float _magicScale = 1f;
    private Vector3 _magicLight = new(1f, 0.4f, 0f);
    /// <summary>
    /// Pool of three slots: the first wave from OnStart plus at most two spawned by SpawnWind.
    /// </summary>
    private readonly Wind[] _winds = new Wind[3];
    private float _playSpeed = 0.3f;
    /// <summary>
    /// Starts at 1 and grows by factor each tick until TickStrike's threshold is reached.
    /// </summary>
    private float _attackTime = 1f;
    private bool _struck;
    /// <summary>
    /// Set once, either at the strike or at start when there is no live target; while false,
    /// HasActiveContent keeps the effect alive.
    /// </summary>
    private bool _shockLive;
    private int _shockSubType;
    private Vector3 _shockPosition;
    private Vector3 _shockAngle;
    /// <summary>
    /// Per-tick displacement of the shock wave, subtracted from its position, so the wave moves
    /// back toward the caster.
    /// </summary>
    private Vector3 _shockStep;
    private Vector3 _shockLight;
    private float _shockScale;
    private float _shockLife;
    private readonly Damage[] _damages = new Damage[2];

    public DarkSideEffect(WalkerObject caster, ushort targetId)
        : base(caster, 0f, 0f, 256)
    {
        // Clears the high bit so the id compares with the caster's NetworkId, which OnStart masks
        // the same way.
        _targetId = (ushort)(targetId & 0x7FFF);
    }

    protected override async Task LoadEffectContent()
    {
        _windRenderer = await LoadModel(WindPath);
        _shockRenderer = await LoadModel(ShockWavePath);
        if (_windRenderer != null)
        {
            // Zero speed freezes the models; only the transforms set in OnDraw change what is
            // seen.
            _windRenderer.AnimationSpeed = 0f;
        }

        if (_shockRenderer != null)
        {
            _shockRenderer.AnimationSpeed = 0f;
        }

        _cloudTexture = await LoadTexture(CloudTexturePath);
        _magicTexture = await LoadTexture(MagicTexturePath);
        _damageTexture = await LoadTexture(Damage2TexturePath);
        // Must run after the Damage2 texture is loaded, since the shock model is drawn with that
        // texture.
        _shockRenderer?.OverrideAllTextures(_damageTexture);
        await SoundController.Instance.PreloadSoundAsync(AttackSoundPath);
    }

    protected override void OnStart()
    {
        // A target is kept only when the id is nonzero, is not the caster itself, and resolves in
        // a walkable world.
        if (_targetId != 0 && (Caster.NetworkId & 0x7FFF) != _targetId &&
            World is WalkableWorldControl walkableWorld &&
            walkableWorld.TryGetWalkerById(_targetId, out WalkerObject target))
        {
            _target = target;
        }

        _origin = CasterPosition;
        // Kept in degrees because the decals take degrees; OnDraw converts to radians for the
        // model draws.
        _ownerAngle = new Vector3(
            MathHelper.ToDegrees(Caster.Angle.X),
            MathHelper.ToDegrees(Caster.Angle.Y),
            MathHelper.ToDegrees(Caster.Angle.Z));
        // When the caster's model has an action at index 250 with a positive speed, that speed
        // replaces the 0.3 default used for strike and shock timing.
        if (Caster?.Model?.Actions is BMDTextureAction[] actions && 250 < actions.Length &&
            actions[250]?.PlaySpeed > 0)
        {
            _playSpeed = actions[250].PlaySpeed;
        }

        _winds[0] = new Wind
        {
            Live = true,
            SubType = 2,
            Light = new Vector3(1f, 0.5f, 0.2f),
            Scale = 1f,
            LifeTime = 70f,
            LastMark = -1,
        };
        if (TargetAlive)
        {
            SoundController.Instance.PlayBuffer(AttackSoundPath);
        }
        else
        {
            // Marking the strike as done at start skips TickStrike entirely, so only the ground
            // decals and winds play.
            _struck = true;
        }
    }

    private bool TargetAlive => _target != null && _target.Status != GameControlStatus.Disposed && _target.World != null;

    protected override void OnTick(float factor)
    {
        // Growth uses a power of factor, but the light fade is applied once per call, so the fade
        // depends on the tick count. At factor 1 the scale reaches its cap of 5 after about 21
        // ticks (1.08^21 ≈ 5.03).
        if (_cloudLife > 0f)
        {
            _cloudScale = MathF.Min(5f, _cloudScale * MathF.Pow(1.08f, factor));
            _cloudLight *= 0.9f;
            _cloudLife -= factor;
        }

        if (_magicLife > 0f)
        {
            // At factor 1 the scale passes 8 after about 22 ticks (1.1^22 ≈ 8.14), which ends the
            // decal before its 30-unit life runs out.
            _magicScale *= MathF.Pow(1.1f, factor);
            _magicLight *= 0.95f;
            if (_magicScale > 4f)
            {
                _magicLight *= 0.5f;
            }

            _magicLife -= factor;
            if (_magicScale > 8f)
            {
                _magicLife = 0f;
            }
        }

        TickWinds(factor);
        TickStrike(factor);
        TickShock(factor);
        for (var i = 0; i < _damages.Length; i++)
        {
            ref var shard = ref _damages[i];
            if (!shard.Live)
            {
                continue;
            }

            shard.LifeTime -= factor;
            if (shard.LifeTime <= 0f)
            {
                shard.Live = false;
                continue;
            }

            shard.Scale *= MathF.Pow(1.2f, factor);
            shard.Light *= 0.55f;
        }
    }

    private void TickWinds(float factor)
    {
        for (var i = 0; i < _winds.Length; i++)
        {
            ref var wave = ref _winds[i];
            if (!wave.Live)
            {
                continue;
            }

            wave.Scale = MathF.Min(3f, wave.Scale + (0.1f * factor));
            wave.Light *= 0.85f;
            // Only the first wave (subtype 2) spawns more waves. Each spawn happens when its
            // truncated life equals 60 or 50, and LastMark stops repeat spawns while several small
            // ticks share one integer. A factor large enough to step past a mark skips that spawn.
            if (wave.SubType == 2)
            {
                var mark = (int)wave.LifeTime;
                if (mark != wave.LastMark && (mark == 60 || mark == 50))
                {
                    SpawnWind();
                }

                wave.LastMark = mark;
            }

            wave.LifeTime -= factor;
            if (wave.LifeTime <= 0f)
            {
                wave.Live = false;
            }
        }
    }

    private void SpawnWind()
    {
        // Takes the first free slot; if all three are live, nothing is spawned.
        for (var i = 0; i < _winds.Length; i++)
        {
            if (_winds[i].Live)
            {
                continue;
            }

            _winds[i] = new Wind
            {
                Live = true,
                SubType = 3,
                Light = new Vector3(1f, 0.5f, 0f),
                Scale = 1f,
                LifeTime = 70f,
                LastMark = -1,
            };
            return;
        }
    }

    private void TickStrike(float factor)
    {
        if (_struck)
        {
            return;
        }

        _attackTime += factor;
        // With the default play speed of 0.3, the threshold is (int)8.33 = 8, so at factor 1 the
        // strike fires on the eighth tick, since the time starts at 1.
        if (_attackTime < (int)(2.5f / _playSpeed))
        {
            return;
        }

        // Set before the liveness check so a target that died during the wind-up still ends the
        // strike phase.
        _struck = true;
        if (!TargetAlive)
        {
            return;
        }

        var casterPos = CasterPosition;
        var targetPos = _target.WorldPosition.Translation;
        var direction = targetPos - casterPos;
        if (direction.LengthSquared() > 0f)
        {
            direction.Normalize();
        }

        // direction stays zero when caster and target share a position, which puts the ghost point
        // on the caster.
        var ghostPos = casterPos + (direction * GhostDistance);
        var targetYaw = SourceJointMath.CreateAngle2D(casterPos, targetPos);
        _shockLive = true;
        _shockSubType = 3;
        // The X of 90 degrees and the yaw turned 180 degrees from the caster-to-target angle
        // orient the wave model; it is stored in degrees like _ownerAngle.
        _shockAngle = new Vector3(90f, 0f, targetYaw - 180f);
        _shockLight = Vector3.One;
        _shockScale = 0.8f;
        // At the default speed this is 5 / 0.6 ≈ 8.33 units of factor.
        _shockLife = 5f / (_playSpeed * 2f);
        // The terrain height difference tilts the step along the ground slope between caster and
        // ghost point.
        var drawDirection = new Vector3(ghostPos.X - casterPos.X, ghostPos.Y - casterPos.Y, TerrainHeight(ghostPos) - TerrainHeight(casterPos));
        if (drawDirection.LengthSquared() > 0f)
        {
            drawDirection.Normalize();
        }

        _shockStep = drawDirection * 30f;
        // The wave starts five steps ahead of the ghost point. TickShock then moves it back by
        // _shockStep each tick.
        _shockPosition = ghostPos + (_shockStep * 5f);

        // The first free slot takes the shard, raised 80 to 99 units (scaled by factor) above the
        // target. Its scale is 0.9 + 0.2 or 0.3, giving 1.1 or 1.2.
        for (var i = 0; i < _damages.Length; i++)
        {
            ref var shard = ref _damages[i];
            if (shard.Live)
            {
                continue;
            }

            shard.Live = true;
            shard.Position = targetPos;
            shard.Position.Z += (80f + MuGame.Random.Next(20)) * factor;
            shard.Light = Vector3.One;
            shard.Scale = 0.9f + ((MuGame.Random.Next(2) + 2) * 0.1f);
            shard.LifeTime = 15f;
            break;
        }
    }

    private void TickShock(float factor)
    {
        if (!_shockLive)
        {
            return;
        }

        _shockScale *= MathF.Pow(1.15f, factor);
        // Subtype 3 lasts one tick. The light becomes 0.7, which is above 0.6, so the wave
        // switches to subtype 5. From then on the step grows by 4% per tick and the light halves.
        if (_shockSubType == 3)
        {
            _shockStep *= 0.99f;
            _shockPosition -= _shockStep;
            _shockLight *= 0.7f;
            if (_shockLight.X > 0.6f)
            {
                _shockSubType = 5;
            }

            // Z is set absolutely rather than relative to terrain, so the wave rises as it grows.
            _shockPosition.Z = 180f + (_shockScale * 80f);
        }
        else
        {
            _shockStep *= 1.04f;
            _shockPosition -= _shockStep;
            _shockLight *= 0.5f;
            _shockPosition.Z = 160f + (_shockScale * 10f);
        }

        _shockLife -= factor;
        if (_shockLife <= 0f)
        {
            _shockLive = false;
        }
    }

    protected override bool HasActiveContent()
    {
        // While the strike has not happened, the effect stays active even after the decals have
        // faded.
        if (_cloudLife > 0f || _magicLife > 0f || !_struck || _shockLive)
        {
            return true;
        }

        for (var i = 0; i < _winds.Length; i++)
        {
            if (_winds[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _damages.Length; i++)
        {
            if (_damages[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        var terrain = World?.Terrain;
        var worldTime = FPSCounter.Instance.WorldTime;
        if (_magicLife > 0f && Batch.Begin(_magicTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // Two identical decals are added under additive blending, so their light adds up at
            // the same spot.
            Batch.AddTerrainDecal(
                terrain,
                _origin.X,
                _origin.Y,
                _magicScale,
                _magicScale,
                _magicLight,
                -_ownerAngle.Z,
                1f,
                5f);
            Batch.AddTerrainDecal(
                terrain,
                _origin.X,
                _origin.Y,
                _magicScale,
                _magicScale,
                _magicLight,
                -_ownerAngle.Z,
                1f,
                5f);
            Batch.End();
        }

        if (_cloudLife > 0f && Batch.Begin(_cloudTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            // The cloud rotation comes from world time, not from the effect's own ticks, so it
            // spins continuously.
            var cloudAngle = (float)(-(long)worldTime * 0.5 % 360.0);
            Batch.AddTerrainDecal(
                terrain,
                _origin.X,
                _origin.Y,
                _cloudScale,
                _cloudScale,
                _cloudLight,
                cloudAngle,
                1f,
                5f);
            Batch.End();
        }

        if (_windRenderer != null)
        {
            var windAngle = new Vector3(
                MathHelper.ToRadians(_ownerAngle.X),
                MathHelper.ToRadians(_ownerAngle.Y),
                MathHelper.ToRadians((float)(-(long)worldTime * 0.9 % 360.0)));
            for (var i = 0; i < _winds.Length; i++)
            {
                ref var wave = ref _winds[i];
                if (!wave.Live)
                {
                    continue;
                }

                // Every live wave shares the same spin angle and differs only in scale and light;
                // the factor of 6 brightens the fading light.
                _windRenderer.DrawInstance(_origin, windAngle, wave.Scale, wave.Light * 6f, 1f, 1f);
            }
        }

        if (_shockLive && _shockRenderer != null)
        {
            var shockAngle = new Vector3(
                MathHelper.ToRadians(_shockAngle.X),
                MathHelper.ToRadians(_shockAngle.Y),
                MathHelper.ToRadians(_shockAngle.Z));
            _shockRenderer.DrawInstance(_shockPosition, shockAngle, _shockScale, _shockLight, 1f, 1f);
            // While the wave is in subtype 3 it is drawn a second time, adding its light again.
            if (_shockSubType == 3)
            {
                _shockRenderer.DrawInstance(_shockPosition, shockAngle, _shockScale, _shockLight, 1f, 1f);
            }
        }

        // The batch is opened every frame, even when no shard is live, in which case it adds no
        // sprites.
        if (Batch.Begin(_damageTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < _damages.Length; i++)
            {
                ref var shard = ref _damages[i];
                if (!shard.Live)
                {
                    continue;
                }

                Batch.AddSprite(shard.Position, shard.Scale, shard.Light * 1.4f, 0f);
            }

            Batch.End();
        }
    }

    protected override void DisposeEffect()
    {
        // The renderers were created by LoadModel for this effect, so disposing them here releases
        // the models.
        _windRenderer?.Dispose();
        _shockRenderer?.Dispose();
    }

    /// <summary>
    /// Value type held in a fixed array and changed in place through ref locals; a copy would leave
    /// the array slot unchanged.
    /// </summary>
    private struct Damage
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Light;
        public float Scale;
        public float LifeTime;
    }

    /// <summary>
    /// Value type changed in place through ref. SubType 2 marks the wave that spawns others;
    /// LastMark holds the last truncated life seen.
    /// </summary>
    private struct Wind
    {
        public bool Live;
        public int SubType;
        public Vector3 Light;
        public float Scale;
        public float LifeTime;
        public int LastMark;
    }
}
