/*
 * Runs a summon effect in which a creature appears beside the caster, turns to the target, leaps
 * toward it and explodes at the end. Every tick, TickCreature advances the fire and bomb pools.
 * While the creature lives, it also steps its alpha, action and position and emits fire from bone
 * positions, with bombs near the end of the leap. DrawCreature poses and draws the model and
 * stores its position in _renderOrigin for the next tick's fire emission, then draws bombs and
 * fire sprites. HasCreatureContent stays true until the creature, the fires and the bombs are all
 * gone.
 */
using System;
using Client.Data;
using Client.Data.BMD;
using Client.Main.Controls;
using Client.Main.Controllers;
using Client.Main.Core.Client;
using Client.Main.Core.Utilities;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects.Summoner;

/// <summary>Sahamutt summon effect: a creature that faces the target, leaps toward it while
/// leaving fire behind, and sets off explosions at the end of its leap.</summary>
internal sealed class SahamuttEffect : SummonBookEffectBase
{
    private const string ModelPath = "Skill/summon_sahamutt.bmd";
    private const string FireTexturePath = "Effect/firehik02.jpg";
    private const string SummonSound = "Sound/SE_Ch_summoner_skill05_explosion01.wav";
    private const string ExplosionSound = "Sound/SE_Ch_summoner_skill05_explosion03.wav";

    private static readonly Vector3[] Palette =
    {
        new(1, 0.6f, 0.4f), new(1, 0.5f, 0), new(1, 0.5f, 0), new(1, 0.5f, 0.8f),
    };

    /// <summary>
    /// Capacity of the fire pool; SpawnFire drops new fires when all 640 are live.
    /// </summary>
    private const int MaxFires = 640;

    private SourceModelRenderer? _model;
    private Texture2D? _fireTexture, _explosionTexture, _magic1Texture, _sparkTexture;
    /// <summary>
    /// Count of live fires, kept in step with the Live flags by SpawnFire and MoveFires, so moving
    /// and drawing skip the array scan when it is zero.
    /// </summary>
    private int _fireCount;
    private bool _live;
    /// <summary>
    /// _renderOrigin is the position at the last draw; fire emission builds its bone matrix from it
    /// rather than from _position.
    /// </summary>
    private Vector3 _position, _renderOrigin;
    private float _yaw, _alpha, _scale, _lifeTime;
    private float _frame;
    /// <summary>Current model action: 0 while appearing or fading, 1 during the leap.</summary>
    private int _action;
    /// <summary>Distance to the target, saved each time the effect faces it.</summary>
    private float _distance;
    private readonly Fire[] _fires = new Fire[MaxFires];
    private readonly SourceBomb3Pool _bombs = new(96, 4 * 64);

    public SahamuttEffect(WalkerObject caster, Vector3 targetTileCorner)
        : base(caster, targetTileCorner, 4096)
    {
    }

    protected override Vector3[] CastingPalette => Palette;

    protected override async Task LoadCreatureContent()
    {
        _fireTexture = await LoadTexture(FireTexturePath);
        _explosionTexture = await LoadTexture("Effect/loungexflow.jpg");
        _magic1Texture = await LoadTexture("Effect/Magic_Ground2.jpg");
        _sparkTexture = await LoadTexture("Effect/Spark02.jpg");
        _model = await LoadModel(ModelPath);
        if (_model != null)
        {
            _model.UseNormalBlend();
            _model.AnimationSpeed = 0;
        }
    }

    protected override void OnSummon()
    {
        var origin = CasterPosition;
        // Random offset per axis: either positive 150 to 449 or negative 150 to 399 units, chosen
        // by RandFPSCheck(2).
        origin.X += FPSCounter.Instance.RandFPSCheck(2)
            ? MuGame.Random.Next(300) + 150
            : -(MuGame.Random.Next(250) + 150);
        origin.Y += FPSCounter.Instance.RandFPSCheck(2)
            ? MuGame.Random.Next(300) + 150
            : -(MuGame.Random.Next(250) + 150);
        _live = true;
        _position = origin;
        _renderOrigin = origin;
        _yaw = CastYaw;
        _lifeTime = 80;
        // Level 2 draws at 0.7, level 1 at 0.5 and any other value at 0.35; the scale applies to
        // the model and to the fire bone positions.
        _scale = SummonLevel == 2 ? 0.7f : SummonLevel == 1 ? 0.5f : 0.35f;
        _alpha = 0;
        _action = 0;
        _frame = 0;
        SoundController.Instance.PlayBuffer(SummonSound);
    }

    /// <summary>
    /// Switching action restarts the frame at 0, while repeating the current action leaves it
    /// alone, so TickCreature can call this every tick.
    /// </summary>
    private void SetAction(int action)
    {
        if (_action == action)
            return;
        _action = action;
        _frame = 0;
    }

    protected override void TickCreature(float factor)
    {
        // Fires and bombs move before the liveness check so they keep running after the creature
        // is gone.
        MoveFires(factor);
        _bombs.Move(factor, World?.Terrain);
        if (!_live)
            return;

        var target = TargetCorner;
        var previous = _position;
        if (_lifeTime < 20)
        {
            SetAction(0);
            _alpha -= 0.05f * factor;
        }
        else if (_action == 0 && _alpha < 0.3f)
        {
            _alpha += 0.05f * factor;
            Face(target);
        }
        else
        {
            // Leap phase at factor 1: frames go 0, 0.5 and so on. Frames 4.5 to 9.5 move for 11
            // ticks at distance/13, and frames 10 to 11.5 move for four ticks at distance/45,
            // about 0.93 of the distance saved by the last Face call. The frame is then held at
            // 12.
            SetAction(1);
            if (_frame >= 12)
                _frame = 12;
            if (_frame >= 11)
                _alpha = _alpha > 0 ? _alpha - 0.3f * factor : 0;
            else if (_frame < 3 && _alpha < 0.7f)
                _alpha += 0.05f * factor;
            if (_frame > 4 && _frame < 12)
            {
                var distance = _frame < 10 ? _distance / -13f : _distance / -45f;
                var step = SourceJointMath.Rotate(new Vector3(0, distance, 0),
                                                  new Vector3(0, 0, _yaw));
                _position += step * factor;
            }

            if (_frame <= 4)
                Face(target);
        }

        // Z snaps to the terrain height every tick, so the leap moves only in the plane.
        _position.Z = TerrainHeight(_position);
        // Delta is the negative of this tick's move; adding it to the bone positions shifts the
        // fires back along the path.
        var delta = previous - _position;
        // Bombs spawn on every tick where the frame is 11 or more, including the held frame 12,
        // until the fade phase resets the frame through SetAction(0).
        if (_frame >= 11)
        {
            _bombs.Spawn(_position, SummonLevel, factor, 1);
            if (FPSCounter.Instance.RandFPSCheck(2))
                SoundController.Instance.PlayBuffer(ExplosionSound);
        }

        EmitFires(delta);

        _frame += 0.5f * factor;
        _lifeTime -= factor;
        if (_lifeTime <= 0)
            _live = false;
    }

    private void Face(Vector3 target)
    {
        // Yaw and distance are measured in the XY plane only; _distance later sizes the leap
        // steps.
        _yaw = SourceJointMath.CreateAngle2D(_position, target);
        var deltaX = target.X - _position.X;
        var deltaY = target.Y - _position.Y;
        _distance = MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }

    private static readonly int[] FireBones = { 13, 23, 39, 49, 3, 4, 5, 61 };

    private void EmitFires(Vector3 delta)
    {
        if (_model == null)
            return;
        var attachment = Matrix.CreateScale(_scale)
                         * Matrix.CreateFromQuaternion(MathUtils.AngleQuaternion(
                             new Vector3(0, 0, MathHelper.ToRadians(_yaw))))
                         * Matrix.CreateTranslation(_renderOrigin);
        var light = new Vector3(_alpha * 0.3f);
        foreach (var bone in FireBones)
        {
            if (!_model.TryComputeBoneAt(_action, _frame, bone, out var world))
                continue;
            var position = Vector3.Transform(world.Translation, attachment) + delta;
            // Three tries per bone at scales 5, 4 and 3, each gated by RandFPSCheck(1), so at most
            // 24 fires per tick.
            for (var scale = 5f; scale >= 3; scale--)
            {
                if (FPSCounter.Instance.RandFPSCheck(1))
                    SpawnFire(position, light, scale);
            }
        }
    }

    private void SpawnFire(Vector3 position, Vector3 light, float scale)
    {
        for (var i = 0; i < _fires.Length; i++)
        {
            ref var fire = ref _fires[i];
            if (fire.Live)
                continue;
            fire.Live = true;
            fire.Position = position;
            fire.Light = light;
            // Life is 8 to 19 units, size is 0.20 to 0.49 times the scale (1.0 to 2.45 at scale
            // 5), rotation is 0 to 359, and the rise rate is 0.15 to 0.29.
            fire.LifeTime = MuGame.Random.Next(12) + 8;
            fire.Scale = (MuGame.Random.Next(30) + 20) * 0.01f * scale;
            fire.Rotation = MuGame.Random.Next(360);
            fire.Gravity = (MuGame.Random.Next(15) + 15) * 0.01f;
            _fireCount++;
            return;
        }
    }

    private void MoveFires(float factor)
    {
        if (_fireCount == 0)
            return;
        for (var i = 0; i < _fires.Length; i++)
        {
            ref var fire = ref _fires[i];
            if (!fire.Live)
                continue;
            fire.LifeTime -= factor;
            if (fire.LifeTime <= 0)
            {
                fire.Live = false;
                _fireCount--;
                continue;
            }

            // Each tick shrinks a fire by 0.04 to 0.116 per factor and lifts it by 25 times its
            // rise rate, 3.75 to 7.25 units at factor 1.
            fire.Scale -= (MuGame.Random.Next(20) + 10) * 0.004f * factor;
            fire.Position.Z += fire.Gravity * 25 * factor;
        }
    }

    protected override bool HasCreatureContent() => _live || _fireCount > 0 || _bombs.HasLive;

    protected override void DrawCreature()
    {
        if (_live && _model != null && _alpha >= 0.01f)
        {
            _renderOrigin = _position;
            _model.CurrentAction = _action;
            _model.SetAnimationTime(_frame);
            _model.Update(LastGameTime);
            var terrain = World?.Terrain;
            var light =
                (terrain?.EvaluateTerrainLight(_position.X, _position.Y) ?? Vector3.Zero)
                + new Vector3(1, 1, 1);
            // Alpha above 1 is capped, and the result is rounded to steps of 1/50.
            _model.DrawInstance(_position, new Vector3(0, 0, MathHelper.ToRadians(_yaw)),
                                _scale, light, 1, MathF.Round(MathF.Min(_alpha, 1) * 50) / 50);
        }

        _bombs.Draw(Batch, _explosionTexture, _magic1Texture, _sparkTexture);

        if (_fireCount > 0
            && Batch.Begin(_fireTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead,
                           SamplerState.LinearClamp))
        {
            for (var i = 0; i < _fires.Length; i++)
            {
                ref var fire = ref _fires[i];
                if (fire.Live)
                    Batch.AddSprite(fire.Position, fire.Scale, fire.Light, fire.Rotation);
            }
            Batch.End();
        }
    }

    private struct Fire
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Light;
        public float Scale;
        public float Rotation;
        public float Gravity;
        public float LifeTime;
    }
}
