/*
 * Draws a fan of five glowing waves that sweep outward from the caster, with a pool of smoke
 * sprites trailing them. OnTick first waits until either the caster is a player in the
 * two-hand-sword attack action and an FpsCheck passes, or the wait timer reaches the stage
 * timeout. Release then fixes each wave's start position, yaw and per-tick step and plays the
 * sound. While _lifeTime is positive, each tick spawns smoke at every wave and advances it, and
 * MoveSmokes ages and moves the smoke pool on every tick. OnDraw renders from the same arrays, and
 * HasActiveContent keeps the effect alive until the waves expire and no smoke is live.
 */
using Client.Main.Controllers;
using Client.Main.Core.Utilities;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects
{
    /// <summary>
    /// Visual effect for skill 56 (power slash): five glowing waves fanning out from the caster.
    /// </summary>
    internal sealed class PowerSlashEffect : SourceSkillEffectBase
    {
        private const string ShinyTexturePath = "Effect/Shiny02.jpg";
        private const string LightTexturePath = "Effect/flare01.jpg";
        private const string SmokeTexturePath = "Effect/smoke01.jpg";
        private const string SoundPath = "Sound/sKnightSkill3.wav";
        private const int SkillId = 56;
        private const int WaveCount = 5;
        /// <summary>
        /// _waitSeconds grows by factor * 0.04 per tick, so at factor 1 this timeout is reached
        /// after 14 ticks (0.56 / 0.04).
        /// </summary>
        private const float StageTimeoutSeconds = 0.56f;

        private Texture2D? _shinyTexture;
        private Texture2D? _lightTexture;
        private Texture2D? _smokeTexture;

        private bool _released;
        private float _lifeTime;
        private float _waitSeconds;
        private Vector3 _glowLight;

        /// <summary>
        /// Filled by Release: each wave's position moves by its step times factor on every tick,
        /// and its yaw is handed to SpawnSmoke.
        /// </summary>
        private readonly Vector3[] _positions = new Vector3[WaveCount];
        private readonly Vector3[] _steps = new Vector3[WaveCount];
        private readonly float[] _yaws = new float[WaveCount];
        /// <summary>
        /// Fixed pool of smoke slots; SpawnSmoke takes the first slot that is not Live and drops
        /// the spawn when every slot is in use.
        /// </summary>
        private readonly Smoke[] _smokes = new Smoke[400];

        public PowerSlashEffect(WalkerObject caster)
            : base(caster, 0f, 0f, 512)
        {
        }

        protected override async Task LoadEffectContent()
        {
            _shinyTexture = await LoadTexture(ShinyTexturePath);
            _lightTexture = await LoadTexture(LightTexturePath);
            _smokeTexture = await LoadTexture(SmokeTexturePath);
        }

        protected override void OnStart()
        {
        }

        protected override void OnTick(float factor)
        {
            if (!_released)
            {
                _waitSeconds += factor * 0.04f;
                // Until this condition holds, the method returns early, so no wave moves and no
                // smoke is spawned or aged.
                if ((Caster is PlayerObject player
                     && player.CurrentAction == PlayerAction.PlayerAttackTwoHandSwordTwo
                     && FpsCheck(1, factor))
                    || _waitSeconds >= StageTimeoutSeconds)
                {
                    Release();
                }
                else
                {
                    return;
                }
            }

            if (_lifeTime > 0f)
            {
                // Base glow is 0.7 to 1.0. In the last 5 units of life it drops by 0.2 per missing
                // unit and is clamped at 0: for example, a base of 0.8 at _lifeTime 2 gives 0.8 -
                // 0.6 = 0.2.
                float glowScale = (MuGame.Random.Next(4) + 7) * 0.1f;
                if (_lifeTime < 5f)
                    glowScale = MathF.Max(0f, glowScale - (5f - _lifeTime) * 0.2f);

                // Kept in a field because OnDraw tints the flare sprites with it on the same
                // frame.
                _glowLight = new Vector3(glowScale * 0.3f, glowScale * 0.6f, glowScale);

                for (int wave = 0; wave < WaveCount; wave++)
                {
                    Vector3 angle = new(0f, 0f, _yaws[wave]);

                    for (int burst = 0; burst < 4; burst++)
                    {
                        // Each of the four bursts spawns a plain smoke only when two chained
                        // FpsCheck calls both pass.
                        if (FpsCheck(1, factor) && FpsCheck(1, factor))
                            SpawnSmoke(_positions[wave], angle, false, Vector3.One,
                                (MuGame.Random.Next(32) + 80) * 0.01f);
                    }

                    // The tinted smoke gets scale (80..111) * 0.015, about 1.2 to 1.67, and keeps
                    // it; plain smoke replaces its scale inside SpawnSmoke.
                    if (FpsCheck(1, factor) && FpsCheck(1, factor))
                        SpawnSmoke(_positions[wave], angle, true, _glowLight,
                            (MuGame.Random.Next(32) + 80) * 0.015f);

                    // The step is applied after spawning, so this tick's smoke appears where the
                    // wave was before it moved.
                    _positions[wave] += _steps[wave] * factor;
                }

                // _lifeTime starts at 20, so at factor 1 the waves travel for 20 ticks.
                _lifeTime -= factor;
            }

            MoveSmokes(factor);
        }

        private void Release()
        {
            _released = true;
            Vector3 position = CasterPosition;
            // Yaws run from -40 to +40 in steps of 20 around the caster's facing: a caster yaw of
            // 90 gives 50, 70, 90, 110 and 130.
            float baseYaw = CasterYawDegrees - 40f;

            for (int i = 0; i < WaveCount; i++)
            {
                _yaws[i] = baseYaw;
                _positions[i] = position;
                // Each step is (0, -60, 0) rotated by that wave's yaw, so every wave moves 60
                // units per tick at factor 1 along its own direction.
                _steps[i] = Joints.SourceJointMath.Rotate(new Vector3(0f, -60f, 0f), new Vector3(0f, 0f, baseYaw));
                baseYaw += 20f;
            }

            _lifeTime = 20f;
            SoundController.Instance.PlayBuffer(SoundPath);
        }

        /// <summary>
        /// Scans for the first free slot, fills it and returns; at most one smoke is created per
        /// call.
        /// </summary>
        private void SpawnSmoke(Vector3 position, Vector3 angle, bool sub11, Vector3 light, float scale)
        {
            for (int i = 0; i < _smokes.Length; i++)
            {
                ref Smoke smoke = ref _smokes[i];
                if (smoke.Live)
                    continue;

                smoke.Live = true;
                smoke.Sub11 = sub11;
                smoke.Position = position;
                smoke.Scale = scale;
                smoke.BaseLight = light;
                smoke.Light = light;
                // Only angle.Y is taken from the argument. Pitch is random in -45..44 and Z is
                // random in 0..359, so each smoke drifts in its own direction.
                smoke.Angle = new Vector3(MuGame.Random.Next(90) - 45f, angle.Y, MuGame.Random.Next(360));
                smoke.Velocity = new Vector3(0f, -(MuGame.Random.Next(8) + 40f), 0f);

                if (sub11)
                {
                    smoke.LifeTime = 50f;
                    // The tinted smoke is scattered by -32..31 on X and Y and raised by 32..95 on
                    // Z.
                    smoke.Position += new Vector3(
                        (MuGame.Random.Next(64) - 32f),
                        (MuGame.Random.Next(64) - 32f),
                        (MuGame.Random.Next(64) + 32f));
                    smoke.Rotation = MuGame.Random.Next(360);
                }
                else
                {
                    smoke.LifeTime = 10f;
                    // The scale argument is overwritten here with its own random value of 0.80 to
                    // 1.11.
                    smoke.Scale = (MuGame.Random.Next(32) + 80) * 0.01f;
                    smoke.Rotation = 0f;
                }

                return;
            }
        }

        private void MoveSmokes(float factor)
        {
            for (int i = 0; i < _smokes.Length; i++)
            {
                ref Smoke smoke = ref _smokes[i];
                if (!smoke.Live)
                    continue;

                smoke.LifeTime -= factor;
                if (smoke.LifeTime <= 0f)
                {
                    smoke.Live = false;
                    continue;
                }

                // Velocity is rotated by the smoke's Angle. Its damping by 0.4 is applied per tick
                // regardless of factor, so a speed of 40 falls to 2.56 after three ticks.
                smoke.Position += Joints.SourceJointMath.Rotate(smoke.Velocity, smoke.Angle) * factor;
                smoke.Velocity *= 0.4f;

                if (smoke.Sub11)
                {
                    // Fades linearly from BaseLight to zero over the 50-unit life.
                    smoke.Light = smoke.BaseLight * (smoke.LifeTime / 50f);
                    smoke.Scale += factor * 0.05f;
                }
                else
                {
                    // LifeTime starts at 10, so after one tick at factor 1 the fade is 9 / 8 =
                    // 1.125; plain smoke starts above full brightness and dims below 1 once
                    // LifeTime is under 8.
                    float fade = smoke.LifeTime / 8f;
                    smoke.Light = new Vector3(fade * 0.8f, fade * 0.8f, fade);
                    smoke.Scale += factor * 0.1f;
                }
            }
        }

        /// <summary>
        /// The effect stays alive while still waiting for release, while the waves run, and while
        /// any smoke slot is live.
        /// </summary>
        protected override bool HasActiveContent()
        {
            if (!_released || _lifeTime > 0f)
                return true;

            for (int i = 0; i < _smokes.Length; i++)
            {
                if (_smokes[i].Live) return true;
            }

            return false;
        }

        /// <summary>
        /// Wave sprites draw only while _lifeTime is positive: two shiny sprites per wave with
        /// fresh random rotations each frame, then one large flare tinted by _glowLight, all 50
        /// units above the wave. Live smoke draws after them.
        /// </summary>
        protected override void OnDraw()
        {
            if (_lifeTime > 0f && Batch.Begin(_shinyTexture!, Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (int i = 0; i < WaveCount; i++)
                {
                    Vector3 position = _positions[i] + Vector3.UnitZ * 50f;
                    Batch.AddSprite(position, 1.5f, Vector3.One, MuGame.Random.Next(360));
                    Batch.AddSprite(position, 1.5f, Vector3.One, MuGame.Random.Next(360));
                }

                Batch.End();
            }

            if (_lifeTime > 0f && Batch.Begin(_lightTexture!, Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (int i = 0; i < WaveCount; i++)
                    Batch.AddSprite(_positions[i] + Vector3.UnitZ * 50f, 3.5f, _glowLight, MuGame.Random.Next(360));

                Batch.End();
            }

            if (Batch.Begin(_smokeTexture!, Blendings.OneOneAdditive,
                    DepthStencilState.DepthRead, SamplerState.LinearClamp))
            {
                for (int i = 0; i < _smokes.Length; i++)
                {
                    ref Smoke smoke = ref _smokes[i];
                    if (smoke.Live)
                        Batch.AddSprite(smoke.Position, smoke.Scale, smoke.Light, smoke.Rotation);
                }

                Batch.End();
            }
        }

        /// <summary>
        /// Stored by value in an array, so every update goes through a ref to the slot.
        /// </summary>
        private struct Smoke
        {
            public bool Live;
            public bool Sub11;
            public Vector3 Position;
            public Vector3 Angle;
            public Vector3 Velocity;
            public Vector3 Light;
            public Vector3 BaseLight;
            public float Scale;
            public float Rotation;
            public float LifeTime;
        }
    }
}
