/*
 * Plays the Dark Lord force skill: two widening wave rings, four beam trails and a piercing model,
 * all starting 130 units above the caster and oriented by the caster's yaw. OnTick ages each part
 * independently. The piercing part also feeds extra waves into a fixed 32-slot trail pool while it
 * is young. HasActiveContent keeps the effect alive until the piercing life runs out and every
 * beam and wave is dead. OnDraw draws the beams as additive textured trails, then the piercing
 * model, then trail waves with depth testing and cast waves without it. Angles are stored in
 * degrees and converted to radians only when drawn.
 */
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
namespace Client.Main.Objects.Effects
{
internal sealed class DarkLordForceEffect : SourceSkillEffectBase
{
    private const string WavesModelPath = "Skill/m_waves.bmd";
    private const string PiercingModelPath = "Skill/m_Piercing.bmd";
    private const string PiercingTexturePath = "Effect/Piercing.jpg";
    private const string HitSoundPath = "Sound/sDarkSpear.wav";
    private const float ModelVelocity = 0.3f;
    private const int CastWaveCount = 2, BeamsPerWave = 2;
    /// <summary>
    /// Two waves with two beams each gives four beams, each indexed as wave * BeamsPerWave + beam.
    /// </summary>
    private const int BeamCount = CastWaveCount * BeamsPerWave;
    /// <summary>
    /// Also the number of points pushed into a beam's trail each time the beam extends.
    /// </summary>
    private const int BeamMaxTails = 30;

    private SourceModelRenderer _wavesRenderer;
    private SourceModelRenderer _wavesNoDepthRenderer;
    private SourceModelRenderer _piercingRenderer;
    private Texture2D _piercingTexture;
    private Vector3 _piercingPosition;
    private Vector3 _piercingAngle = new(0f, 0f, 0f);
    private float _piercingDirectionY;
    private float _piercingLight;
    private float _piercingFrame;
    private float _piercingLife;
    private readonly Wave[] _castWaves = new Wave[CastWaveCount];
    /// <summary>
    /// Fixed pool for waves spawned by the piercing part; when all 32 slots are live, further spawn
    /// requests are dropped.
    /// </summary>
    private readonly Wave[] _trailWaves = new Wave[32];
    private readonly Beam[] _beams = new Beam[BeamCount];

    public DarkLordForceEffect(WalkerObject caster) : base(caster, 3f, 0.56f, 1608) { }

    protected override async Task LoadEffectContent()
    {
        _wavesRenderer = await LoadModel(WavesModelPath, -2);
        // A second renderer of the same model with depth testing turned off, so cast waves are not
        // hidden by scene geometry.
        _wavesNoDepthRenderer = await LoadModel(WavesModelPath, -2);
        if (_wavesNoDepthRenderer != null)
            _wavesNoDepthRenderer.DepthState = DepthStencilState.None;
        _piercingRenderer = await LoadModel(PiercingModelPath, -2);
        foreach (SourceModelRenderer renderer in new[] { _wavesRenderer, _wavesNoDepthRenderer, _piercingRenderer })
            if (renderer != null) renderer.AnimationSpeed = 0f;
        _piercingTexture = await LoadTexture(PiercingTexturePath);
    }

    protected override void OnStart()
    {
        Vector3 position = CasterPosition;
        Vector3 angle = new(0f, 0f, CasterYawDegrees);
        for (int wave = 0; wave < CastWaveCount; wave++)
        {
            // Beams are spawned before the jitter below, so they start exactly 130 above the
            // caster while each wave is shifted by −50 to 49 in X and Y.
            Vector3 wavePosition = position;
            wavePosition.Z += 130f;
            Vector3 waveAngle = new(90f, 0f, angle.Z);
            for (int beam = 0; beam < BeamsPerWave; beam++)
                SpawnBeam(wave * BeamsPerWave + beam, wavePosition, waveAngle, MuGame.Random.Next(40) + 70f);
            wavePosition.X += (MuGame.Random.Next(100) - 50f) * 1f;
            wavePosition.Y += (MuGame.Random.Next(100) - 50f) * 1f;
            _castWaves[wave] = new Wave
            {
                Live = true,
                SubType = 1,
                Position = wavePosition,
                Angle = waveAngle,
                Scale = 0.1f + MuGame.Random.Next(50) / 100f,
                Gravity = 0.01f,
                BlendMeshLight = 1f,
                LifeTime = 15f
            };
        }
        _piercingPosition = position + Vector3.UnitZ * 130f;
        _piercingAngle = angle;
        // Initial speed along the local Y axis; OnTick raises it toward zero.
        _piercingDirectionY = -60f;
        _piercingLight = 1f;
        _piercingLife = 10f;
        SoundController.Instance.PlayBuffer(HitSoundPath);
    }

    private void SpawnBeam(int index, Vector3 position, Vector3 waveAngle, float scale)
    {
        ref Beam b = ref _beams[index];
        int maxTails = SourceJointMath.ScaledMaxTails(BeamMaxTails);
        // An existing trail is reused and cleared when its capacity still matches; otherwise a new
        // one of the current capacity replaces it.
        if (b.Trail == null || b.Trail.MaxTails != maxTails)
            b.Trail = new SourceTrail(maxTails);
        else
            b.Trail.Clear();
        b.Live = true;
        b.Position = position;
        b.Angle = new Vector3(-90f, 0f, waveAngle.Z);
        b.Scale = scale;
        b.Velocity = 20f;
        b.LifeTime = 10f;
        b.Light = FpsCheck(2, SourceJointMath.FrameFactor) ? new Vector3(1f, 0.8f, 0.6f) : Vector3.One;
    }

    protected override void OnTick(float factor)
    {
        for (int i = 0; i < _castWaves.Length; i++)
            MoveWave(ref _castWaves[i], factor);
        for (int i = 0; i < _trailWaves.Length; i++)
            MoveWave(ref _trailWaves[i], factor);
        for (int i = 0; i < _beams.Length; i++)
        {
            ref Beam beam = ref _beams[i];
            if (!beam.Live) continue;
            // LifeTime starts at 10, so the beam extends only while it is above 9. At a factor of
            // 1 that is just the first tick, which pushes 30 points with a step length of 20 and
            // lays down about 600 units of trail at once.
            if (beam.LifeTime > 9f)
            {
                Vector3 step = SourceJointMath.Rotate(new Vector3(0f, 0f, -beam.Velocity * factor), beam.Angle) * factor;
                for (int j = 0; j < BeamMaxTails; j++)
                {
                    beam.Trail.Push(beam.Position, beam.Angle, beam.Scale);
                    beam.Position += step;
                }
            }
            // After the burst the beam no longer moves; velocity and light only keep aging. Light
            // shrinks by 1/1.4 per unit, for example to about 0.71 after one unit.
            beam.Velocity -= factor * 2f;
            beam.Light *= MathF.Pow(1f / 1.4f, factor);
            beam.LifeTime -= factor;
            if (beam.LifeTime <= 0f)
                beam.Live = false;
        }
        if (_piercingLife > 0f)
        {
            // Starts at −60 and rises by 12 per unit, reaching 0 after 5 units, so the piercing
            // model coasts to a stop about halfway through its 10-unit life.
            _piercingDirectionY = MathF.Min(0f, _piercingDirectionY + 12f * factor);
            // During the first half of its life the piercing model fades and drops trail waves.
            // The wave size comes from the truncated remaining life: 9.5 becomes 9, giving scale
            // 0.45.
            if (_piercingLife > 5f)
            {
                _piercingLight *= MathF.Pow(1f / 1.6f, factor);
                if (FpsCheck(1, factor))
                    SpawnTrailWave(_piercingPosition, (int)_piercingLife);
            }
            _piercingFrame += ModelVelocity * factor;
            _piercingPosition += SourceJointMath.Rotate(new Vector3(0f, _piercingDirectionY, 0f), _piercingAngle) * factor;
            _piercingLife -= factor;
        }
    }

    /// <summary>
    /// Fills the first dead slot. Assigning a new Wave also resets Frame to 0.
    /// </summary>
    private void SpawnTrailWave(Vector3 position, int pkKey)
    {
        for (int i = 0; i < _trailWaves.Length; i++)
        {
            ref Wave w = ref _trailWaves[i];
            if (w.Live) continue;
            w = new Wave
            {
                Live = true,
                SubType = 2,
                Position = position,
                Angle = new Vector3(90f, 0f, _piercingAngle.Z),
                Scale = pkKey * 0.05f,
                Gravity = 0.01f,
                BlendMeshLight = 1f,
                LifeTime = 15f
            };
            return;
        }
    }

    private static void MoveWave(ref Wave w, float factor)
    {
        if (!w.Live) return;
        // Scale grows by Gravity before Gravity itself grows, so waves widen faster each tick
        // until they reach their cap. Cast waves (subtype 1) accelerate by 0.07 and cap at 2,
        // while trail waves accelerate by 0.01 and cap at 1.5.
        w.Scale += w.Gravity * factor;
        if (w.SubType == 1)
        {
            w.Gravity += 0.07f * factor;
            if (w.Scale > 2f) w.Scale = 2f;
        }
        else
        {
            w.Gravity += 0.01f * factor;
            if (w.Scale > 1.5f) w.Scale = 1.5f;
        }
        // Fades by a factor of 2/3 per unit: 1 → 0.67 → 0.44 → 0.30 over three units.
        w.BlendMeshLight *= MathF.Pow(0.8f / 1.2f, factor);
        w.Frame += ModelVelocity * factor;
        w.LifeTime -= factor;
        if (w.LifeTime <= 0f) w.Live = false;
    }

    protected override bool HasActiveContent()
    {
        if (_piercingLife > 0f)
            return true;
        for (int i = 0; i < _beams.Length; i++)
            if (_beams[i].Live) return true;
        for (int i = 0; i < _castWaves.Length; i++)
            if (_castWaves[i].Live) return true;
        for (int i = 0; i < _trailWaves.Length; i++)
            if (_trailWaves[i].Live) return true;
        return false;
    }

    /// <summary>
    /// One is added to the terrain light, so a missing world or terrain still yields full white
    /// (1,1,1).
    /// </summary>
    private Vector3 BodyLight(Vector3 position) => (World?.Terrain?.EvaluateTerrainLight(position.X, position.Y) ?? Vector3.Zero) + Vector3.One;

    /// <summary>
    /// Rounds to steps of 0.02; for example, 0.714 becomes 35.7, rounds to 36 and comes back as
    /// 0.72.
    /// </summary>
    private static float Quantize(float bodyMeshLightness) => MathF.Round(bodyMeshLightness * 50f) / 50f;

    protected override void OnDraw()
    {
        // Beams are added and End is called only when Begin reports success.
        if (Batch.Begin(_piercingTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead, SamplerState.LinearWrap))
        {
            for (int i = 0; i < _beams.Length; i++)
            {
                ref Beam b = ref _beams[i];
                if (!b.Live) continue;
                Batch.AddTrail(b.Trail, SourceQuadBatch.TrailFaces.Both, b.Light, SourceQuadBatch.TrailShade.Flat, b.Trail.MaxTails - 1);
            }
            Batch.End();
        }
        if (_piercingRenderer != null && _piercingLife > 0f)
        {
            _piercingRenderer.SetAnimationTime(_piercingFrame);
            _piercingRenderer.Update(LastGameTime);
            // Only the yaw is applied, converted to radians, at a fixed scale of 2.
            _piercingRenderer.DrawInstance(_piercingPosition, new Vector3(0f, 0f, MathHelper.ToRadians(_piercingAngle.Z)), scale: 2f, BodyLight(_piercingPosition), Quantize(_piercingLight));
        }
        if (_wavesRenderer != null)
        {
            for (int i = 0; i < _trailWaves.Length; i++)
                DrawWave(_wavesRenderer, _trailWaves[i]);
        }
        if (_wavesNoDepthRenderer != null)
        {
            for (int i = 0; i < _castWaves.Length; i++)
                DrawWave(_wavesNoDepthRenderer, _castWaves[i]);
        }
    }

    /// <summary>
    /// Several waves share one renderer, so the pose is set and updated for each wave right before
    /// its draw; `in` passes the struct without a copy.
    /// </summary>
    private void DrawWave(SourceModelRenderer renderer, in Wave w)
    {
        if (!w.Live) return;
        renderer.SetAnimationTime(w.Frame);
        renderer.Update(LastGameTime);
        renderer.DrawInstance(w.Position, new Vector3(MathHelper.ToRadians(w.Angle.X), MathHelper.ToRadians(w.Angle.Y), MathHelper.ToRadians(w.Angle.Z)), scale: w.Scale, BodyLight(w.Position), Quantize(w.BlendMeshLight));
    }

    protected override void DisposeEffect()
    {
        _wavesRenderer?.Dispose();
        _wavesNoDepthRenderer?.Dispose();
        _piercingRenderer?.Dispose();
        // Nulling the renderers makes OnDraw's null checks skip the model draws.
        _wavesRenderer = null;
        _wavesNoDepthRenderer = null;
        _piercingRenderer = null;
    }

    /// <summary>
    /// A beam's Trail survives respawns and is cleared or replaced by SpawnBeam.
    /// </summary>
    private struct Beam
    {
        public bool Live;
        public Vector3 Position, Angle, Light;
        public float Scale, Velocity, LifeTime;
        public SourceTrail Trail;
    }

    /// <summary>
    /// SubType 1 marks cast waves and 2 marks trail waves, which selects the growth rate and size
    /// cap in MoveWave. Angle is in degrees.
    /// </summary>
    private struct Wave
    {
        public bool Live;
        public int SubType;
        public Vector3 Position, Angle;
        public float Scale, Gravity, BlendMeshLight, Frame, LifeTime;
    }
}
}
