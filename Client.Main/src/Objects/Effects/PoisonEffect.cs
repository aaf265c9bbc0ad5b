/*
 * Shows a poison hit on a target. When the caster is a player, a model plays at the target's spot
 * for 40 life units, and ten smoke sprites burst out around the target and fade over 50. OnStart
 * sets all state once from the target's position and plays a sound. OnTick advances the model
 * frame and moves, dims and grows the smoke. OnDraw renders the model fading with its remaining
 * life, and the smoke in one additive batch. An invalid target at start leaves nothing live and
 * plays no sound.
 */
namespace Client.Main.Objects.Effects;

using Client.Main.Core.Utilities;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class PoisonEffect : SourceSkillEffectBase
{
    private const string ModelPath = "Skill/Poison01.bmd";
    private const string SmokeTexturePath = "Effect/smoke01.jpg";
    private const string SoundPath = "Sound/pHeartBeat.wav";
    private const int SkillId = 1;
    private const float ReleaseDelaySeconds = 0.56F;
    private const float ModelVelocity = 0.3F;

    private readonly WalkerObject _target;
    private readonly Smoke[] _smokes = new Smoke[10];
    private SourceModelRenderer _model;
    private Texture2D _smokeTexture;
    private bool _poisonLive;
    private Vector3 _poisonPosition;
    private Vector3 _poisonAngle;
    private float _poisonLifeTime;
    private float _poisonFrame;

    public PoisonEffect(WalkerObject caster, WalkerObject target)
        : base(caster, 5F, ReleaseDelaySeconds, 64)
    {
        this._target = target;
    }

    protected override async System.Threading.Tasks.Task LoadEffectContent()
    {
        this._smokeTexture = await LoadTexture(SmokeTexturePath);
        this._model = await this.LoadModel(ModelPath, 1, -1);
        if (this._model != null)
        {
            // Speed is zeroed because OnDraw drives the frame directly through SetAnimationTime.
            this._model.AnimationSpeed = 0F;
            this._model.UseNormalBlend();
        }
    }

    protected override void OnStart()
    {
        if (this._target == null || this._target.Status == GameControlStatus.Disposed || this._target.World == null)
        {
            return;
        }

        var position = this._target.WorldPosition.Translation;
        this._poisonAngle = new Vector3(0F, 0F, this.CasterYawDegrees);
        // Casters other than players get smoke only.
        if (this.Caster is PlayerObject)
        {
            this._poisonLive = true;
            this._poisonPosition = position;
            this._poisonLifeTime = 40F;
        }

        for (var i = 0; i < this._smokes.Length; i++)
        {
            ref var smoke = ref this._smokes[i];
            smoke.Live = true;
            smoke.LifeTime = 50F;
            smoke.Light = new Vector3(0.4F, 0.6F, 1F);
            // Scale ranges from 0.80 to 1.11. Offsets run from −32 to 31 horizontally and from 32
            // to 95 units above the target.
            smoke.Scale = (MuGame.Random.Next(32) + 80) * 0.01F;
            smoke.Position = position + new Vector3(
                (MuGame.Random.Next(64) - 32) * 1F,
                (MuGame.Random.Next(64) - 32) * 1F,
                (MuGame.Random.Next(64) + 32) * 1F);
            smoke.Angle = new Vector3(MuGame.Random.Next(90) - 45F, 0F, MuGame.Random.Next(360));
            // Each smoke pushes out along its rotated local −Y at 40–47 units, tilted by up to 45
            // degrees.
            smoke.Velocity = new Vector3(0F, -(MuGame.Random.Next(8) + 40F), 0F);
        }

        PlayUnmappedSound(SkillId, SoundPath);
    }

    protected override void OnTick(float factor)
    {
        if (this._poisonLive)
        {
            // The frame advances 0.3 per unit factor, so the 40 life units play 12 frames.
            this._poisonFrame += ModelVelocity * factor;
            this._poisonLifeTime -= factor;
            if (this._poisonLifeTime <= 0F)
            {
                this._poisonLive = false;
            }
        }

        for (var i = 0; i < this._smokes.Length; i++)
        {
            ref var smoke = ref this._smokes[i];
            if (!smoke.Live)
            {
                continue;
            }

            smoke.LifeTime -= factor;
            if (smoke.LifeTime <= 0F)
            {
                smoke.Live = false;
                continue;
            }

            smoke.Position += SourceJointMath.Rotate(smoke.Velocity, smoke.Angle) * factor;
            // Brightness falls linearly with life: LifeTime 25 gives light (0.25, 0.5, 0.4). The
            // bluish start colour lasts only until the first tick.
            var brightness = smoke.LifeTime / 50F;
            smoke.Light = new Vector3(brightness * 0.5F, brightness, brightness * 0.8F);
            // Velocity is multiplied by 0.4 every tick regardless of factor, so the burst dies off
            // quickly: 40, then 16, then 6.4.
            smoke.Velocity *= 0.4F;
            smoke.Scale += factor * 0.05F;
        }
    }

    protected override bool HasActiveContent()
    {
        if (this._poisonLive)
        {
            return true;
        }

        for (var i = 0; i < this._smokes.Length; i++)
        {
            if (this._smokes[i].Live)
            {
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw()
    {
        if (this._poisonLive && this._model != null)
        {
            // Alpha is (life + frame factor) / 10, rounded to steps of 1/50: life 7 gives 0.7,
            // life 40 gives 4. The second value is capped at 1, and both are floored at 0.003.
            var alpha = MathF.Round((this._poisonLifeTime + SourceJointMath.FrameFactor) * 0.1F * 50F) / 50F;
            this._model.SetAnimationTime(this._poisonFrame);
            this._model.Update(this.LastGameTime);
            // Without terrain, the model is lit white.
            var light = this.World?.Terrain?.EvaluateTerrainLight(this._poisonPosition.X, this._poisonPosition.Y) ?? Vector3.One;
            this._model.DrawInstance(
                this._poisonPosition,
                new Vector3(0F, 0F, MathHelper.ToRadians(this._poisonAngle.Z)),
                scale: 1F,
                light: light,
                MathF.Max(alpha, 0.003F),
                MathF.Min(1F, MathF.Max(alpha, 0.003F)));
        }

        if (this.Batch.Begin(this._smokeTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            for (var i = 0; i < this._smokes.Length; i++)
            {
                ref var smoke = ref this._smokes[i];
                if (smoke.Live)
                {
                    this.Batch.AddSprite(smoke.Position, smoke.Scale, smoke.Light);
                }
            }

            this.Batch.End();
        }
    }

    protected override void DisposeEffect()
        => this._model?.Dispose();

    private struct Smoke
    {
        public bool Live;
        public Vector3 Position;
        public Vector3 Angle;
        public Vector3 Velocity;
        public Vector3 Light;
        public float Scale;
        public float LifeTime;
    }
}
