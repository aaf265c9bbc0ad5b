/*
 * Shows a short breath shot from the caster: a point that travels forward for 10 units of tick
 * factor while trailing pairs of flame sprites. Spark fans appear at launch, and a burst of sparks
 * plus an explosion sprite appears near the end. OnStart fixes the heading from the caster's yaw
 * and seeds the two fans. OnTick moves the shot, ages the fire and explosion pools and steps a
 * SourceSparkPool that holds the sparks and joints. Fires and explosions are fixed arrays reused
 * through a Live flag, and OnDraw draws joints, fires, explosions and sparks in that order.
 */
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects;

/// <summary>
/// 파이어 브레스 발사체, 불꽃과 spark fan.
/// </summary>
internal sealed class FireBreathEffect : SourceSkillEffectBase
{
    private const string FireTexturePath = "Effect/Fire03.jpg";
    private const string ExplosionTexturePath = "Effect/DinoE.jpg";
    private const string SoundPath = "Sound/sKnightSkill3.wav";
    private const string ExplosionSound = "Sound/eExplosion.wav";
    /// <summary>
    /// Skill number handed to PlayUnmappedSound along with the breath sound.
    /// </summary>
    private const int SkillId = 49;
    private const float ReleaseDelaySeconds = 0.56f;
    private Texture2D? _fireTexture;
    private Texture2D? _explosionTexture;
    private Texture2D? _sparkJointTexture;
    private Texture2D? _sparkTexture;

    private bool _shotLive;
    private Vector3 _shotPosition;
    private Vector3 _shotAngle;
    /// <summary>
    /// Counts down from 10; the shot ends at zero, and the end burst triggers while its integer
    /// part is 1.
    /// </summary>
    private float _shotLifeTime;

    private readonly Particle[] _fires = new Particle[48];
    private readonly Particle[] _explosions = new Particle[8];
    /// <summary>
    /// Holds the joints from the launch fans and the sparks from the end burst; this class moves it
    /// in OnTick and draws it in OnDraw.
    /// </summary>
    private readonly SourceSparkPool _sparkPool = new(48, 192);

    public FireBreathEffect(WalkerObject caster)
        : base(caster, 5f, ReleaseDelaySeconds, 512)
    {
    }

    protected override async Task LoadEffectContent()
    {
        _fireTexture = await LoadTexture(FireTexturePath);
        _explosionTexture = await LoadTexture(ExplosionTexturePath);
        _sparkJointTexture = await LoadTexture("Effect/Spark01.jpg");
        _sparkTexture = await LoadTexture("Effect/Spark02.jpg");
    }

    protected override void OnStart()
    {
        Vector3 start = CasterPosition;
        _shotAngle = new Vector3(0f, 0f, CasterYawDegrees);
        _shotLive = true;
        _shotLifeTime = 10f;
        // Offsets are turned by the shot heading, so -Y is the direction of travel: the shot
        // starts 20 along it and 50 up, and the fans sit 60 up on either side.
        _shotPosition = start + SourceJointMath.Rotate(new Vector3(0f, -20f, 50f), _shotAngle);
        SpawnSparkFan(start + SourceJointMath.Rotate(new Vector3(-20f, -20f, 60f), _shotAngle));
        SpawnSparkFan(start + SourceJointMath.Rotate(new Vector3(30f, -20f, 60f), _shotAngle));
        PlayUnmappedSound(SkillId, SoundPath);
    }

    private void SpawnSparkFan(Vector3 position)
    {
        Vector3 angle = _shotAngle;
        // Twenty joints, each pitched 5 to 24 degrees above the shot; Y grows by i * 18 on each
        // pass, so after three passes it is 0 + 18 + 36 = 54.
        for (int i = 0; i < 20; i++)
        {
            angle.X = _shotAngle.X + MuGame.Random.Next(20) + 5f;
            angle.Y += i * 18;
            _sparkPool.SpawnJoint(position, angle, 1);
        }
    }

    protected override void OnTick(float factor)
    {
        if (_shotLive) MoveShot(factor);
        for (int i = 0; i < _fires.Length; i++)
        {
            ref Particle fire = ref _fires[i];
            if (!fire.Live) continue;
            fire.LifeTime -= factor;
            if (fire.LifeTime <= 0f) { fire.Live = false; continue; }
            // Fires are pushed along their Velocity turned by the shared shot heading rather than
            // a per-fire angle. Gravity grows by 0.004 per unit factor, enlarges the sprite and
            // lifts it by ten times its value.
            fire.Position += SourceJointMath.Rotate(fire.Velocity, _shotAngle) * factor;
            fire.Gravity += 0.004f * factor;
            fire.Scale += fire.Gravity * factor;
            fire.Velocity *= 0.98f;
            fire.Position.Z += fire.Gravity * 10f * factor;
        }
        // Explosions do not move; they only age out.
        for (int i = 0; i < _explosions.Length; i++)
        {
            ref Particle explosion = ref _explosions[i];
            if (!explosion.Live) continue;
            explosion.LifeTime -= factor;
            if (explosion.LifeTime <= 0f) explosion.Live = false;
        }
        // The terrain is passed as World?.Terrain, which is null when the effect has no world.
        _sparkPool.Move(factor, World?.Terrain);
    }

    private void MoveShot(float factor)
    {
        // A heading turned 90 degrees makes the ±20 offsets place the two trail flames side by
        // side across the direction of travel.
        Vector3 fanAngle = _shotAngle + new Vector3(0f, 0f, 90f);
        // Flame size grows as the shot ages: at life 10 it is 0.25 times 2 to 4, so 0.5 to 1.0,
        // and at life 1 it is 0.7 times that, so 1.4 to 2.8.
        float scale = ((15f - _shotLifeTime) / 20f) * (MuGame.Random.Next(3) + 2);
        if (FpsCheck(1, factor))
            SpawnFire(_shotPosition + SourceJointMath.Rotate(new Vector3(0f, 20f, 0f), fanAngle), scale);
        if (FpsCheck(1, factor))
            SpawnFire(_shotPosition + SourceJointMath.Rotate(new Vector3(0f, -20f, 0f), fanAngle), scale);
        // Fires on every tick whose life lies in [1, 2). With factor 1 from 10 that is the single
        // tick at life 1, but with factor 0.5 it fires at 1.5 and again at 1.0, giving two bursts.
        if ((int)_shotLifeTime == 1) CreateBomb2(_shotPosition);
        // The shot travels 30 units per unit factor along local -Y.
        _shotPosition += SourceJointMath.Rotate(new Vector3(0f, -30f, 0f), _shotAngle) * factor;
        _shotLifeTime -= factor;
        if (_shotLifeTime <= 0f) _shotLive = false;
    }

    /// <summary>
    /// Raises the point by 30 and throws 20 sparks with pitch 150 to 209 and yaw 0 to 29. It then
    /// takes the first free explosion slot, and the explosion sound plays only when a slot was
    /// free.
    /// </summary>
    private void CreateBomb2(Vector3 position)
    {
        position.Z += 30f;
        for (int i = 0; i < 20; i++)
            _sparkPool.SpawnSpark(position,
                new Vector3(MuGame.Random.Next(60) + 60 + 90, 0f, MuGame.Random.Next(30)), 2);
        for (int i = 0; i < _explosions.Length; i++)
        {
            ref Particle explosion = ref _explosions[i];
            if (explosion.Live) continue;
            explosion = default;
            explosion.Live = true;
            explosion.Position = position;
            explosion.Scale = 4f;
            explosion.LifeTime = 12f;
            SoundController.Instance.PlayBuffer(ExplosionSound);
            return;
        }
    }

    private void SpawnFire(Vector3 position, float scale)
    {
        for (int i = 0; i < _fires.Length; i++)
        {
            ref Particle fire = ref _fires[i];
            if (fire.Live) continue;
            fire = default;
            fire.Live = true;
            fire.Position = position;
            fire.Scale = scale;
            fire.LifeTime = 24f;
            // Drift of 3.2 to 4.7 along local -Y, turned by the shot heading in OnTick.
            fire.Velocity = new Vector3(0f, -(MuGame.Random.Next(16) + 32) * 0.1f, 0f);
            return;
        }
    }

    protected override bool HasActiveContent()
    {
        // True while the shot, any spark, any fire or any explosion is still live.
        if (_shotLive || _sparkPool.HasLive) return true;
        foreach (Particle item in _fires) if (item.Live) return true;
        foreach (Particle item in _explosions) if (item.Live) return true;
        return false;
    }

    protected override void OnDraw()
    {
        _sparkPool.DrawJoints(Batch, _sparkJointTexture);
        if (_fireTexture != null &&
            Batch.Begin(_fireTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (Particle fire in _fires)
            {
                if (!fire.Live) continue;
                // Both textures are four-frame horizontal strips, so sprites are a quarter of the
                // texture wide. Fire steps a frame every 6 life units.
                int frame = (int)((23f - fire.LifeTime) / 6f);
                Batch.AddSpriteRegion(fire.Position, _fireTexture.Width * fire.Scale * 0.25f,
                    _fireTexture.Height * fire.Scale, Microsoft.Xna.Framework.Vector3.One, 0f,
                    (frame % 4) * 0.25f, 0f, 0.25f, 1f);
            }
            Batch.End();
        }
        if (_explosionTexture != null &&
            Batch.Begin(_explosionTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearClamp))
        {
            foreach (Particle explosion in _explosions)
            {
                if (!explosion.Live) continue;
                // Explosions step a frame every 3 life units, so one with 7 life left shows frame
                // (12 - 7) / 3 = 1; at scale 4 the sprite is exactly one texture wide.
                int frame = (int)((12f - explosion.LifeTime) / 3f);
                Batch.AddSpriteRegion(explosion.Position, _explosionTexture.Width * explosion.Scale * 0.25f,
                    _explosionTexture.Height * explosion.Scale, Microsoft.Xna.Framework.Vector3.One, 0f,
                    (frame % 4) * 0.25f, 0f, 0.25f, 1f);
            }
            Batch.End();
        }
        _sparkPool.DrawSparks(Batch, _sparkTexture);
    }

    /// <summary>
    /// Shared shape for fires and explosions; explosions use only Live, Position, Scale and
    /// LifeTime.
    /// </summary>
    private struct Particle
    {
        public bool Live;
        public Microsoft.Xna.Framework.Vector3 Position;
        public Microsoft.Xna.Framework.Vector3 Velocity;
        public float Scale;
        public float Gravity;
        public float LifeTime;
    }
}
