/*
 * Plays a recovery visual centred on the target: nineteen LevelUpFlare objects added to the world,
 * a spinning ground decal drawn three times, a summoned model, ember glows spawned at bone
 * positions, and, only for a remote caster, an impact flash above the caster. OnStart captures the
 * target's position and gives each part its own lifetime. OnTick counts those lifetimes down by
 * factor while updating scales, angles and light. OnDraw renders only the parts whose lifetime is
 * positive, plus any live glows. HasActiveContent keeps the effect alive while any lifetime is
 * positive or any glow is live, and DisposeEffect releases the loaded model.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Client.Main.Controls;
using Client.Main.Controllers;

namespace Client.Main.Objects.Effects
{
    /// <summary>
    /// Visual effect for the recovery skill: ground decals, a summoned model, embers and an impact flash.
    /// </summary>
    internal sealed class RecoveryEffect : SourceSkillEffectBase
    {
        private const string SummonModelPath = "Skill/nightmaresum.bmd";
        private const string TwlightTexturePath = "Skill/twlighthik01.jpg";
        private const string LightTexturePath = "Effect/flare01.jpg";
        private const string ImpactTexturePath = "Effect/Impack03.jpg";
        private const string ShinyTexturePath = "Effect/Shiny02.jpg";
        private const string OroraTexturePath = "Effect/hikorora.jpg";

        /// <summary>
        /// Tints the ground decals and is also the summon model's starting light, which OnTick then
        /// scales.
        /// </summary>
        private static readonly Vector3 GroundLight = new(0.3f, 0.2f, 0.1f);
        private static readonly Vector3 EmberLight = new(0.9f, 0.4f, 0.1f);

        /// <summary>
        /// Animation frames advanced per tick at factor 1; this drives the model because its own
        /// AnimationSpeed is set to 0.
        /// </summary>
        private const float ModelVelocity = 0.3f;

        private readonly WalkerObject _target;
        /// <summary>
        /// Only decides whether the impact flash runs; nothing else depends on it.
        /// </summary>
        private readonly bool _remoteCaster;

        private SourceModelRenderer? _summonModel;
        private Texture2D? _twlightTexture;
        private Texture2D? _lightTexture;
        private Texture2D? _impactTexture;
        private Texture2D? _shinyTexture;
        private Texture2D? _ororaTexture;

        private Vector3 _center;
        private float _twlightScale;
        private float _twlightLifeTime;
        private float _summonLifeTime;
        private Vector3 _summonLight;
        private float _summonAngle;
        private float _summonFrame;
        private float _emberLifeTime;
        private float _impactLifeTime;
        private float _impactScale;
        private float _impactAlpha;

        /// <summary>
        /// The impact is positioned from this object's current transform at draw time, so the flash
        /// follows the caster as it moves.
        /// </summary>
        private readonly WalkerObject _casterForImpact;
        /// <summary>
        /// Pool of ember glows; SpawnGlow drops a spawn when every slot is live.
        /// </summary>
        private readonly Glow[] _glows = new Glow[128];
        /// <summary>
        /// Picked once in OnStart, so embers keep spawning at those points even after the target's
        /// bones move.
        /// </summary>
        private readonly Vector3[] _embers = new Vector3[2];
        private readonly float[] _twlightAngle = new float[3];

        /// <summary>
        /// The base class is given the target, not the caster, so the effect is tied to whoever is
        /// being healed.
        /// </summary>
        public RecoveryEffect(WalkerObject caster, WalkerObject target, bool remoteCaster)
            : base(target, 0f, 0f, 256)
        {
            _target = target;
            _remoteCaster = remoteCaster;
            _casterForImpact = caster;
        }

        protected override async Task LoadEffectContent()
        {
            _twlightTexture = await LoadTexture(TwlightTexturePath);
            _lightTexture = await LoadTexture(LightTexturePath);
            _impactTexture = await LoadTexture(ImpactTexturePath);
            _shinyTexture = await LoadTexture(ShinyTexturePath);
            _ororaTexture = await LoadTexture(OroraTexturePath);
            _summonModel = await LoadModel(SummonModelPath);
            if (_summonModel != null)
            {
                // With AnimationSpeed at 0, the frame comes only from _summonFrame through
                // SetAnimationTime in OnDraw.
                _summonModel.AnimationSpeed = 0f;
                _summonModel.UseNormalBlend();
            }
        }

        protected override void OnStart()
        {
            // Captured once: the decals and the model stay at this spot even if the target walks
            // away.
            _center = _target.WorldPosition.Translation;

            // Spawn 19 LevelUpFlare decals with subAngle = j for j=0..18.
            for (int j = 0; j < 19; j++)
            {
                // The flares live on as world objects; this effect keeps no reference to them, so
                // HasActiveContent does not wait for them.
                var flare = new LevelUpFlare(_center, skillId: 47, subAngle: j, default(Vector3));
                World?.Objects.Add(flare);
                flare.Load();
            }

            _summonLifeTime = 60f;
            _summonLight = GroundLight;
            // The model starts at the target's yaw plus a random 0..359 degrees and then turns 1
            // degree per tick.
            _summonAngle = MathHelper.ToDegrees(_target.Angle.Z) + MuGame.Random.Next(360);

            // The scale of 8 shrinks by 0.1 per tick, so at factor 1 it reaches 0 just as the
            // 80-tick life ends.
            _twlightLifeTime = 80f;
            _twlightScale = 8f;
            float yawDeg = MathHelper.ToDegrees(_target.Angle.Z);
            for (int j = 0; j < 3; j++) _twlightAngle[j] = yawDeg;

            _emberLifeTime = 60f;
            for (int j = 0; j < 2; j++) _embers[j] = RandomBonePosition();

            if (_remoteCaster)
            {
                _impactLifeTime = 80f;
                _impactScale = 0f;
                _impactAlpha = 1f;
            }
        }

        /// <summary>
        /// For a player with bone transforms, one bone is chosen at random and its translation is
        /// moved into world space by the player's WorldPosition. In every other case the captured
        /// centre is returned.
        /// </summary>
        private Vector3 RandomBonePosition()
        {
            if (_target is PlayerObject player)
            {
                var transforms = player.GetBoneTransforms();
                if (transforms != null && transforms.Length > 0)
                {
                    return Vector3.Transform(
                        transforms[MuGame.Random.Next(transforms.Length)].Translation,
                        player.WorldPosition);
                }
            }

            return _center;
        }

        protected override void OnTick(float factor)
        {
            // Summon ground decal: Light *= lifeTime >= 30 ? 1.03 : 0.9259259; angle += 1; animFrame += velocity.
            if (_summonLifeTime > 0f)
            {
                // Raising the rate to the power of factor keeps the change frame-rate independent.
                // At factor 1 the light grows 3% per tick for the 31 ticks with life 60 to 30,
                // about 2.5 times, and then shrinks by 1/1.08 per tick for the remaining 29.
                _summonLight *= MathF.Pow(_summonLifeTime >= 30f ? 1.03f : 0.9259259f, factor);
                _summonAngle += 1f * factor;
                _summonFrame += ModelVelocity * factor;
                _summonLifeTime -= factor;
            }

            // Twlight decal: scale -= 0.1; angle[0] += 10, [1] += 5, [2] += 15.
            if (_twlightLifeTime > 0f)
            {
                _twlightScale = MathF.Max(0f, _twlightScale - 0.1f * factor);
                _twlightAngle[0] += 10f * factor;
                _twlightAngle[1] += 5f * factor;
                _twlightAngle[2] += 15f * factor;
                _twlightLifeTime -= factor;
            }

            // Ember glow particles (Scale = 3.5 + rand(-10..9)*0.1).
            if (_emberLifeTime > 0f)
            {
                for (int j = 0; j < 2; j++)
                {
                    // Each of the two points gets a glow when FpsCheck passes, with scale 2.5 to
                    // 4.4.
                    if (FpsCheck(1, factor))
                        SpawnGlow(_embers[j], 3.5f + (MuGame.Random.Next(20) - 10) * 0.1f);
                }
                _emberLifeTime -= factor;
            }

            // Glows only age here; they never move, so each one stays where it spawned for its
            // 50-unit life.
            for (int i = 0; i < _glows.Length; i++)
            {
                ref var g = ref _glows[i];
                if (!g.Live) continue;
                g.LifeTime -= factor;
                if (g.LifeTime <= 0f) g.Live = false;
            }

            if (_impactLifeTime > 0f)
            {
                // The scale rises 0.1 per tick to 2, then 0.02 per tick to 2.4, then snaps back to
                // 2, so it keeps cycling between 2 and 2.4 until the life ends.
                if (_impactScale < 2f) _impactScale += 0.1f * factor;
                else if (_impactScale < 2.4f) _impactScale += 0.02f * factor;
                else _impactScale = 2f;

                // Alpha stays at 1 until 40 units of life remain, then drops 0.1 per tick;
                // DrawImpact clamps negative values to 0.
                if (_impactLifeTime <= 40f) _impactAlpha -= 0.1f * factor;
                _impactLifeTime -= factor;
            }
        }

        /// <summary>
        /// Takes the first free slot and overwrites it whole with a 50-unit life; only one glow is
        /// placed per call.
        /// </summary>
        private void SpawnGlow(Vector3 position, float scale)
        {
            for (int i = 0; i < _glows.Length; i++)
            {
                ref var g = ref _glows[i];
                if (g.Live) continue;
                g = new Glow { Live = true, Position = position, Scale = scale, LifeTime = 50f };
                return;
            }
        }

        protected override bool HasActiveContent()
        {
            if (_summonLifeTime > 0f || _twlightLifeTime > 0f || _emberLifeTime > 0f || _impactLifeTime > 0f)
                return true;

            for (int i = 0; i < _glows.Length; i++)
            {
                if (_glows[i].Live) return true;
            }

            return false;
        }

        protected override void OnDraw()
        {
            // World can be null, in which case a null terrain is passed to the decal and the model
            // falls back to full light.
            var terrain = World?.Terrain;

            if (_twlightLifeTime > 0f && Batch.Begin(_twlightTexture!, Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (int j = 0; j < 3; j++)
                {
                    // All three layers share the centre and scale and differ only in spin speed;
                    // the angle is negated before drawing.
                    Batch.AddTerrainDecal(terrain, _center.X, _center.Y, _twlightScale, _twlightScale,
                        GroundLight, -_twlightAngle[j], 1f, 5.0f);
                }
                Batch.End();
            }

            // Summon model at scale 0.7.
            if (_summonLifeTime > 0f && _summonModel != null)
            {
                // The frame is set before Update so the pose for this draw comes from
                // _summonFrame.
                _summonModel.SetAnimationTime(_summonFrame);
                _summonModel.Update(LastGameTime);
                Vector3 terrainLight = terrain?.EvaluateTerrainLight(_center.X, _center.Y) ?? Vector3.One;
                _summonModel.DrawInstance(_center, new Vector3(0f, 0f, MathHelper.ToRadians(_summonAngle)), 0.7f, terrainLight * _summonLight);
            }

            if (Batch.Begin(_lightTexture!, Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (int i = 0; i < _glows.Length; i++)
                {
                    ref var g = ref _glows[i];
                    if (g.Live)
                        Batch.AddSprite(g.Position, g.Scale, EmberLight, rotationDegrees: 0f);
                }
                Batch.End();
            }

            if (_impactLifeTime > 0f)
            {
                DrawImpact();
            }
        }

        private void DrawImpact()
        {
            // The shown size mirrors the 2.2 to 2.4 range back down: 2.1 stays 2.1, while 2.3
            // becomes 2.1 and 2.4 becomes 2.0. Together with the cycle in OnTick, this makes the
            // flash pulse between 2.0 and 2.2.
            float vScale = _impactScale < 2f ? _impactScale
                : _impactScale >= 2.2f ? 2.2f - (_impactScale - 2.2f)
                : _impactScale;

            var light = new Vector3(0.7f, 0.6f, 0f) * MathF.Max(_impactAlpha, 0f);

            // Drawn at the caster world position plus a small local offset.
            var angleVec = new Vector3(0f, 0f, MathHelper.ToDegrees(_casterForImpact.Angle.Z));
            // A local offset of (-10, -30, 0) is rotated by the caster's yaw and added to its
            // position, then the point is raised 130 units.
            var position = _casterForImpact.WorldPosition.Translation
                           + SourceJointMath.Rotate(new Vector3(-10f, -30f, 0f), angleVec);
            position.Z += 130f;

            // Shiny / Orora use worldTime * 0.08 as angle.
            float baseAngleDeg = (float)(FPSCounter.Instance.WorldTime * 0.08);

            if (Batch.Begin(_impactTexture!, Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                Batch.AddSprite(position, vScale, light, rotationDegrees: 0f);
                Batch.End();
            }

            if (Batch.Begin(_shinyTexture!, Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                Batch.AddSprite(position, vScale, light, rotationDegrees: -baseAngleDeg);
                Batch.End();
            }

            // The orora layer appears only once the scale passes 1, and a second, counter-rotating
            // copy is added above 2.
            if (_impactScale > 1f && Batch.Begin(_ororaTexture!, Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                Batch.AddSprite(position, vScale, light, rotationDegrees: -baseAngleDeg);
                if (_impactScale > 2f) Batch.AddSprite(position, vScale, light, rotationDegrees: +baseAngleDeg);
                Batch.End();
            }
        }

        protected override void DisposeEffect()
        {
            _summonModel?.Dispose();
        }

        /// <summary>
        /// Held by value in the pool; every update goes through a ref to the slot.
        /// </summary>
        private struct Glow
        {
            public bool Live;
            public Vector3 Position;
            public float Scale;
            public float LifeTime;
        }
    }
}
