/*
 * Plays a two-hit punch effect at the caster and strikes its target with bombs. After content
 * loads, OnStart resolves the target, sets the animation speed and starts dummy 0. Each tick then
 * moves the dummy state (frame, life, bone offset) forward. It also ages the pillar trails
 * attached to the dummy's bone and moves the bomb and stone pools. Dummy 0 hands over to dummy 1,
 * and the effect ends when that dummy finishes. OnDraw reads the same shared state to draw the
 * trails, the dummy model, the stones, a flare at the bone and the bombs.
 */
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Client.Data.BMD;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.RageFighter;

/// <summary>
/// RageFighter Beast Uppercut: two punch dummies play in turn at the caster, each leaving a
/// trail of pillars and a flare at its bone, and striking bombs at the target's feet once
/// the dummy reaches its strike frame.
/// </summary>
internal sealed class BeastUppercutEffect : SourceSkillEffectBase
{
    private const string RightDummyPath = "Effect/down_left_punch.bmd";
    private const string LeftDummyPath = "Effect/down_right_punch.bmd";
    private const string PillarTexturePath = "Effect/force_Pillar.jpg";
    private const string FlareTexturePath = "Effect/Flare.jpg";
    private const string CastSoundPath = "Sound/Ragefighter/Rage_Stamp.wav";
    private const string AttackSoundPath = "Sound/Ragefighter/Rage_Stamp_Att.wav";

    private const float DummyScale = 0.9f;

    private static readonly Vector3 PillarLight = new(0.95f, 0.72f, 0.48f);
    private static readonly Vector3 FlareLight = new(0.47f, 0.36f, 0.24f);

    private readonly ushort _targetId;
    private WalkerObject _target;

    private Texture2D _pillarTexture;
    private Texture2D _flareTexture;
    private Texture2D _explosionTexture;
    private Texture2D _magic1Texture;
    private Texture2D _sparkTexture;

    // ---- dummies ----
    private readonly SourceModelRenderer[] _dummyRenderers = new SourceModelRenderer[2];
    /// <summary>
    /// Animation key count per dummy, taken from its first action, or 1 when the model has no
    /// actions; TickDummy stops animating at this frame and UpdateBone clamps sampling just below
    /// it.
    /// </summary>
    private readonly int[] _dummyKeys = new int[2];
    private bool _dummyAnimating;
    /// <summary>
    /// Index into _dummyRenderers and _dummyKeys; every per-dummy lookup checks it is not negative
    /// first.
    /// </summary>
    private int _dummy = -1; // -1 none, 0 right, 1 left
    private float _dummyFrame;
    /// <summary>
    /// Starts at 100 and drops by factor each tick; the strike needs it above 50, and the strike
    /// sets it to 40, so each dummy strikes at most once.
    /// </summary>
    private float _dummyLife;
    private float _dummyVelocity;
    private Vector3 _dummyPosition;
    private Vector3 _dummyAngle;
    /// <summary>
    /// Bone 0's position relative to _dummyPosition, so it can be re-added after the dummy snaps to
    /// the caster's new position.
    /// </summary>
    private Vector3 _boneOffset;
    private Vector3 _flarePosition;
    private bool _flareVisible;

    // ---- pillars ----
    private struct Pillar
    {
        public bool Live;
        public Vector3 Right;
        public Vector3 Up;
        public float LifeTime;
    }

    /// <summary>
    /// Fixed pool of 12 pillar slots, each paired by index with a trail in _pillarTrails; spawning
    /// does nothing while all are live.
    /// </summary>
    private readonly Pillar[] _pillars = new Pillar[12];
    private readonly SourceTrail[] _pillarTrails = new SourceTrail[12];
    /// <summary>
    /// Live pillar count, kept in step with the Live flags by SpawnPillar, KillPillars and
    /// TickPillars.
    /// </summary>
    private int _pillarCount;

    // ---- bombs & stones ----
    private readonly SourceBomb3Pool _bombs = new(6, 40);
    private readonly SourceStonePool _stones = new(6, 0);

    public BeastUppercutEffect(WalkerObject caster, ushort targetId)
        : base(caster,
            caster is PlayerObject && caster.IsMainWalker ? 2.0f : 0f,
            0.56f,
            512)
    {
        // Clears the top bit, so only the low 15 bits are used to look up the target.
        _targetId = (ushort)(targetId & 0x7FFF);
        // Hands the stone pool to the bomb pool, so both pools are moved and drawn by this effect.
        _bombs.Stones = _stones;
    }

    protected override async Task LoadEffectContent()
    {
        _dummyRenderers[0] = await LoadModel(RightDummyPath, -2, -1);
        _dummyRenderers[1] = await LoadModel(LeftDummyPath, -2, -1);
        for (var i = 0; i < 2; i++)
        {
            var r = _dummyRenderers[i];
            if (r != null)
            {
                r.AnimationSpeed = 0f;
                // Animation speed is zeroed because TickDummy drives the frame by hand through
                // SetAnimationTime.
                _dummyKeys[i] = r.Model?.Actions is { Length: > 0 } actions ? actions[0].NumAnimationKeys : 1;
            }
        }

        await _stones.LoadAsync(World);
        _pillarTexture = await LoadTexture(PillarTexturePath);
        _flareTexture = await LoadTexture(FlareTexturePath);
        _explosionTexture = await LoadTexture("Effect/loungexflow.jpg");
        _magic1Texture = await LoadTexture("Effect/Magic_Ground2.jpg");
        _sparkTexture = await LoadTexture("Effect/Spark02.jpg");
        await SoundController.Instance.PreloadSoundAsync(AttackSoundPath);
    }

    protected override void OnStart()
    {
        // With no id or no walkable world, _target stays null, and TargetAlive then treats the
        // target as gone.
        if (_targetId != 0 && World is WalkableWorldControl walk && walk.TryGetWalkerById(_targetId, out var target))
        {
            _target = target;
        }

        var speed = 0.4f;
        // Uses the caster's action 248 play speed when that action exists and is positive;
        // otherwise 0.4. Doubled below, 0.4 gives 0.8 frames per unit of factor.
        if (Caster?.Model?.Actions is { } actions && 248 < actions.Length && actions[248]?.PlaySpeed > 0)
        {
            speed = actions[248].PlaySpeed;
        }

        _dummyVelocity = speed * 2f;
        var scaledMaxTails = SourceJointMath.ScaledMaxTails(5);
        for (var i = 0; i < _pillarTrails.Length; i++)
        {
            _pillarTrails[i] = new SourceTrail(scaledMaxTails);
        }

        StartDummy(0);
        SoundController.Instance.PlayBuffer(CastSoundPath);
    }

    private Vector3 OwnerAngleDegrees => new(
        MathHelper.ToDegrees(Caster.Angle.X),
        MathHelper.ToDegrees(Caster.Angle.Y),
        MathHelper.ToDegrees(Caster.Angle.Z));

    private bool TargetAlive => _target != null
        && _target.Status != GameControlStatus.Disposed
        && _target.World != null;

    // ---------------------------------------------------------------- dummies

    private void StartDummy(int kind)
    {
        _dummy = kind;
        _dummyAnimating = true;
        _dummyFrame = 0f;
        _dummyLife = 100f;
        // The dummy starts on the caster at the caster's facing, and UpdateBone fills _boneOffset
        // before the first tick uses it.
        _dummyPosition = CasterPosition;
        _dummyAngle = OwnerAngleDegrees;
        _flareVisible = false;
        UpdateBone();
    }

    private void UpdateBone()
    {
        _boneOffset = Vector3.Zero;
        var r = _dummy >= 0 ? _dummyRenderers[_dummy] : null;
        if (r == null)
        {
            return;
        }

        // Clamps to 0.01 below the key count, so the last frame (which TickDummy sets exactly to
        // keys) is still a valid sample time.
        r.SetAnimationTime(MathF.Min(_dummyFrame, _dummyKeys[_dummy] - 0.01f));
        r.Update(LastGameTime);
        if (r.TryGetInstanceBone(0, _dummyPosition, ToRadians(_dummyAngle), DummyScale, out var bone))
        {
            _boneOffset = bone - _dummyPosition;
        }
    }

    protected override void OnTick(float factor)
    {
        TickDummy(factor);
        TickPillars(factor);
        _bombs.Move(factor, World?.Terrain);
        _stones.Move(factor, World?.Terrain);
    }

    private void TickDummy(float factor)
    {
        if (_dummy < 0)
        {
            return;
        }

        _flareVisible = false;

        // Dummy 0 ends at frame 6 and hands over to dummy 1, which ends at frame 8.
        var firstDummy = _dummy == 0;
        // Checked before the frame advances. At velocity 0.8 and factor 1, dummy 0 reaches 6.4 on
        // the eighth tick and hands over on the ninth. Pillars are cleared so the new dummy starts
        // with no trails.
        if (_dummyFrame >= (firstDummy ? 6f : 8f))
        {
            KillPillars();
            if (firstDummy)
            {
                StartDummy(1);
            }
            else
            {
                _dummy = -1;
            }

            return;
        }

        // Strike frame (3 for dummy 0, 5 for dummy 1): bombs fall on the target once and the
        // dummy's remaining life is cut short.
        var strike = false;
        // If the target is gone, only this tick's pillar and flare update is skipped. Life stays
        // above 50, so the check repeats on later ticks.
        if ((firstDummy ? _dummyFrame >= 3f : _dummyFrame >= 5f) && _dummyLife > 50f)
        {
            if (!TargetAlive)
            {
                strike = true;
            }
            else
            {
                _bombs.Spawn(_target.WorldPosition.Translation, 3, factor, DummyScale);
                SoundController.Instance.PlayBuffer(AttackSoundPath);
                _dummyLife = 40f;
            }
        }

        if (!strike)
        {
            // Pillar spawning goes through FpsCheck; each new pillar starts at the bone position
            // from the previous UpdateBone.
            if (FpsCheck(1, factor))
            {
                SpawnPillar(_dummyPosition + _boneOffset, _dummyAngle);
            }

            // The dummy follows the caster each tick rather than keeping its start position.
            _dummyAngle = OwnerAngleDegrees;
            _dummyPosition = CasterPosition;
            _flarePosition = _dummyPosition + _boneOffset;
            _flareVisible = true;
        }

        if (_dummyAnimating)
        {
            _dummyFrame += _dummyVelocity * factor;
            var keys = _dummyKeys[_dummy];
            // The keys > 1 guard keeps a model without actions (keys = 1) from stopping at frame
            // 1, before the 6 and 8 end frames are reached.
            if (keys > 1 && _dummyFrame >= keys)
            {
                _dummyFrame = keys;
                _dummyAnimating = false;
            }
        }

        _dummyLife -= factor;
        // Running out of life ends the effect without handing over to dummy 1. After a strike, 40
        // units remain for the dummy to reach its end frame.
        if (_dummyLife <= 0f)
        {
            KillPillars();
            _dummy = -1;
            return;
        }

        UpdateBone();
    }

    // ---------------------------------------------------------------- pillars

    private void SpawnPillar(Vector3 position, Vector3 angleDeg)
    {
        for (var i = 0; i < _pillars.Length; i++)
        {
            ref var pillar = ref _pillars[i];
            if (pillar.Live)
            {
                continue;
            }

            pillar.Live = true;
            pillar.LifeTime = 7f;
            // The pillar's right and up axes are fixed at spawn from the dummy's angle, and every
            // later trail point reuses them.
            SourceJointMath.AngleBasis(angleDeg, out pillar.Right, out _, out pillar.Up);

            var trail = _pillarTrails[i];
            trail.Reset(SourceJointMath.ScaledMaxTails(5));
            // The first point is pushed at spawn; TickPillars then adds a point at the current
            // bone each tick, so the trail traces the bone's path.
            trail.Push(position, pillar.Right, pillar.Up, 50f);
            _pillarCount++;
            return;
        }
    }

    private void KillPillars()
    {
        for (var i = 0; i < _pillars.Length; i++)
        {
            _pillars[i].Live = false;
        }

        _pillarCount = 0;
    }

    private void TickPillars(float factor)
    {
        // Pillars only age while a dummy exists. Every path that clears _dummy also calls
        // KillPillars.
        if (_pillarCount == 0 || _dummy < 0)
        {
            return;
        }

        var attach = _dummyPosition + _boneOffset;
        for (var i = 0; i < _pillars.Length; i++)
        {
            ref var pillar = ref _pillars[i];
            if (!pillar.Live)
            {
                continue;
            }

            _pillarTrails[i].Push(attach, pillar.Right, pillar.Up, 50f);

            pillar.LifeTime -= factor;
            // A pillar lives 7 units of factor, so about eight ticks at factor 1 (7 → -1).
            if (pillar.LifeTime < 0f)
            {
                pillar.Live = false;
                _pillarCount--;
            }
        }
    }

    // ---------------------------------------------------------------- render

    protected override bool HasActiveContent() => _dummy >= 0 || _pillarCount > 0 || _bombs.HasLive || _stones.HasLive;

    protected override void OnDraw()
    {
        if (_pillarCount > 0 && Batch.Begin(_pillarTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
        {
            for (var i = 0; i < _pillars.Length; i++)
            {
                if (!_pillars[i].Live)
                {
                    continue;
                }

                var trail = _pillarTrails[i];
                // Draws each live trail over its full MaxTails - 1 span with flat shading.
                Batch.AddTrail(trail, SourceQuadBatch.TrailFaces.Two, PillarLight, SourceQuadBatch.TrailShade.Flat, trail.MaxTails - 1, 0f);
            }

            Batch.End();
        }

        var drawing = _dummy >= 0 ? _dummyRenderers[_dummy] : null;
        if (drawing != null)
        {
            // Terrain light plus one, so the dummy is never darker than unit light, even with no
            // terrain.
            var light = (World?.Terrain?.EvaluateTerrainLight(_dummyPosition.X, _dummyPosition.Y) ?? Vector3.Zero) + Vector3.One;
            drawing.DrawInstance(_dummyPosition, ToRadians(_dummyAngle), DummyScale, light);
        }

        _stones.DrawModels(LastGameTime, World?.Terrain);

        // The flare is drawn only on ticks where TickDummy has set _flareVisible, which does not
        // happen on a tick with a missing target at the strike frame.
        if (_flareVisible && _dummy >= 0 && Batch.Begin(_flareTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            Batch.AddSprite(_flarePosition, 5f, FlareLight, 0f);
            Batch.End();
        }

        _bombs.Draw(Batch, _explosionTexture, _magic1Texture, _sparkTexture);
    }

    private static Vector3 ToRadians(Vector3 deg) => new(
        MathHelper.ToRadians(deg.X),
        MathHelper.ToRadians(deg.Y),
        MathHelper.ToRadians(deg.Z));

    protected override void DisposeEffect()
    {
        _dummyRenderers[0]?.Dispose();
        _dummyRenderers[1]?.Dispose();
        _stones.Dispose();
    }
}
