/*
 * Plays a hell-fire skill effect at the spot where the caster stood when it started. A circle
 * model and a light model fade on their own timers, stones rise from random points around that
 * spot, and fire sprites stream from random bones of a player caster while it performs the
 * PlayerSkillHell action. Stones and fires live in fixed pools of structs whose Live flag marks a
 * used slot; each spawn takes the first free slot and is dropped when none is free. OnTick
 * advances timers and particle motion, and OnDraw renders from that same state.
 */
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

internal sealed class HellFireEffect : SourceSkillEffectBase
{
    private const string CircleModelPath = "Skill/Circle01.bmd";
    private const string LightModelPath = "Skill/Circle02.bmd";
    private const string SoundPath = "Sound/sHellFire.wav";
    private const int SkillId = 10;
    private const float ReleaseDelaySeconds = 0.56f;
    private const float ModelVelocity = 0.3f;
    private const float EffectScale = 0.9f;

    /// <summary>
    /// Indexed in step with _stoneRenderers, so Stone.Model (0 or 1) picks both the file and its
    /// renderer.
    /// </summary>
    private static readonly string[] StonePaths = { "Skill/Stone01.bmd", "Skill/Stone02.bmd" };

    private Texture2D _fireTexture;
    private SourceModelRenderer _circleModel;
    private SourceModelRenderer _lightModel;

    private Vector3 _position;
    private Vector3 _angle;
    private float _circleLifeTime;
    private float _lightLifeTime;
    private float _frame;
    private float _stoneFrame;

    /// <summary>
    /// The pool sizes cap how many stones (32) and fires (256) can be live at once.
    /// </summary>
    private readonly Stone[] _stones = new Stone[32];
    private readonly Fire[] _fires = new Fire[256];
    /// <summary>
    /// An entry stays null when its stone model fails to load, and OnDraw then skips stones of that
    /// kind.
    /// </summary>
    private readonly SourceModelRenderer[] _stoneRenderers = new SourceModelRenderer[2];

    public HellFireEffect(WalkerObject caster)
        : base(caster, 5f, ReleaseDelaySeconds, 16)
    {
    }

    protected override async Task LoadEffectContent()
    {
        _fireTexture = await LoadTexture("Effect/Fire01.jpg");
        _circleModel = await LoadModel(CircleModelPath, 0, -1);
        _lightModel = await LoadModel(LightModelPath, 0, -1);

        if (_circleModel != null)
        {
            _circleModel.AnimationSpeed = 0f;
            _circleModel.UseNormalBlend();
        }

        if (_lightModel != null)
        {
            _lightModel.AnimationSpeed = 0f;
            _lightModel.UseNormalBlend();
        }

        for (var i = 0; i < StonePaths.Length; i++)
        {
            var model = await LoadModel(StonePaths[i], -1, -1);
            if (model == null)
            {
                continue;
            }

            model.AnimationSpeed = 0f;
            model.UseNormalBlend();
            _stoneRenderers[i] = model;
        }
    }

    protected override void OnStart()
    {
        // Position and yaw are captured once, so the circle, light and stones stay put if the
        // caster moves; fires follow the caster's live bones instead.
        _position = CasterPosition;
        _angle = new Vector3(0f, 0f, CasterYawDegrees);
        // Lifetimes count down in factor units; the circle outlasts the light by 5, and only the
        // light timer gates stone spawning and camera shake.
        _circleLifeTime = 45f;
        _lightLifeTime = 40f;
        PlayUnmappedSound(SkillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        // _frame sets the animation time of both the circle and the light model.
        _frame += ModelVelocity * factor;
        // Only a PlayerObject in the PlayerSkillHell action emits fires, and emission stops as
        // soon as its action changes.
        if (Caster is PlayerObject player
            && player.CurrentAction == Models.PlayerAction.PlayerSkillHell
            && FpsCheck(1, factor))
        {
            EmitBoneFires(player);
        }

        // Fires move after this tick's emission, so new fires take their first step in the same
        // tick.
        MoveFires(factor);

        if (_lightLifeTime > 0f && FpsCheck(4, factor) && FpsCheck(1, factor))
        {
            // The offset is 0 to 299 units along Y, turned by a random Z angle from 0 to 359,
            // scattering stones around the stored position.
            var rotated = SourceJointMath.Rotate(
                new Vector3(0f, MuGame.Random.Next(300), 0f),
                new Vector3(0f, 0f, MuGame.Random.Next(360)));
            SpawnStone(_position + rotated);
        }

        if (_lightLifeTime > 0f)
        {
            // Next(6) - 6 gives -6 to -1, so the shake value is between -0.6 and -0.1.
            Camera.Instance.SetEarthQuake((MuGame.Random.Next(6) - 6) * 0.1f);
        }

        // Timers drop after the spawn checks, so a tick that starts with time left can still spawn
        // a stone and shake the camera.
        _circleLifeTime -= factor;
        _lightLifeTime -= factor;

        var hasLiveStone = false;
        for (var i = 0; i < _stones.Length; i++)
        {
            ref var stone = ref _stones[i];
            if (!stone.Live)
            {
                continue;
            }

            hasLiveStone = true;
            // Gravity starts at 8 to 23 and grows by 0.5 per unit, so stones only move upward and
            // speed up; gravity 10 at factor 1 lifts Z by 10, then by 10.5.
            stone.Position.Z += stone.Gravity * factor;
            stone.Gravity += 0.5f * factor;
            stone.LifeTime -= factor;
            if (stone.LifeTime <= 0f)
            {
                stone.Live = false;
            }
        }

        // _stoneFrame is shared by every stone and advances only while at least one stone is live.
        if (hasLiveStone)
        {
            _stoneFrame += ModelVelocity * factor;
        }
    }

    private void EmitBoneFires(PlayerObject player)
    {
        var model = player.Model;
        var boneTransforms = player.GetBoneTransforms();
        if (model?.Bones == null || boneTransforms == null || boneTransforms.Length == 0)
        {
            return;
        }

        var worldPosition = player.WorldPosition;
        // Taking the smaller length keeps the random index valid for both the model's bones and
        // the transform array.
        var boneCount = Math.Min(model.Bones.Length, boneTransforms.Length);
        // Each call tries to emit ten fires, each at a randomly chosen bone. Once all 256 slots
        // are live, the rest of that call's fires are dropped.
        for (var i = 0; i < 10; i++)
        {
            // Transforming the bone's translation by the player's world matrix gives the world
            // point where the fire is born.
            var worldBone = Vector3.Transform(boneTransforms[MuGame.Random.Next(boneCount)].Translation, worldPosition);
            for (var fireIndex = 0; fireIndex < _fires.Length; fireIndex++)
            {
                ref var fire = ref _fires[fireIndex];
                if (fire.Live)
                {
                    continue;
                }

                fire.Live = true;
                fire.Position = worldBone;
                fire.LifeTime = 24f;
                fire.Gravity = 0f;
                // Speed is 3.2 to 4.7 units per factor along negative Y, rotated by the caster's
                // yaw at the moment of emission.
                fire.Velocity = SourceJointMath.Rotate(
                    new Vector3(0f, -(MuGame.Random.Next(16) + 32) * 0.1f, 0f),
                    new Vector3(0f, 0f, CasterYawDegrees));
                // Next(64) + 128 is 128 to 191, so scale starts between 1.28 and 1.91.
                fire.Scale = (MuGame.Random.Next(64) + 128) * 0.01f;
                break;
            }
        }
    }

    private void MoveFires(float factor)
    {
        for (var i = 0; i < _fires.Length; i++)
        {
            ref var fire = ref _fires[i];
            if (!fire.Live)
            {
                continue;
            }

            fire.LifeTime -= factor;
            if (fire.LifeTime <= 0f)
            {
                fire.Live = false;
                continue;
            }

            // Over the 24-unit life, scale shrinks by 0.96 (1.28 ends near 0.32), while rising
            // speed grows from 0 by 0.004 per unit and is multiplied by 10 when applied to Z.
            fire.Position += fire.Velocity * factor;
            fire.Gravity += 0.004f * factor;
            fire.Scale -= 0.04f * factor;
            fire.Position.Z += fire.Gravity * 10f * factor;
        }
    }

    private void SpawnStone(Vector3 position)
    {
        for (var i = 0; i < _stones.Length; i++)
        {
            ref var stone = ref _stones[i];
            if (stone.Live)
            {
                continue;
            }

            stone.Live = true;
            stone.Model = MuGame.Random.Next(2);
            stone.Position = position;
            stone.Angle = _angle;
            // Life is 32 to 47 units, scale 0.8 to 1.1, and upward speed 8 to 23.
            stone.LifeTime = MuGame.Random.Next(16) + 32;
            stone.Scale = (MuGame.Random.Next(4) + 8) * 0.1f;
            stone.Angle.Z = MuGame.Random.Next(360);
            stone.Gravity = MuGame.Random.Next(16) + 8;
            return;
        }
    }

    /// <summary>
    /// Stones and fires can outlive both model timers, so the pools are checked after the timers.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (_circleLifeTime > 0f || _lightLifeTime > 0f)
        {
            return true;
        }

        for (var i = 0; i < _stones.Length; i++)
        {
            if (_stones[i].Live)
            {
                return true;
            }
        }

        for (var i = 0; i < _fires.Length; i++)
        {
            if (_fires[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        DrawFires();

        var terrain = World?.Terrain;
        // The terrain light at the effect's center lights both models; with no world or terrain it
        // falls back to full white.
        var light = terrain?.EvaluateTerrainLight(_position.X, _position.Y) ?? Vector3.One;
        var modelAngle = new Vector3(0f, 0f, MathHelper.ToRadians(_angle.Z));
        var frameFactor = SourceJointMath.FrameFactor;

        if (_circleLifeTime > 0f && _circleModel != null)
        {
            // The circle value starts near 4.5 (life 45 × 0.1) and falls by 0.1 per unit of life.
            var alpha = _circleLifeTime + frameFactor;
            _circleModel.SetAnimationTime(_frame);
            _circleModel.Update(LastGameTime);
            // Quantize snaps the value to steps of 0.02, and the 0.003 floor keeps it above zero
            // as life runs out.
            _circleModel.DrawInstance(_position, modelAngle, EffectScale, light, MathF.Max(Quantize(alpha * 0.1f), 0.003f), 1f);
        }

        if (_lightLifeTime > 0f && _lightModel != null)
        {
            var alpha = _lightLifeTime + frameFactor;
            // From life 40 down to 30 the value ramps up as (40 - alpha) × 0.1, so 35 gives 0.5;
            // below 30 it is alpha × 0.1, so 20 gives 2.0.
            var modelAlpha = alpha >= 30f ? (40f - alpha) * 0.1f : alpha * 0.1f;
            // U scrolls with remaining life, so alpha 40 gives -0.4.
            _lightModel.ScrollU = -alpha * 0.01f;
            _lightModel.SetAnimationTime(_frame);
            _lightModel.Update(LastGameTime);
            _lightModel.DrawInstance(_position, modelAngle, EffectScale, light, MathF.Max(Quantize(modelAlpha), 0.003f), 1f);
        }

        for (var modelIndex = 0; modelIndex < _stoneRenderers.Length; modelIndex++)
        {
            var renderer = _stoneRenderers[modelIndex];
            if (renderer == null)
            {
                continue;
            }

            // Each renderer gets its animation time and Update once per draw, and only when it has
            // at least one live stone.
            var updated = false;
            for (var stoneIndex = 0; stoneIndex < _stones.Length; stoneIndex++)
            {
                ref var stone = ref _stones[stoneIndex];
                if (!stone.Live || stone.Model != modelIndex)
                {
                    continue;
                }

                if (!updated)
                {
                    renderer.SetAnimationTime(_stoneFrame);
                    renderer.Update(LastGameTime);
                    updated = true;
                }

                var stoneLight = terrain?.EvaluateTerrainLight(stone.Position.X, stone.Position.Y) ?? Vector3.One;
                renderer.DrawInstance(
                    stone.Position,
                    new Vector3(0f, 0f, MathHelper.ToRadians(stone.Angle.Z)),
                    stone.Scale,
                    stoneLight,
                    1f,
                    1f);
            }
        }
    }

    private void DrawFires()
    {
        // Fires use additive blending with depth read only; with no texture or a failed Begin, no
        // fire is drawn.
        if (_fireTexture == null
            || !Batch.Begin(_fireTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        for (var i = 0; i < _fires.Length; i++)
        {
            ref var fire = ref _fires[i];
            if (!fire.Live)
            {
                continue;
            }

            // Life starts at 24, so (23 - life) / 6 truncates to 0 near birth; life 11 gives 2 and
            // life 0.5 gives 3. The frame picks one of four quarter-width columns, matching the
            // width drawn at a quarter of the texture.
            var frame = (int)((23f - fire.LifeTime) / 6f);
            Batch.AddSpriteRegion(
                fire.Position,
                _fireTexture.Width * fire.Scale * 0.25f,
                _fireTexture.Height * fire.Scale,
                Vector3.One,
                0f,
                (frame % 4) * 0.25f,
                0f,
                0.25f,
                1f);
        }

        Batch.End();
    }

    private static float Quantize(float value)
    {
        // Rounds to the nearest 0.02: 0.437 × 50 = 21.85 rounds to 22, giving 0.44.
        return MathF.Round(value * 50f) / 50f;
    }

    protected override void DisposeEffect()
    {
        // Disposes the model renderers made in LoadEffectContent; null entries are skipped.
        _circleModel?.Dispose();
        _lightModel?.Dispose();
        _stoneRenderers[0]?.Dispose();
        _stoneRenderers[1]?.Dispose();
    }

    /// <summary>
    /// Gravity is upward speed, and LifeTime counts down in factor units from 24.
    /// </summary>
    private struct Fire
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Velocity;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }

    /// <summary>
    /// Model indexes _stoneRenderers; Angle keeps the stored effect angle except Z, which is
    /// randomized.
    /// </summary>
    private struct Stone
    {
        public bool Live;
        public int Model;
        public Vector3 Position;
        public Vector3 Angle;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }
}
