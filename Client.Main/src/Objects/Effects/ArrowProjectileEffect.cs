/*
 * Simulates a bow or crossbow volley from release to impact. The constructor sizes the arrow array
 * by volley kind, and OnStart picks the hand bone, resolves the aim point and fills every arrow
 * slot with a position, a fanned direction, a speed and a remaining distance. Each OnTick moves
 * the live arrows, pushes a trail point per arrow, re-aims the tracking arrow at its target and,
 * when an arrow's distance runs out, marks it landed and spawns sparks there. OnDraw renders
 * trails, head glows, arrow models and sparks for whatever is still live. HasActiveContent keeps
 * the effect running until every arrow has landed and every spark has died.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

/// <summary>
/// Bow and crossbow projectiles: one volley released at the shot frame of the shooter's attack.
/// Arrows fly from the bow hand toward the target walker (id masked with 0x7FFF), else the target
/// position, else straight ahead; the volley kind sets the arrow count, fan spread, speed and
/// tint (triple shot 3, multi-shot 5, penetration flies through). Each arrow leaves a short
/// glowing trail and throws sparks where it lands; the effect removes itself when all landed.
/// </summary>
internal sealed class ArrowProjectileEffect : SourceSkillEffectBase
{
    private const string ArrowModelPath = "Skill/Arrow01.bmd";
    private const string TrailTexturePath = "Effect/JointLaser01.jpg";
    private const string GlowTexturePath = "Effect/Shiny02.jpg";
    private const string SoundPath = "Sound/eBow.wav";
    private const int BowHandBone = 42;
    private const int CrossbowHandBone = 33;
    /// <summary>
    /// This range applies only when there is neither a live target walker nor a target position;
    /// the arrows then fly 800 units straight ahead.
    /// </summary>
    private const float DefaultRange = 800f;
    /// <summary>
    /// This height is added above the target's position or the terrain height, so arrows aim at
    /// body height rather than the feet.
    /// </summary>
    private const float AimHeight = 80f;

    private readonly WalkableWorldControl _world;
    private readonly ushort _targetId;
    private readonly Vector3? _targetPosition;
    private readonly ArrowVolleyKind _kind;
    private readonly Arrow[] _arrows;
    private readonly SourceSparkPool _sparks = new(0, 48);
    private SourceModelRenderer? _model;
    private Texture2D _trailTexture = null!;
    private Texture2D _glowTexture = null!;
    private Texture2D _sparkTexture = null!;

    public ArrowProjectileEffect(PlayerObject shooter, WalkableWorldControl world, ushort targetId, Vector3? targetPosition, ArrowVolleyKind kind)
        : base(shooter, 4f, 0.3f, 256)
    {
        _world = world;
        // Only the low 15 bits are kept; for example, 0x8005 becomes 5. An id of 0x8000 becomes 0,
        // which TryGetAim treats as no target walker.
        _targetId = (ushort)(targetId & 0x7FFF);
        _targetPosition = targetPosition;
        _kind = kind;
        // The volley kind fixes the arrow count once: 3 for triple shot, 5 for multi-shot and 1
        // for every other kind.
        _arrows = new Arrow[kind switch { ArrowVolleyKind.TripleShot => 3, ArrowVolleyKind.MultiShot => 5, _ => 1 }];
    }

    /// <summary>True for the player actions that loose an arrow: bow, crossbow and flying bow attacks.</summary>
    public static bool IsBowAttackAction(PlayerAction action)
        => action is PlayerAction.PlayerAttackBow or PlayerAction.PlayerAttackCrossbow or PlayerAction.PlayerAttackFlyBow;

    protected override async Task LoadEffectContent()
    {
        _trailTexture = await LoadTexture(TrailTexturePath);
        _glowTexture = await LoadTexture(GlowTexturePath);
        _sparkTexture = await LoadTexture(SourceSparkPool.ParticleTexturePath);
        _model = await LoadModel(ArrowModelPath, -1, -1);
        if (_model != null)
        {
            _model.AnimationSpeed = 0f;
            _model.UseNormalBlend();
        }
    }

    /// <summary>
    /// Each kind has its own tint for trails and glows; kinds not listed, including Normal, fall
    /// back to plain grey.
    /// </summary>
    private Vector3 KindLight => _kind switch
    {
        ArrowVolleyKind.DeepImpact => new Vector3(1f, 0.5f, 0.2f),
        ArrowVolleyKind.IceArrow => new Vector3(0.4f, 0.7f, 1f),
        ArrowVolleyKind.Penetration => new Vector3(1f, 0.9f, 0.6f),
        ArrowVolleyKind.TripleShot or ArrowVolleyKind.MultiShot => new Vector3(0.6f, 0.8f, 1f),
        _ => new Vector3(0.7f),
    };

    /// <summary>
    /// Aim sources are tried in order: a target walker that is found by id and not disposed, then
    /// the fixed target position placed on the terrain, and otherwise none. Both hits return a
    /// point 80 units up.
    /// </summary>
    private bool TryGetAim(out Vector3 aim)
    {
        if (_targetId != 0 && _world.TryGetWalkerById(_targetId, out var walker) && walker.Status != GameControlStatus.Disposed)
        {
            aim = walker.WorldPosition.Translation + new Vector3(0f, 0f, AimHeight);
            return true;
        }

        if (_targetPosition is { } position)
        {
            aim = new Vector3(position.X, position.Y, TerrainHeight(position) + AimHeight);
            return true;
        }

        aim = default;
        return false;
    }

    protected override void OnStart()
    {
        var player = (PlayerObject)Caster;
        // The crossbow attack action releases from bone 33, and every other action from bone 42.
        var start = GetCasterBonePosition(player.CurrentAction == PlayerAction.PlayerAttackCrossbow ? CrossbowHandBone : BowHandBone, 120f);
        var forward = SourceJointMath.Rotate(new Vector3(0f, -1f, 0f), new Vector3(0f, 0f, CasterYawDegrees));
        var aim = TryGetAim(out var target) ? target : start + forward * DefaultRange;
        var toAim = aim - start;
        // The floor of 50 keeps the division below defined even when the aim point coincides with
        // the start.
        var distance = MathF.Max(toAim.Length(), 50f);
        var direction = toAim / distance;
        // Penetration keeps flying through the target; the others land on it.
        var range = _kind == ArrowVolleyKind.Penetration ? distance + 500f : distance;
        // Penetration and deep impact fly at 70 units per tick and all other kinds at 55. With a
        // factor of 1, a Normal arrow covers 800 units in about 15 ticks.
        var speed = _kind is ArrowVolleyKind.Penetration or ArrowVolleyKind.DeepImpact ? 70f : 55f;
        var spread = _kind == ArrowVolleyKind.MultiShot ? 12f : 15f;
        for (var i = 0; i < _arrows.Length; i++)
        {
            // The fan is centred on the aim line: 3 arrows at -15/0/15 degrees, 5 at -24..24.
            var yawOffset = (i - (_arrows.Length - 1) * 0.5f) * spread;
            // The fan turns the direction about world Z, so the arrows spread sideways while
            // keeping the same climb toward the target.
            var dir = Vector3.Transform(direction, Matrix.CreateRotationZ(MathHelper.ToRadians(yawOffset)));
            _arrows[i] = new Arrow
            {
                Live = true,
                Tracks = yawOffset == 0f && _kind != ArrowVolleyKind.Penetration,
                Position = start,
                Direction = dir,
                Speed = speed,
                Remaining = range,
                Trail = new SourceTrail(SourceJointMath.ScaledMaxTails(8)),
            };
        }

        SoundController.Instance.PlayBuffer(SoundPath);
    }

    protected override void OnTick(float factor)
    {
        for (var i = 0; i < _arrows.Length; i++)
        {
            // Arrow is a struct, so it is reached by reference here; otherwise the position, trail
            // and live flag changes would be lost on a copy.
            ref var arrow = ref _arrows[i];
            if (!arrow.Live)
            {
                continue;
            }

            // The centre arrow steers onto a target that moves while it flies.
            if (arrow.Tracks && TryGetAim(out var aim))
            {
                var toAim = aim - arrow.Position;
                // The remaining distance is reset to the current distance to the target every
                // tick, so the tracking arrow always lands on it. If the aim is lost, the arrow
                // keeps its last direction and remaining distance.
                arrow.Remaining = toAim.Length();
                if (arrow.Remaining > 0.01f)
                {
                    arrow.Direction = toAim / arrow.Remaining;
                }
            }

            // Clamping the step to the remaining distance stops the arrow exactly at its end point
            // instead of overshooting it.
            var step = MathF.Min(arrow.Speed * factor, arrow.Remaining);
            arrow.Position += arrow.Direction * step;
            arrow.Remaining -= step;
            // The tiny X offset keeps the cross product nonzero, so normalize stays defined even
            // for a straight-up direction.
            var side = Vector3.Normalize(Vector3.Cross(arrow.Direction, Vector3.UnitZ) + new Vector3(0.0001f, 0f, 0f));
            arrow.Trail.Push(arrow.Position, side, Vector3.Cross(side, arrow.Direction), 12f);
            // An arrow counts as landed once less than 0.5 units remain; it stops drawing and is
            // not ticked again.
            if (arrow.Remaining <= 0.5f)
            {
                arrow.Live = false;
                // Deep impact and ice arrows throw 10 sparks where they land, and all other kinds
                // throw 4.
                var count = _kind is ArrowVolleyKind.DeepImpact or ArrowVolleyKind.IceArrow ? 10 : 4;
                for (var s = 0; s < count; s++)
                {
                    _sparks.SpawnSpark(arrow.Position, new Vector3(0f, 0f, MuGame.Random.Next(360)));
                }
            }
        }

        // Sparks move every tick whether or not any arrows are still flying, using the world's
        // terrain when one exists.
        _sparks.Move(factor, World?.Terrain);
    }

    protected override bool HasActiveContent()
    {
        foreach (var arrow in _arrows)
        {
            if (arrow.Live)
            {
                return true;
            }
        }

        return _sparks.HasLive;
    }

    protected override void OnDraw()
    {
        var light = KindLight;
        if (Batch.Begin(_trailTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (var arrow in _arrows)
            {
                if (arrow.Live)
                {
                    // Only live arrows draw a trail, so an arrow's trail vanishes on the tick it
                    // lands.
                    Batch.AddTrail(arrow.Trail, SourceQuadBatch.TrailFaces.Both, light, SourceQuadBatch.TrailShade.FlareForce, arrow.Trail.MaxTails - 1);
                }
            }

            Batch.End();
        }

        // Skill arrows carry a glow at the head.
        if (_kind != ArrowVolleyKind.Normal && Batch.Begin(_glowTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (var arrow in _arrows)
            {
                if (arrow.Live)
                {
                    // The glow's rotation is drawn at random every frame, which makes it flicker;
                    // deep impact glows are larger.
                    Batch.AddSprite(arrow.Position, _kind == ArrowVolleyKind.DeepImpact ? 1.2f : 0.7f, light, MuGame.Random.Next(360));
                }
            }

            Batch.End();
        }

        if (_model != null)
        {
            // The model is updated once per draw and then drawn once per live arrow; its animation
            // speed was set to 0 when it was loaded.
            _model.Update(LastGameTime);
            foreach (var arrow in _arrows)
            {
                if (!arrow.Live)
                {
                    continue;
                }

                var d = arrow.Direction;
                // The yaw is measured so that the -Y forward direction gives 0, matching the
                // facing used in OnStart; for example, (1,0,0) gives a yaw of a quarter turn. The
                // pitch uses negative Z, so a rising arrow gets a negative pitch.
                var yaw = MathF.Atan2(d.X, -d.Y);
                var pitch = MathF.Atan2(-d.Z, new Vector2(d.X, d.Y).Length());
                _model.DrawInstance(arrow.Position, new Vector3(pitch, 0f, yaw), 1f, Vector3.One, 1f);
            }
        }

        _sparks.DrawSparks(Batch, _sparkTexture);
    }

    protected override void DisposeEffect()
    {
        // The model may be null if loading returned nothing, so disposing is conditional.
        _model?.Dispose();
    }

    /// <summary>
    /// State for one arrow, stored by value in the array and changed only through a ref in OnTick.
    /// </summary>
    private struct Arrow
    {
        public bool Live;
        public bool Tracks;
        public Vector3 Position;
        public Vector3 Direction;
        public float Speed;
        public float Remaining;
        public SourceTrail Trail;
    }
}
