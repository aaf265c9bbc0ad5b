/*
 * Plays a nova-release burst. OnStart fixes the position at the caster and starts a 45-unit circle
 * timer. OnTick emits rings of spirits from a point 100 units above that position while the timer
 * is above a stage-dependent threshold, then moves, fades and ages every live spirit. OnDraw
 * renders tailed spirits as trails and every live spirit as a light sprite. Spirits sit in a fixed
 * pool of 1024 reused structs, and HasActiveContent keeps the effect alive until the timer has run
 * out and no spirit is live.
 */
using System;
using System.Threading.Tasks;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

internal sealed class NovaReleaseEffect : SourceSkillEffectBase
{
    private const string SpiritTexturePath = "Effect/JointSpirit01.jpg";
    private const string LightTexturePath = "Effect/flare01.jpg";
    private const string SoundPath = "Sound/eHellFire2_2.wav";
    private const float ReleaseDelaySeconds = 0.56f;
    private readonly byte _stage;
    /// <summary>
    /// A spawn takes the first slot whose Live is false and is dropped silently when all 1024 are
    /// live, so the array length caps how many spirits exist at once.
    /// </summary>
    private readonly Spirit[] _spirits = new Spirit[1024];
    private Texture2D _spiritTexture;
    private Texture2D _lightTexture;
    private Vector3 _position;
    private float _circleLifeTime;

    public NovaReleaseEffect(WalkerObject caster, byte stage)
        : base(caster, 14f, ReleaseDelaySeconds, 1024 * 2)
    {
        this._stage = stage;
    }

    protected override async Task LoadEffectContent()
    {
        this._spiritTexture = await LoadTexture(SpiritTexturePath);
        this._lightTexture = await LoadTexture(LightTexturePath);
    }

    protected override void OnStart()
    {
        this._position = this.CasterPosition;
        this._circleLifeTime = 45f;
        SoundController.Instance.PlayBuffer(SoundPath);
    }

    protected override void OnTick(float factor)
    {
        if (this._circleLifeTime > 0f)
        {
            // A higher stage lowers the threshold and lengthens emission: with factor 1, stage 0
            // emits only at timer 45, while stage 4 gives threshold 40 and emits at 45, 44, 43, 42
            // and 41.
            var activeLifeTime = 44f - this._stage;
            if (this._circleLifeTime > activeLifeTime)
            {
                var origin = this._position + new Vector3(0f, 0f, 100f);
                // True when the timer's integer part is one above the threshold's; in the stage 4
                // example that is the tick at 41, which also adds the evenly spaced ring.
                var finalTick = (int)this._circleLifeTime == (int)activeLifeTime + 1;
                // Subtype 6 spirits get yaw i times a random 10 to 19 degrees, so they spread
                // unevenly; the final-tick subtype 7 spirits sit exactly 10 degrees apart, 36 of
                // them covering the full circle.
                for (var i = 0; i < 36; i++)
                {
                    if (FpsCheck(1, factor))
                    {
                        SpawnSpirit(origin, new Vector3(-10f, 0f, i * (10f + MuGame.Random.Next(10))), 6);
                    }

                    if (finalTick && FpsCheck(1, factor))
                    {
                        SpawnSpirit(origin, new Vector3(-10f, 0f, i * 10f), 7);
                    }
                }
            }

            this._circleLifeTime -= factor;
        }

        // 0.5 + 0.5 * 2/3 is about 0.833; raising it to the factor keeps the fade per unit of time
        // the same whatever the frame length.
        var lightDecay = MathF.Pow(0.5f + .5f * 2f / 3f, factor);
        for (var i = 0; i < this._spirits.Length; i++)
        {
            ref var spirit = ref this._spirits[i];
            if (!spirit.Live)
            {
                continue;
            }

            // Spirits travel against their Forward axis and speed up by 5 per unit of factor, so a
            // subtype 6 spirit moves 50, then 55, then 60 units on successive factor-1 ticks;
            // light fades only in the second half of the 20-unit life.
            spirit.Position += -spirit.Forward * (spirit.Velocity * factor);
            if (spirit.LifeTime < 10f)
            {
                spirit.Light *= lightDecay;
            }

            spirit.Velocity += factor * 5f;
            if (spirit.Tails)
            {
                spirit.Trail.Push(spirit.Position, spirit.Right, spirit.Up);
            }

            spirit.LifeTime -= factor;
            if (spirit.LifeTime < 0f)
            {
                spirit.Live = false;
            }
        }
    }

    private void SpawnSpirit(Vector3 position, Vector3 angle, int subType)
    {
        for (var i = 0; i < this._spirits.Length; i++)
        {
            ref var spirit = ref this._spirits[i];
            if (spirit.Live)
            {
                continue;
            }

            SourceJointMath.AngleBasis(angle, out spirit.Right, out spirit.Forward, out spirit.Up);
            spirit.Live = true;
            spirit.Position = position;
            spirit.Light = new Vector3(0.3f, 0.3f, 1f);
            spirit.LifeTime = 20f;
            // Subtype 7 starts slow at 10 and subtype 6 at 50; only subtype 6 can get a drawn
            // trail, with a chance of one in five.
            spirit.Velocity = subType == 7 ? 10f : 50f;
            spirit.Tails = subType == 6 && MuGame.Random.Next(5) == 0;
            var maximumTails = SourceJointMath.ScaledMaxTails(5);
            // The slot's trail is cleared and reused when its capacity still matches the scaled
            // maximum, otherwise replaced; its first point is the spawn position.
            if (spirit.Trail == null || spirit.Trail.MaxTails != maximumTails)
            {
                spirit.Trail = new SourceTrail(maximumTails);
            }
            else
            {
                spirit.Trail.Clear();
            }

            spirit.Trail.Push(position, spirit.Right, spirit.Up);
            return;
        }
    }

    protected override bool HasActiveContent()
    {
        if (this._circleLifeTime > 0f)
        {
            return true;
        }

        for (var i = 0; i < this._spirits.Length; i++)
        {
            if (this._spirits[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        if (Batch.Begin(this._spiritTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead))
        {
            for (var i = 0; i < this._spirits.Length; i++)
            {
                ref var spirit = ref this._spirits[i];
                if (spirit.Live && spirit.Tails)
                {
                    Batch.AddTrail(
                        spirit.Trail,
                        SourceQuadBatch.TrailFaces.Two,
                        spirit.Light,
                        SourceQuadBatch.TrailShade.Flat,
                        spirit.Trail.MaxTails - 1);
                }
            }

            Batch.End();
        }

        if (Batch.Begin(this._lightTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead))
        {
            for (var i = 0; i < this._spirits.Length; i++)
            {
                ref var spirit = ref this._spirits[i];
                if (!spirit.Live)
                {
                    continue;
                }

                // Scale is 4 at spawn (LifeTime 20) and reaches 8 at LifeTime 0; the rotation is
                // rerolled every frame.
                var scale = 4f + (20f - spirit.LifeTime) / 5f;
                Batch.AddSprite(spirit.Position, scale, spirit.Light, MuGame.Random.Next(360));
            }

            Batch.End();
        }
    }

    private struct Spirit
    {
        public bool Live;
        public bool Tails;
        public Vector3 Position;
        public Vector3 Forward;
        public Vector3 Right;
        public Vector3 Up;
        public Vector3 Light;
        public float Velocity;
        public float LifeTime;
        public SourceTrail Trail;
    }
}
