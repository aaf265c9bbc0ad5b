/*
 * Three javelins start above the caster and are steered each tick toward a destination that
 * follows the target while it is alive. Along the way they spawn balls into a fixed pool. OnStart
 * seeds the javelins, and OnTick moves them through timed phases, then ages and moves the live
 * balls. HasActiveContent reports whether anything is still live, and OnDraw renders javelins
 * through the model renderer and balls through the sprite batch. _startPosition is shared by these
 * methods as the homing destination.
 */
namespace Client.Main.Objects.Effects;

using System.Threading.Tasks;
using Client.Main.Controllers;
using Client.Main.Objects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Joints;

/// <summary>
/// Lance visuals.
/// Three javelin meshes arc toward the target; when they reach it they shatter
/// into small glowing balls.
/// </summary>
internal sealed class LanceEffect : SourceSkillEffectBase
{
    private const string JavelinPath = "Skill/Javelin.bmd";
    private const string BallTexturePath = "Effect/PoundingBall.jpg";
    private const string SoundPath = "Sound/battlecastle/sCShockWave.wav";

    private static readonly Vector3 BodyLight = new(1f, 0.6f, 0.3f);

    private readonly WalkerObject _target;
    private SourceModelRenderer _renderer;
    private Texture2D _ballTexture;
    private Vector3 _startPosition;
    /// <summary>
    /// Counts the live entries in _balls. SpawnBall raises it and OnTick lowers it on expiry, so a
    /// zero count lets OnTick, HasActiveContent and OnDraw skip the pool scan.
    /// </summary>
    private int _ballCount;

    private readonly Javelin[] _javelins = new Javelin[3];
    /// <summary>
    /// The pool is fixed at 64 entries. When every slot is live, SpawnBall finds no free entry and
    /// the new ball is dropped.
    /// </summary>
    private readonly Ball[] _balls = new Ball[64];

    private struct Javelin
    {
        public bool Live;
        public int SubType;
        public Vector3 Position;
        /// <summary>
        /// Both vectors are in degrees. Angle is the drawn rotation, while HeadAngle is the heading
        /// used for movement and homing.
        /// </summary>
        public Vector3 Angle;
        public Vector3 HeadAngle;
        public float Direction;
        public float Gravity;
        public float Velocity;
        public float Scale;
        public float LifeTime;
    }

    private struct Ball
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Step;
        public float Scale;
        public float Rotation;
        public float LifeTime;
    }

    public LanceEffect(WalkerObject caster, WalkerObject target)
        : base(caster, 5f, 0.56f, 64)
    {
        _target = target;
    }

    protected override async Task LoadEffectContent()
    {
        _renderer = await LoadModel(JavelinPath, -1, -1);

        if (_renderer != null)
        {
            _renderer.AnimationSpeed = 0f;
            _renderer.UseNormalBlend();
            _renderer.ChromeBrightPass = true;
            _renderer.ChromePassHiddenMesh = 1;
        }

        _ballTexture = await LoadTexture(BallTexturePath);

        // Preloads the sound that OnStart plays.
        await SoundController.Instance.PreloadSoundAsync(SoundPath);
    }

    protected override void OnStart()
    {
        // Caster.Angle is in radians. Javelin angles are kept in degrees here and converted back
        // to radians in OnDraw.
        var angleDeg = new Vector3(
            MathHelper.ToDegrees(Caster.Angle.X),
            MathHelper.ToDegrees(Caster.Angle.Y),
            MathHelper.ToDegrees(Caster.Angle.Z));

        // Falls back to the caster when there is no live target. This value is not raised by 150,
        // unlike the per-tick refresh in OnTick.
        _startPosition = TargetAlive ? _target.WorldPosition.Translation : CasterPosition;

        for (int i = 0; i < _javelins.Length; i++)
        {
            ref var j = ref _javelins[i];
            j = new Javelin
            {
                Live = true,
                SubType = i,
                LifeTime = 35f,
                Gravity = 2f,
                Velocity = 10f,
                Scale = 1.2f,
                Direction = -5f,
                Angle = angleDeg,
                HeadAngle = angleDeg,
                Position = CasterPosition,
            };
            j.Position.Z += 150f;
            float r = MuGame.Random.Next(80) + 10;
            // r is 10 to 89, and (i*r - r) gives -r, 0 and +r for i = 0, 1 and 2. With r = 40, the
            // three headings fan out at -40, 0 and +40 degrees around the caster's heading.
            j.HeadAngle.Z += (i * r - r) * 1f;
        }

        SoundController.Instance.PlayBuffer(SoundPath);
    }

    private bool TargetAlive =>
        _target != null &&
        _target.Status != Client.Main.Models.GameControlStatus.Disposed &&
        _target.World != null;

    protected override void OnTick(float factor)
    {
        if (TargetAlive)
        {
            _startPosition = _target.WorldPosition.Translation;
            _startPosition.Z += 150f;
        }

        for (int i = 0; i < _javelins.Length; i++)
        {
            ref var j = ref _javelins[i];
            if (!j.Live)
                continue;

            j.Scale += 0.015f * factor;

            // LifeTime starts at 35. From 35 to 25 the javelin drifts slowly while Gravity climbs
            // by 10 per unit, spinning it faster. Below 25 it accelerates, and below 20 it also
            // homes and sheds balls.
            if (j.LifeTime < 25f)
            {
                if (j.LifeTime < 20f)
                {
                    // When MoveHoming returns less than 100, the javelin is pinned on the
                    // destination and keeps growing.
                    if (SourceJointMath.MoveHoming(ref j.Position, ref j.HeadAngle, _startPosition, j.Velocity, factor) < 100f)
                    {
                        j.Position = _startPosition;
                        j.Scale += 0.04f * factor;
                        // While pinned, balls spawn only on ticks where the truncated LifeTime is
                        // a multiple of 3, such as 18 or 15.
                        if ((int)j.LifeTime % 3 == 0 && FpsCheck(1, factor))
                            SpawnBall(j.Position, j.Angle);
                    }
                    else if (FpsCheck(1, factor))
                    {
                        SpawnBall(j.Position, j.Angle);
                    }
                }

                // Direction drops by 8 per unit until it passes -50. With factor 1 it goes -5,
                // -13, and so on to -53, so it can overshoot the limit.
                j.Velocity += 1.5f * factor;
                j.Position += SourceJointMath.Rotate(new Vector3(0f, j.Direction, 0f), j.HeadAngle) * factor;
                // In this phase Gravity is re-rolled to 30 to 59 each tick instead of
                // accumulating.
                j.Gravity = MuGame.Random.Next(30) + 30;
                if (j.Direction > -50f)
                    j.Direction -= 8f * factor;
            }
            else
            {
                j.Gravity += 10f * factor;
                j.Position += SourceJointMath.Rotate(new Vector3(0f, j.Direction, 0f), j.HeadAngle) * factor;
            }

            j.Angle.Z += j.Gravity * factor;

            // w swings between -30 and +30. SubType 1 and SubType 2 ride mirrored above and below
            // the destination height, overriding the Z from movement, while SubType 0 keeps its
            // moved Z.
            float w = MathF.Sin(j.LifeTime * 0.1f) * 30f;
            if (j.SubType == 1)
                j.Position.Z = _startPosition.Z + w;
            else if (j.SubType == 2)
                j.Position.Z = _startPosition.Z - w;

            j.LifeTime -= factor;
            if (j.LifeTime <= 0f)
                j.Live = false;
        }

        if (_ballCount > 0)
        {
            for (int i = 0; i < _balls.Length; i++)
            {
                ref var b = ref _balls[i];
                if (!b.Live) continue;

                b.LifeTime -= factor;
                if (b.LifeTime <= 0f)
                {
                    b.Live = false;
                    _ballCount--;
                }
                else
                {
                    b.Position += b.Step * factor;
                }
            }
        }
    }

    private void SpawnBall(Vector3 position, Vector3 angleDeg)
    {
        for (int i = 0; i < _balls.Length; i++)
        {
            ref var b = ref _balls[i];
            if (b.Live) continue;

            b.Live = true;
            b.Position = position;
            // Speed is (32..47) * 0.1, which is 3.2 to 4.7 per unit. It points along negative Y
            // rotated by the javelin's drawn angle.
            b.Step = SourceJointMath.Rotate(new Vector3(0f, -(MuGame.Random.Next(16) + 32) * 0.1f, 0f), angleDeg);
            // Scale ranges from 1.28 to 2.55.
            b.Scale = (MuGame.Random.Next(128) + 128) * 0.01f;
            b.Rotation = MuGame.Random.Next(360);
            b.LifeTime = 15f;
            _ballCount++;
            return;
        }
    }

    protected override bool HasActiveContent()
    {
        // Stays true while any ball or javelin is still live.
        if (_ballCount > 0) return true;
        for (int i = 0; i < _javelins.Length; i++)
            if (_javelins[i].Live) return true;
        return false;
    }

    protected override void OnDraw()
    {
        if (_renderer != null)
        {
            for (int i = 0; i < _javelins.Length; i++)
            {
                ref readonly var j = ref _javelins[i];
                if (!j.Live) continue;

                var angleRad = new Vector3(
                    MathHelper.ToRadians(j.Angle.X),
                    MathHelper.ToRadians(j.Angle.Y),
                    MathHelper.ToRadians(j.Angle.Z));
                // Alpha fades over the last 10 units of life, so a LifeTime of 5 draws at 0.5.
                _renderer.DrawInstance(j.Position, angleRad, j.Scale, BodyLight, 1f, MathF.Min(1f, j.LifeTime / 10f));
            }
        }

        // Balls are drawn only when Batch.Begin succeeds, and End is called only in that case.
        if (_ballCount > 0 &&
            Batch.Begin(_ballTexture, Client.Main.Graphics.Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            var tint = new Vector3(0.5f);
            for (int i = 0; i < _balls.Length; i++)
            {
                ref var b = ref _balls[i];
                if (!b.Live) continue;
                Batch.AddSprite(b.Position, b.Scale, tint, b.Rotation);
            }
            Batch.End();
        }
    }

    protected override void DisposeEffect()
    {
        _renderer?.Dispose();
    }
}
