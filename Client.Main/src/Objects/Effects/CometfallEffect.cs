/*
 * Runs a two-bomb meteor strike aimed at a target point. OnStart places both bombs at random
 * offsets above and beside the terrain under the target. Each tick moves a bomb along a fixed
 * tilted step and extends its trail until it drops below the ground. When a bomb lands, it spawns
 * stones, a ring and an explosion in that bomb's own slot and plays a sound. The rings, explosions
 * and stone pool then age independently, and the effect stays active while any of them is live.
 * OnDraw layers trails, bomb models, stone models, rings, the explosion sprite sheet and stone
 * fires, in that order.
 */
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

/// <summary>Two falling meteor bombs and their luminous ground rings.</summary>
internal sealed class CometfallEffect : SourceSkillEffectBase
{
    private const string BlastModelPath = "Skill/Blast01.bmd";
    private const string TrailTexturePath = "Effect/JointLaser01.jpg";
    private const string RingTexturePath = "Effect/ring.jpg";
    private const string ExplosionTexturePath = "Effect/Explotion01.jpg";
    private const string ExplosionSound = "Sound/eExplosion.wav";
    private const float ReleaseDelaySeconds = 0.56f;
    /// <summary>
    /// Animation frames added per unit of tick factor; the total is fed to SetAnimationTime when
    /// drawing.
    /// </summary>
    private const float ModelVelocity = 0.3f;
    /// <summary>
    /// Components are in degrees. The angle tilts the fall step, orients the trail quads and
    /// stones, and sets the model's Y rotation.
    /// </summary>
    private static readonly Vector3 BlastAngle = new(0f, 20f, 0f);

    private readonly Vector3 _target;
    private SourceModelRenderer _blastModel;
    private Texture2D _trailTexture;
    private Texture2D _ringTexture;
    private Texture2D _explosionTexture;
    private Vector3 _trailRight;
    private Vector3 _trailUp;
    /// <summary>
    /// These three arrays are indexed in parallel: ring i and explosion i belong to bomb i. The
    /// loops below hard-code 2, so all three lengths must stay equal.
    /// </summary>
    private readonly Blast[] _blasts = new Blast[2];
    private readonly Burst[] _rings = new Burst[2];
    private readonly Burst[] _explosions = new Burst[2];
    private readonly SourceStonePool _stones = new(maxStones: 12, 48);

    public CometfallEffect(WalkerObject caster, Vector3 target)
        : base(caster, 5f, ReleaseDelaySeconds, 256)
            => _target = target;

    protected override async Task LoadEffectContent()
    {
        _trailTexture = await LoadTexture(TrailTexturePath);
        _ringTexture = await LoadTexture(RingTexturePath);
        _explosionTexture = await LoadTexture(ExplosionTexturePath);
        _blastModel = await LoadModel(BlastModelPath);
        if (_blastModel is not null)
        {
            _blastModel.AnimationSpeed = 0f; // the blast frame is driven explicitly
            _blastModel.UseNormalBlend();
        }
        await _stones.LoadAsync(World);
    }

    protected override void OnStart()
    {
        // Ground point under the target; every bomb offset is measured from it.
        var point = new Vector3(_target.X, _target.Y, TerrainHeight(_target));
        SourceJointMath.AngleBasis(BlastAngle, out _trailRight, out _, out _trailUp);
        int tails = SourceJointMath.ScaledMaxTails(10);
        for (int i = 0; i < _blasts.Length; i++)
        {
            ref Blast blast = ref _blasts[i];
            blast.Live = true;
            blast.LifeTime = 30f;
            // Next(8) yields 0..7, so the scale runs from 1.0 to 1.7.
            blast.Scale = (MuGame.Random.Next(8) + 10) * 0.1f;
            // The offset is X 200..299, Y -50..49, and 300..799 above the ground point.
            blast.Position = point + new Vector3((MuGame.Random.Next(100) + 200) * 1f,
                (MuGame.Random.Next(100) - 50) * 1f, (MuGame.Random.Next(500) + 300) * 1f);
            // Straight down by 50..99 per tick unit, then rotated by BlastAngle so the fall is
            // slanted.
            blast.Step = SourceJointMath.Rotate(new Vector3(0f, 0f, -50f - MuGame.Random.Next(50)), BlastAngle);
            blast.Trail = new SourceTrail(tails);
            // Seeds the trail with the start point so the first draw already has a head.
            blast.Trail.Push(blast.Position, _trailRight, _trailUp, 100f);
        }
    }

    protected override void OnTick(float factor)
    {
        for (int i = 0; i < _blasts.Length; i++)
        {
            ref Blast blast = ref _blasts[i];
            if (!blast.Live)
                continue;

            float ground = TerrainHeight(blast.Position);
            // The check runs before this tick's move, so the bomb lands on the tick after it has
            // passed below the terrain, clamped at that position.
            if (blast.Position.Z < ground)
            {
                // The bomb lands: stones, a ring and a burst spawn where it fell.
                blast.Position.Z = ground;
                for (int j = 0; j < 6; j++)
                    _stones.Spawn(blast.Position, BlastAngle, Vector3.One);
                // Ring and explosion sit 80 units above the impact point.
                var at = blast.Position + new Vector3(0f, 0f, 80f);
                // Rings and explosions use the slot of the bomb that spawned them.
                _rings[i] = new Burst { Live = true, Position = at, LifeTime = 20f };
                _explosions[i] = new Burst { Live = true, Position = at, LifeTime = 20f };
                SoundController.Instance.PlayBuffer(ExplosionSound);
                blast.Live = false;
                continue;
            }

            blast.Frame += ModelVelocity * factor;
            blast.Position += blast.Step * factor;
            blast.Trail.Push(blast.Position, _trailRight, _trailUp, 100f);
            // A bomb that never reaches the ground expires after 30 units and produces no stones,
            // ring or explosion.
            blast.LifeTime -= factor;
            if (blast.LifeTime <= 0f)
                blast.Live = false;
        }

        for (int i = 0; i < 2; i++)
        {
            Age(ref _rings[i], factor);
            Age(ref _explosions[i], factor);
        }

        // World may be null, and a null terrain is passed on to the stone pool.
        _stones.Move(factor, World?.Terrain);
    }

    /// <summary>
    /// Counts a burst down and clears it once its life reaches zero; dead bursts are left
    /// untouched.
    /// </summary>
    private static void Age(ref Burst burst, float factor)
    {
        if (!burst.Live)
            return;
        burst.LifeTime -= factor;
        if (burst.LifeTime <= 0f)
            burst.Live = false;
    }

    protected override bool HasActiveContent()
    {
        for (int i = 0; i < 2; i++)
        {
            if (_blasts[i].Live || _rings[i].Live || _explosions[i].Live)
                return true;
        }
        // Stones can outlive every bomb and burst, and they keep the effect active on their own.
        return _stones.HasLive;
    }

    protected override void OnDraw()
    {
        TerrainControl terrain = World?.Terrain;

        // Begin can fail, and End is called only when it succeeded.
        if (Batch.Begin(_trailTexture, Blendings.OneOneAdditive,
                DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < _blasts.Length; i++)
            {
                ref Blast blast = ref _blasts[i];
                if (blast.Live)
                {
                    Batch.AddTrail(blast.Trail, SourceQuadBatch.TrailFaces.Both,
                        Vector3.One, SourceQuadBatch.TrailShade.Flat, blast.Trail.MaxTails - 1);
                }
            }
            Batch.End();
        }

        if (_blastModel is not null)
        {
            for (int i = 0; i < _blasts.Length; i++)
            {
                ref Blast blast = ref _blasts[i];
                if (!blast.Live)
                    continue;
                // One shared model serves both bombs, so its time and update must be set again
                // before each instance is drawn.
                _blastModel.SetAnimationTime(blast.Frame);
                _blastModel.Update(LastGameTime);
                // Without a terrain, the bomb is lit with plain white.
                Vector3 light = terrain?.EvaluateTerrainLight(blast.Position.X, blast.Position.Y) ?? Vector3.One;
                // The bomb keeps its fixed 20-degree angle.
                _blastModel.DrawInstance(blast.Position,
                    new Vector3(0f, MathHelper.ToRadians(BlastAngle.Y), 0f), blast.Scale, light);
            }
        }

        _stones.DrawModels(LastGameTime, terrain);

        if (Batch.Begin(_ringTexture, Blendings.OneOneAdditive,
                DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < 2; i++)
            {
                ref Burst ring = ref _rings[i];
                if (!ring.Live)
                    continue;
                // The size pulses with remaining life: at 20 the sine of 200° gives about 0.97, at
                // 15 it gives 3.5, and at 10 it gives about 4.95. The color LifeTime/5 fades from
                // 4 toward 0.
                float size = MathF.Sin(ring.LifeTime * 10f * MathF.PI / 180f) * 3f + 2f;
                Batch.AddSprite(ring.Position, size, new Vector3(ring.LifeTime / 5f));
            }
            Batch.End();
        }

        // The null check matters because the texture's width and height are read for the sprite
        // size.
        if (_explosionTexture is not null
            && Batch.Begin(_explosionTexture, Blendings.OneOneAdditive,
                DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (int i = 0; i < 2; i++)
            {
                ref Burst burst = ref _explosions[i];
                if (!burst.Live)
                    continue;
                // One stage lasts 2 life units, so LifeTime 20 gives stage 0 and values just above
                // 0 give stage 9. The sheet is a 4x4 grid: stage % 4 picks the column and stage /
                // 4 picks the row. For example, stage 5 maps to u 0.255 and v 0.255, inset by
                // 0.005 with a 0.24 cell size.
                int stage = (int)((20f - burst.LifeTime) / 2f);
                Batch.AddSpriteRegion(burst.Position, _explosionTexture.Width, _explosionTexture.Height,
                    Vector3.One, 0f, (stage % 4) * 0.25f + 0.005f, (stage / 4) * 0.25f + 0.005f, 0.24f, 0.24f);
            }
            Batch.End();
        }

        _stones.DrawFires(Batch);
    }

    protected override void DisposeEffect()
    {
        _blastModel?.Dispose();
        _stones.Dispose();
    }

    /// <summary>
    /// One falling bomb. Frame accumulates animation time, and LifeTime counts down from 30.
    /// </summary>
    private struct Blast
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Step;
        public float Scale;
        public float LifeTime;
        public float Frame;
        public SourceTrail Trail;
    }

    /// <summary>
    /// A ring or explosion that lives for 20 units from the impact, placed 80 units above it.
    /// </summary>
    private struct Burst
    {
        public bool Live;
        public Vector3 Position;
        public float LifeTime;
    }
}
