/*
 * Runs a summon effect in which one animated creature appears offset from the caster, fades in to
 * 0.72 alpha, plays its animation once and then drops knife and ground-mark parts on the target.
 * LoadCreatureContent fills the renderers and textures, and OnSummon resets the creature state.
 * TickCreature advances the creature, its parts and its blur trail, and DrawCreature poses the
 * renderers and batches the trail and light sprites. A fixed pool of eight Part structs holds the
 * dropped pieces, which outlive the creature, and HasCreatureContent reports content until the
 * creature, the blur and every part are gone.
 */
using System;
using Client.Data;
using Client.Data.BMD;
using Client.Main.Controls;
using Client.Main.Controllers;
using Client.Main.Core.Client;
using Client.Main.Core.Utilities;
using Client.Main.Graphics;
using Client.Main.Objects.Effects.Joints;
using Client.Main.Objects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects.Summoner;

/// <summary>Neil summon effect: the creature above the caster, its red blur trail and light
/// sprites, and the knives and ground marks it drops on the target.</summary>
internal sealed class NeilEffect : SummonBookEffectBase
{
    private const string NeilPath = "Skill/summon_neil.bmd";
    private const string LightTexturePath = "Effect/flare01.jpg";
    private const string BlurTexturePath = "Effect/motion_blur_r.jpg";
    private const string SummonSound = "Sound/SE_Ch_summoner_skill06_requiem01.wav";
    private const string RequiemSound = "Sound/SE_Ch_summoner_skill06_requiem02.wav";

    private static readonly Vector3 Red = new(1, 0, 0);
    private static readonly string[] KnifePaths =
    {
        "Skill/nelleff_nife01.bmd",
        "Skill/nelleff_nife02.bmd",
        "Skill/nelleff_nife03.bmd",
    };
    private static readonly string[] GroundPaths =
    {
        "Skill/nell_nifegrund01.bmd",
        "Skill/nell_nifegrund02.bmd",
        "Skill/nell_nifegrund03.bmd",
    };
    private static readonly Vector3[] Palette =
    {
        new(0.7f, 0.7f, 1), new(0, 0.7f, 1), new(0, 0, 1), new(0.8f, 0.5f, 1),
    };
    /// <summary>
    /// Animation frames added per unit of tick factor; the phase thresholds in TickCreature and the
    /// blur sample step both derive from it.
    /// </summary>
    private const float NeilVelocity = 0.35f;
    /// <summary>
    /// Frames per unit of factor for knife parts; their frame is clamped to the knife's key count
    /// when drawn.
    /// </summary>
    private const float PartVelocity = 0.3f;

    private SourceModelRenderer? _neilBright;
    private SourceModelRenderer? _neilBody;
    private SourceModelRenderer? _neilGlow;
    private Texture2D? _lightTexture, _blurTexture;
    private bool _live;
    private Vector3 _position;
    private float _yaw, _alpha, _lifeTime, _frame;
    /// <summary>Phase flag: 0 idle, 1 once the knives are dropped, 2 once the ground marks
    /// are placed.</summary>
    private int _phase;
    /// <summary>
    /// Trail ribbon fed with two bone positions per sample while the creature's frame is at most
    /// 10; it is moved every tick, also after the creature is gone, and HasCreatureContent waits
    /// for it.
    /// </summary>
    private readonly SourceObjectBlur _blur = new();
    /// <summary>
    /// Indexed by Part.Model, so knife and ground parts pick among the three model paths by summon
    /// level; a slot stays null when its model fails to load, and drawing skips it.
    /// </summary>
    private readonly SourceModelRenderer?[] _knifeBody = new SourceModelRenderer?[3];
    private readonly SourceModelRenderer?[] _knifeGlow = new SourceModelRenderer?[3];
    private readonly SourceModelRenderer?[] _ground = new SourceModelRenderer?[3];
    private readonly SourceModelRenderer?[] _groundScroll = new SourceModelRenderer?[3];
    /// <summary>
    /// Key count of the creature's first action, used to clamp its frame; 13 is kept when the model
    /// has no actions, which holds frames at 12.
    /// </summary>
    private int _neilKeys = 13;
    private readonly int[] _knifeKeys = { 1, 1, 1 };
    private readonly Part[] _parts = new Part[8];
    /// <summary>
    /// Nine slots, one per bone from 51 to 59 sampled in DrawCreature; _spriteCount says how many
    /// were filled on this draw.
    /// </summary>
    private readonly Vector3[] _sprites = new Vector3[9];
    private int _spriteCount;

    public NeilEffect(WalkerObject caster, Vector3 targetTileCorner)
        : base(caster, targetTileCorner, 2048)
    {
    }

    protected override Vector3[] CastingPalette => Palette;

    /// <summary>
    /// Animation speed 0 means frames come only from SetAnimationTime calls; returns null when
    /// LoadInto reports failure, and every draw path tolerates that.
    /// </summary>
    private async Task<SourceModelRenderer?> Load(string path, int blendMesh, int visibleMask, bool normal)
    {
        var model = new SourceModelRenderer(path, blendMesh)
        {
            VisibleMeshMask = visibleMask,
            AnimationSpeed = 0f,
        };
        if (normal)
            model.UseNormalBlend();
        return await model.LoadInto(World) ? model : null;
    }

    protected override async Task LoadCreatureContent()
    {
        _lightTexture = await LoadTexture(LightTexturePath);
        _blurTexture = await LoadTexture(BlurTexturePath);
        // Three renderers share one model file: the bright and body loads use the same mesh mask
        // with different blend-mesh values, and the glow load uses a mask with no bits in common
        // with theirs.
        _neilBright = await Load(NeilPath, -2, 1 | 4, false);
        _neilBody = await Load(NeilPath, -1, 1 | 4, true);
        _neilGlow = await Load(NeilPath, -2, 1 << 1, false);
        // Only the body's key count is read; the bright and glow renderers are drawn at the same
        // clamped frame.
        if (_neilBody?.Model is { Actions: { Length: > 0 } actions })
            _neilKeys = actions[0].NumAnimationKeys;
        for (var k = 0; k < 3; k++)
        {
            _knifeBody[k] = await Load(KnifePaths[k], -1, 1 | 4, true);
            _knifeGlow[k] = await Load(KnifePaths[k], -2, 1 << 1, false);
            if (_knifeBody[k]?.Model is { Actions: { Length: > 0 } blade })
                _knifeKeys[k] = blade[0].NumAnimationKeys;
            _ground[k] = await Load(GroundPaths[k], -2, 1, false);
            _groundScroll[k] = await Load(GroundPaths[k], -2, 1 << 1, false);
        }
    }

    protected override void OnSummon()
    {
        _live = true;
        _yaw = CastYaw;
        // Places the creature 100 units along the rotated negative Y axis from the caster, then
        // lifts it by 10 frame-factor units.
        _position = CasterPosition + SourceJointMath.Rotate(new Vector3(0, -100, 0), CastAngle);
        _position.Z += 10 * SourceJointMath.FrameFactor;
        // 80 units of life: alpha rises 0.04 per tick to 0.72 after 18 ticks and fades 0.05 per
        // tick over the final 20.
        _lifeTime = 80;
        _alpha = 0;
        _frame = 0;
        _phase = 0;
        SoundController.Instance.PlayBuffer(SummonSound);
    }

    protected override void TickCreature(float factor)
    {
        _blur.Move();
        // Parts: fade in, fade out over the last 20 and die.
        for (var i = 0; i < _parts.Length; i++)
        {
            ref var part = ref _parts[i];
            if (!part.Live)
                continue;
            // Parts fade out once under 20 of their 50 lifetime. Ground marks start at alpha 0 and
            // step 0, 0.3, 0.6, 0.9, 1.2, reaching full in four ticks. Knives start at 1. Alpha
            // may drop below zero; Quantize and the 0.01 draw check absorb that.
            if (part.LifeTime < 20)
                part.Alpha -= 0.05f;
            else if (part.Alpha < 1)
                part.Alpha += part.Ground ? 0.3f : 0.05f;
            part.Frame += PartVelocity * factor;
            part.LifeTime -= factor;
            if (part.LifeTime <= 0)
                part.Live = false;
        }

        if (!_live)
            return;
        if (_lifeTime < 20)
            _alpha -= 0.05f;
        else if (_alpha < 0.7f)
            _alpha += 0.04f;

        var target = TargetCorner;
        // The _phase check makes each phase fire once. At 0.35 frames per unit, frame 8 is passed
        // after about 23 units and frame 10 after about 29, well inside the 80-unit life.
        if (_frame > 8 && _phase == 0)
        {
            _phase = 1;
            // Drops SummonLevel+1 knives at the target corner with full alpha, one per model
            // index; level 2 gives models 0, 1 and 2.
            for (var level = 0; level <= SummonLevel; level++)
                AddPart(false, level, target, 1);
        }

        if (_frame > 10 && _phase == 1)
        {
            _phase = 2;
            // One ground mark goes 60 units along the creature's rotated negative Y axis, then one
            // per level at the target, so level 2 fills four slots on top of three knives.
            var spot = _position + SourceJointMath.Rotate(new Vector3(0, -60, 0), new Vector3(0, 0, _yaw));
            AddPart(true, 0, spot, 0);
            for (var level = 0; level <= SummonLevel; level++)
                AddPart(true, level, target, 0);

            SoundController.Instance.PlayBuffer(RequiemSound);
        }

        _frame += NeilVelocity * factor;
        _lifeTime -= factor;
        if (_lifeTime <= 0)
            _live = false;
    }

    /// <summary>
    /// Takes the first slot whose Live is false and overwrites it with a 50-unit part; when all
    /// eight are live the part is dropped.
    /// </summary>
    private void AddPart(bool ground, int model, Vector3 position, float alpha)
    {
        for (var i = 0; i < _parts.Length; i++)
        {
            if (_parts[i].Live)
                continue;
            _parts[i] = new Part
            {
                Live = true,
                Ground = ground,
                Model = model,
                Position = position,
                LifeTime = 50,
                Alpha = alpha,
            };
            return;
        }
    }

    protected override bool HasCreatureContent()
    {
        if (_live || _blur.IsLive)
            return true;
        foreach (var part in _parts)
        {
            if (part.Live)
                return true;
        }

        return false;
    }

    /// <summary>Clamps the frame to the last animation key.</summary>
    private static float HeldFrame(float frame, int keys) =>
        MathF.Min(frame, MathF.Max(0, keys - 1));

    /// <summary>Quantizes a non-negative value to steps of 1/50.</summary>
    private static float Quantize(float value) => MathF.Round(MathF.Max(value, 0) * 50) / 50;

    protected override void DrawCreature()
    {
        var terrain = World?.Terrain;
        // Yaw in degrees becomes a Z rotation in radians; knives and ground marks reuse it, so
        // they face the creature's current yaw.
        var rotation = new Vector3(0, 0, MathHelper.ToRadians(_yaw));
        _spriteCount = 0;
        // Clearing the count first means no stale bone positions are drawn once the creature dies
        // or fades.
        if (_live && _alpha >= 0.01f && _neilBody != null)
        {
            // Terrain light plus one on every channel; without terrain the light is plain (1,1,1).
            var neilLight =
                (terrain?.EvaluateTerrainLight(_position.X, _position.Y) ?? Vector3.Zero)
                + new Vector3(1, 1, 1);
            var neilFrame = HeldFrame(_frame, _neilKeys);
            // Below 0.7 the bright renderer draws with the quantized alpha as blend-mesh light at
            // full alpha; from 0.7 the normal-blend body draws with the quantized alpha. Since
            // alpha climbs in 0.04 steps, the switch happens at 0.72.
            if (_alpha < 0.7f)
                DrawAnimated(_neilBright, neilFrame, _position, rotation, 1, neilLight, Quantize(_alpha), 1);
            else
                DrawAnimated(_neilBody, neilFrame, _position, rotation, 1, neilLight, 1, Quantize(_alpha));
            DrawAnimated(_neilGlow, neilFrame, _position, rotation, 1, Red, Quantize(_alpha), 1);
            // Bone positions come in model space; this matrix applies the same rotation and
            // translation as the draw calls so the sprites and the trail sit on the drawn
            // creature.
            var attachment = Matrix.CreateFromQuaternion(MathUtils.AngleQuaternion(rotation))
                             * Matrix.CreateTranslation(_position);
            for (var bone = 51; bone <= 59; bone++)
            {
                if (_neilBody.TryComputeBoneAt(0, neilFrame, bone, out var world))
                    _sprites[_spriteCount++] = Vector3.Transform(world.Translation, attachment);
            }

            // Trail the blur only during the first ten effect frames.
            if (_frame <= 10f)
            {
                // Samples ten poses spread over one tick's worth of frames before the current one:
                // if FrameFactor is 1 the step is 0.35, so at frame 5 the poses are 4.65, 4.685
                // and so on up to 4.965, and any pose below zero clamps to 0.
                var sample = NeilVelocity * SourceJointMath.FrameFactor;
                var blurFrame = _frame - sample;
                for (var i = 0; i < 10; i++)
                {
                    var pose = MathF.Max(blurFrame, 0);
                    // Bones 51 and 59 give the two edges of the trail; a sample is skipped if
                    // either bone cannot be computed.
                    if (_neilBody.TryComputeBoneAt(0, pose, 51, out var top)
                        && _neilBody.TryComputeBoneAt(0, pose, 59, out var bottom))
                    {
                        _blur.Add(Vector3.Transform(top.Translation, attachment),
                                  Vector3.Transform(bottom.Translation, attachment));
                    }

                    blurFrame += sample / 10;
                }
            }
        }

        // Ground marks and falling knives.
        for (var i = 0; i < _parts.Length; i++)
        {
            ref var part = ref _parts[i];
            // Parts whose alpha went below zero during the fade are skipped here as well.
            if (!part.Live || part.Alpha < 0.01f)
                continue;
            var light =
                (terrain?.EvaluateTerrainLight(part.Position.X, part.Position.Y) ?? Vector3.Zero)
                + new Vector3(1, 1, 1);
            if (part.Ground)
            {
                // Ground marks draw twice from the same model file: first the static renderer,
                // then a second one with a UV scroll.
                _ground[part.Model]?.DrawInstance(part.Position, rotation, 1, light, Quantize(part.Alpha), 1);
                var scroll = _groundScroll[part.Model];
                if (scroll != null)
                {
                    // The offset cycles once per 1000 units of world time; at 2500 it is -0.5. It
                    // is set before each draw because parts with the same model share this
                    // renderer.
                    scroll.ScrollU = -(float)(FPSCounter.Instance.WorldTime * 0.001 % 1);
                    scroll.DrawInstance(part.Position, rotation, 1, light, Quantize(part.Alpha), 1);
                }
            }
            else
            {
                // Knives with the same model share one renderer, so DrawAnimated sets each part's
                // frame right before drawing it.
                var knifeFrame = HeldFrame(part.Frame, _knifeKeys[part.Model]);
                DrawAnimated(_knifeBody[part.Model], knifeFrame, part.Position, rotation, 1, light,
                             1, Quantize(part.Alpha));
                DrawAnimated(_knifeGlow[part.Model], knifeFrame, part.Position, rotation, 1, Red,
                             Quantize(part.Alpha), 1);
            }
        }

        // The trail and light sprites draw after the models, additive with depth read only, so
        // they glow over the geometry without writing depth; End runs only after a successful
        // Begin.
        if (_blurTexture != null
            && Batch.Begin(_blurTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead,
                           SamplerState.PointClamp))
        {
            _blur.Append(Batch, Red);
            Batch.End();
        }

        if (_spriteCount > 0
            && Batch.Begin(_lightTexture, Blendings.OneOneAdditive, DepthStencilState.DepthRead,
                           SamplerState.LinearClamp))
        {
            for (var i = 0; i < _spriteCount; i++)
                Batch.AddSprite(_sprites[i], 1, Red, 0);
            Batch.End();
        }
    }

    private void DrawAnimated(SourceModelRenderer? renderer, float frame, Vector3 position,
                              Vector3 angle, float scale, Vector3 light, float blendMeshLight,
                              float alpha)
    {
        if (renderer == null)
            return;
        // The frame is set and Update runs before drawing, since the renderer's own animation
        // speed is zero.
        renderer.SetAnimationTime(frame);
        renderer.Update(LastGameTime);
        renderer.DrawInstance(position, angle, scale, light, blendMeshLight, alpha);
    }

    /// <summary>
    /// Pooled record for a dropped knife or ground mark; a default value has Live false, so an
    /// unused slot counts as free.
    /// </summary>
    private struct Part
    {
        public bool Live;
        public bool Ground;
        public int Model;
        public Vector3 Position;
        public float LifeTime;
        public float Alpha;
        public float Frame;
    }
}
