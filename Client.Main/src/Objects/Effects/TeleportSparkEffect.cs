/*
 * Shows a short-lived column of additive sparks above a fixed point. Spawn adds the effect to the
 * world and loads it, and OnStart plays a sound when one was requested. While the emitter's
 * 10-unit lifetime lasts, each OnTick emits up to 18 sparks stacked 24 units apart; every tick it
 * also moves and ages each live spark. Sparks live in a fixed pool that OnDraw renders as sprites,
 * and HasActiveContent keeps the effect alive until emission is spent and the pool is empty.
 */
namespace Client.Main.Objects.Effects;

using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Spark column spawned at teleport destination to mark arrival.
/// </summary>
internal sealed class TeleportSparkEffect : SourceSkillEffectBase
{
    private const string SparkTexturePath = "Effect/Spark03.jpg";
    private const string SoundPath = "Sound/sMagic.wav";

    private const float ColumnScale = 6f;

    private readonly Vector3 _position;
    private readonly bool _playSound;
    private Texture2D _sparkTexture;
    /// <summary>
    /// Fixed pool of 96 sparks; a spawn request that finds no free slot is dropped.
    /// </summary>
    private readonly Particle[] _particles = new Particle[96];
    /// <summary>
    /// Emission budget in factor units; it also sets brightness, so later sparks are dimmer than
    /// early ones.
    /// </summary>
    private float _lifeTime = 10f;

    public TeleportSparkEffect(WalkerObject owner, Vector3 position, bool playSound)
        : base(owner, 0f, 0f, 128)
    {
        this._position = position;
        this._playSound = playSound;
    }

    public static TeleportSparkEffect Spawn(WorldControl world, Vector3 position, WalkerObject owner, bool playSound = true)
    {
        // Returns null without creating anything when either argument is missing; otherwise the
        // effect is added to the world's objects before Load is called.
        if (world is null || owner is null)
        {
            return null;
        }

        var effect = new TeleportSparkEffect(owner, position, playSound);
        world.Objects.Add(effect);
        effect.Load();
        return effect;
    }

    private struct Particle
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Velocity;
        public float Light;
        public float Scale;
        public float LifeTime;
    }

    protected override async Task LoadEffectContent()
    {
        this._sparkTexture = await LoadTexture(SparkTexturePath);
    }

    protected override void OnStart()
    {
        if (this._playSound)
        {
            SoundController.Instance.PlayBuffer(SoundPath);
        }
    }

    protected override void OnTick(float factor)
    {
        if (this._lifeTime > 0f)
        {
            // Brightness is a tenth of the remaining emission: 10 gives 1.0, 4 gives 0.4.
            float luminosity = this._lifeTime * 0.1f;
            Vector3 point = this._position;
            // Each pass that clears the first FpsCheck raises the point by 24, so a full column
            // reaches 18 × 24 = 432 units above the position; the second check only decides
            // whether a spark is emitted at that height.
            for (int k = 0; k < 18; k++)
            {
                if (FpsCheck(1, factor))
                {
                    point.Z += 24f;
                    if (FpsCheck(1, factor))
                    {
                        // The k == 0 pass gets double scale, 12 instead of 6.
                        SpawnParticle(point, luminosity, k == 0 ? ColumnScale * 2 : ColumnScale);
                    }
                }
            }

            this._lifeTime -= factor;
        }

        // Move Particles
        for (int i = 0; i < this._particles.Length; i++)
        {
            ref Particle particle = ref this._particles[i];
            if (!particle.Live)
            {
                continue;
            }

            // A spark expires when its 2-unit lifetime runs out or when shrinking by 2 per factor
            // unit takes its scale below 0.2, whichever comes first.
            particle.LifeTime -= factor;
            if (particle.LifeTime <= 0f)
            {
                particle.Live = false;
            }
            else
            {
                // Velocity was already rotated by Angle at spawn and is rotated by the same angle
                // again here before scaling by factor.
                particle.Position += SourceJointMath.Rotate(particle.Velocity, particle.Angle) * factor;
                particle.Scale -= factor * 2f;
                if (particle.Scale < 0.2f)
                {
                    particle.Live = false;
                }
            }
        }
    }

    private void SpawnParticle(Vector3 position, float light, float scale)
    {
        for (int i = 0; i < this._particles.Length; i++)
        {
            ref Particle particle = ref this._particles[i];
            if (particle.Live)
            {
                continue;
            }

            // Takes the first dead slot and replaces the whole struct, so no field from the
            // previous occupant survives.
            particle = new Particle
            {
                Live = true,
                Position = position,
                Light = light,
                Scale = scale,
                LifeTime = 2f,
                Angle = new Vector3(MuGame.Random.Next(360), MuGame.Random.Next(360), MuGame.Random.Next(360)),
            };
            // Base speed is 50 along -Y, turned by three random whole-degree angles in 0..359.
            particle.Velocity = SourceJointMath.Rotate(new Vector3(0f, -50f, 0f), particle.Angle);
            return;
        }
    }

    /// <summary>
    /// True while emission continues or any pooled spark is still live.
    /// </summary>
    protected override bool HasActiveContent()
    {
        if (this._lifeTime > 0f)
        {
            return true;
        }

        for (int i = 0; i < this._particles.Length; i++)
        {
            if (this._particles[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        // If Begin fails, nothing is drawn this frame and End is not called.
        if (!this.Batch.Begin(this._sparkTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            return;
        }

        for (int i = 0; i < this._particles.Length; i++)
        {
            ref Particle particle = ref this._particles[i];
            if (particle.Live)
            {
                // Light becomes an equal grey tint; with additive blending a dimmer spark adds
                // less to the scene.
                this.Batch.AddSprite(particle.Position, particle.Scale, new Vector3(particle.Light), 0f);
            }
        }

        this.Batch.End();
    }
}
