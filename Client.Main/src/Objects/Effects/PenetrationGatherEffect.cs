/*
 * Plays a gathering effect at a point 150 units up, offset from the caster by (0, -100, 0) rotated
 * by the caster's yaw. For 10 units of life it flashes up to three randomly sized, rotated shiny
 * sprites at that point each tick and spawns sparks on a 120-unit sphere around it that fly
 * inward. Sparks use a pool of 64; after the gather ends their remaining life is cut to 5 so they
 * fade, and the effect stays active until none are live.
 */
using System.Threading.Tasks;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects;

internal sealed class PenetrationGatherEffect : SourceSkillEffectBase
{
    private const string ShinyTexturePath = "Effect/Shiny02.jpg";
    private const string SparkTexturePath = "Effect/Spark03.jpg";
    private const string SoundPath = "Sound/ePiercing.wav";
    private const float StartDelaySeconds = 0.08f;
    private readonly Spark[] _sparks = new Spark[64];
    /// <summary>
    /// Holds data for the current tick only: X is the scale, Y the rotation in degrees and Z is
    /// unused; _sprites counts the filled entries.
    /// </summary>
    private readonly Vector3[] _spriteScales = new Vector3[3];
    private Texture2D _shinyTexture;
    private Texture2D _sparkTexture;
    private Vector3 _position;
    private float _lifeTime;
    private int _sprites;

    public PenetrationGatherEffect(WalkerObject caster)
        : base(caster, float.MaxValue, StartDelaySeconds, 128)
    {
    }

    protected override async Task LoadEffectContent()
    {
        this._shinyTexture = await LoadTexture(ShinyTexturePath);
        this._sparkTexture = await LoadTexture(SparkTexturePath);
    }

    protected override void OnStart()
    {
        this._position = this.CasterPosition + SourceJointMath.Rotate(new Vector3(0f, -100f, 0f), new Vector3(0f, 0f, this.CasterYawDegrees));
        this._position.Z += 150f;
        this._lifeTime = 10f;
        SoundController.Instance.PlayBuffer(SoundPath);
    }

    protected override void OnTick(float factor)
    {
        // Reset every tick, so shiny sprites are drawn only on the tick that rolled them and
        // disappear once the life timer ends.
        this._sprites = 0;
        if (this._lifeTime > 0f)
        {
            for (var i = 0; i < 3; i++)
            {
                // Rolling stops at the first failed frame check, so a tick yields zero to three
                // sprites.
                if (!FpsCheck(1, factor))
                {
                    break;
                }

                var angle = new Vector3(MuGame.Random.Next(360), 0f, MuGame.Random.Next(360));
                var position = this._position + SourceJointMath.Rotate(new Vector3(0f, 120f, 0f), angle);
                // Scale is (8 to 15) × 0.3, so 2.4 to 4.5.
                this._spriteScales[this._sprites++] = new Vector3(
                    (MuGame.Random.Next(8) + 8) * 0.3f,
                    MuGame.Random.Next(360),
                    0f);

                if (FpsCheck(1, factor))
                {
                    // Spark scale starts at 0.1 to 0.59 and grows by 0.05 per unit of factor.
                    SpawnSpark(position, (MuGame.Random.Next(50) + 10) / 100f);
                }
            }

            this._lifeTime -= factor;
        }

        for (var i = 0; i < this._sparks.Length; i++)
        {
            ref var spark = ref this._sparks[i];
            if (!spark.Live)
            {
                continue;
            }

            spark.LifeTime -= factor;
            if (spark.LifeTime <= 0f)
            {
                spark.Live = false;
                continue;
            }

            // Once the gather life is over, any spark with more than 5 life left is cut to 5,
            // starting its fade at once.
            if (spark.LifeTime > 5f && this._lifeTime <= 0f)
            {
                spark.LifeTime = 5f;
            }

            spark.Scale += factor * 0.05f;
            spark.Position += spark.Velocity * factor;
        }
    }

    private void SpawnSpark(Vector3 position, float scale)
    {
        for (var i = 0; i < this._sparks.Length; i++)
        {
            ref var spark = ref this._sparks[i];
            if (spark.Live)
            {
                continue;
            }

            spark.Live = true;
            spark.Position = position;
            spark.Scale = scale;
            spark.LifeTime = 15f;
            // This velocity covers the whole distance to the center in 10 units of factor; a spark
            // 120 units out moves 12 per unit, and with its life of 15 it keeps going past the
            // center unless the cut to 5 ends it first.
            spark.Velocity = (this._position - position) / 10f;
            return;
        }
    }

    protected override bool HasActiveContent()
    {
        if (this._lifeTime > 0f)
        {
            return true;
        }

        for (var i = 0; i < this._sparks.Length; i++)
        {
            if (this._sparks[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        if (this._sprites > 0
            && Batch.Begin(this._shinyTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead))
        {
            for (var i = 0; i < this._sprites; i++)
            {
                Batch.AddSprite(this._position, this._spriteScales[i].X, Vector3.One, this._spriteScales[i].Y);
            }

            Batch.End();
        }

        if (Batch.Begin(this._sparkTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead))
        {
            for (var i = 0; i < this._sparks.Length; i++)
            {
                ref var spark = ref this._sparks[i];
                if (spark.Live)
                {
                    Batch.AddSprite(
                        spark.Position,
                        spark.Scale,
                        new Vector3(spark.LifeTime / 5f));
                }
            }

            Batch.End();
        }
    }

    private struct Spark
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Velocity;
        public float Scale;
        public float LifeTime;
    }
}
