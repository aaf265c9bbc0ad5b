/*
 * Drives a tick-based additive effect whose subclasses supply the per-tick logic through OnStart
 * and OnTick. LoadContent fills one texture per slot. Update turns elapsed time into whole 25 fps
 * ticks and runs RunTick for each. Each tick clears the sprite and ground lists so OnTick can emit
 * them again, while trails from AllocTrail last across ticks. Draw renders everything emitted,
 * grouped by texture slot, and restores the device state afterwards. When a tick returns false,
 * Finish calls OnFinish, removes any spawned models, detaches the effect and disposes it.
 */
using System.Threading.Tasks;
using Client.Main.Content;
using Client.Main.Controls;
using Client.Main.Controllers;
using Client.Main.Graphics;
using Client.Main.Models;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects.Effects.Support;

/// <summary>Core of every converted angel/skill-raise attack effect.</summary>
public abstract class SourceFxEffect : EffectObject
{
    /// <summary>
    /// Convert in 25 fps tick-equal frames, capped to 5 ticks per frame.
    /// </summary>
    protected const float SourceFrameRate = 25f;
    private const int MaxTicksPerUpdate = 5;

    /// <summary>
    /// These three arrays run in parallel and are indexed by texture slot. The slot number passed
    /// to EmitSprite, EmitGround and AllocTrail selects the texture and the sampler.
    /// </summary>
    private readonly string[] _texturePaths;
    private readonly Texture2D[] _textures;
    private readonly SamplerState[] _samplers;
    private readonly SourceFxTrail[] _trails;
    private readonly FxSprite[] _sprites;
    private readonly FxGround[] _grounds;

    /// <summary>
    /// These counts are reset to zero before every OnTick, so a sprite or ground decal is drawn
    /// only if it was emitted during the latest tick.
    /// </summary>
    private int _spriteCount;
    private int _groundCount;
    private float _tickAccumulator;
    private float _delayFrames;
    private bool _started;
    private bool _finished;
    private bool _removed;

    /// <summary>
    /// The capacities are fixed here. Once a buffer is full, further emits in that tick are dropped
    /// and AllocTrail returns null.
    /// </summary>
    protected SourceFxEffect(
        string[] texturePaths,
        int trailCapacity,
        int spriteCapacity,
        int groundCapacity,
        float delayFrames = 0f)
    {
        _texturePaths = texturePaths;
        _textures = new Texture2D[texturePaths.Length];
        _samplers = new SamplerState[texturePaths.Length];
        for (var i = 0; i < _samplers.Length; i++)
        {
            _samplers[i] = SamplerState.LinearClamp;
        }

        // Trails are allocated once and then reused. AllocTrail reactivates an inactive one
        // through Begin instead of creating a new object.
        _trails = new SourceFxTrail[trailCapacity];
        for (var i = 0; i < trailCapacity; i++)
        {
            _trails[i] = new SourceFxTrail();
        }

        _sprites = new FxSprite[spriteCapacity];
        _grounds = new FxGround[groundCapacity];
        _delayFrames = delayFrames;

        IsTransparent = true;
        AffectedByTransparency = true;
        LightEnabled = false;
        BlendState = Blendings.OneOneAdditive;
        DepthState = DepthStencilState.DepthRead;
        // The local bounds are a fixed box from -1500 to 1500 horizontally and from -300 to 1500
        // vertically. It does not depend on what the effect emits.
        BoundingBoxLocal = new BoundingBox(
            new Vector3(-1500, -1500, -300),
            new Vector3(1500, 1500, 1500));
    }

    /// <summary>Switches the given texture slot to a wrapping sampler.</summary>
    protected void UseWrapSampler(int slot) => _samplers[slot] = SamplerState.LinearWrap;
    /// <summary>
    /// Returns null before LoadContent has finished, or if loading that slot failed.
    /// </summary>
    protected Texture2D? GetTexture(int slot) => _textures[slot];

    public override async Task LoadContent()
    {
        await base.LoadContent();
        for (var i = 0; i < _texturePaths.Length; i++)
        {
            try
            {
                _textures[i] = await TextureLoader.Instance.PrepareAndGetTexture(_texturePaths[i]);
            }
            catch
            {
                // A failed load leaves the slot null. Draw then skips the slot, and EmitSprite
                // falls back to a width of 64.
                _textures[i] = null!;
            }
        }
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        if (Status != GameControlStatus.Ready || _finished)
        {
            return;
        }

        // Real time is converted into source frames. For example, 0.1 s times 25 gives 2.5 frames.
        // Two ticks run and 0.5 stays in the accumulator for the next update.
        var elapsedFrames = (float)gameTime.ElapsedGameTime.TotalSeconds * SourceFrameRate;
        // The clamp keeps a long stall from building up a backlog. A 1 s hitch (25 frames) adds
        // only 5, so the loop below runs at most 5 ticks.
        _tickAccumulator += MathHelper.Clamp(elapsedFrames, 0f, MaxTicksPerUpdate);
        var ticks = 0;
        while (_tickAccumulator >= 1f && ticks < MaxTicksPerUpdate && !_finished)
        {
            _tickAccumulator -= 1f;
            ticks++;
            RunTick();
        }

        // Finish is deferred until after the loop so that no tick runs on an effect that is
        // already being removed.
        if (_finished)
        {
            Finish();
        }
    }

    private void RunTick()
    {
        // The delay counts down one tick at a time. With a delay of 3, ticks one and two return
        // early, and tick three starts the effect and runs OnTick in that same tick. A delay of 1
        // or less starts the effect on the first tick.
        if (!_started)
        {
            if (_delayFrames > 0f)
            {
                _delayFrames--;
                if (_delayFrames > 0f)
                {
                    return;
                }
            }

            _started = true;
            // If OnStart refuses, the effect finishes without any OnTick call and without
            // advancing TickCount.
            if (!OnStart())
            {
                _finished = true;
                return;
            }
        }

        _spriteCount = 0;
        _groundCount = 0;
        if (!OnTick())
        {
            _finished = true;
        }

        // TickCount counts only the ticks on which OnTick ran, so the first OnTick sees 0.
        TickCount++;
    }

    /// <summary>Source-frame counter of the running effect.</summary>
    protected int TickCount { get; private set; }

    /// <summary>Called once when the effect starts (after any delay).</summary>
    protected virtual bool OnStart() => true;

    /// <summary>Source effect tick. Return false to finish.</summary>
    protected abstract bool OnTick();

    /// <summary>
    /// The trail slot is claimed with a first-fit scan. Begin resets every trail field except
    /// position, angle and the stored samples.
    /// </summary>
    protected SourceFxTrail? AllocTrail(int slot, int maxTails, float scale)
    {
        for (var i = 0; i < _trails.Length; i++)
        {
            if (!_trails[i].Active)
            {
                _trails[i].Begin(slot, maxTails, scale);
                return _trails[i];
            }
        }

        return null;
    }

    protected SourceFxTrail[] Trails => _trails;

    /// <summary>Active trail count.</summary>
    protected int ActiveTrailCount()
    {
        var count = 0;
        for (var i = 0; i < _trails.Length; i++)
        {
            if (_trails[i].Active)
            {
                count++;
            }
        }

        return count;
    }

    protected void EmitSprite(int slot, Vector3 position, float scale, Vector3 light, float rotationDeg = 0f)
    {
        if (_spriteCount >= _sprites.Length)
        {
            return;
        }

        var texture = _textures[slot];
        // The sprite size comes from the texture width. A 256-pixel texture at scale 1.5 gives
        // 384; an unloaded slot at the same scale gives 96.
        var size = (texture?.Width ?? 64) * scale;
        _sprites[_spriteCount++] = new FxSprite
        {
            Slot = slot,
            Position = position,
            Size = size,
            Rotation = rotationDeg,
            Color = new Color(light)
        };
    }

    protected void EmitGround(int slot, Vector3 position, float sizeTiles, Vector3 light, float rotationDeg)
    {
        if (_groundCount >= _grounds.Length)
        {
            return;
        }

        _grounds[_groundCount++] = new FxGround
        {
            Slot = slot,
            Position = position,
            SizeTiles = sizeTiles,
            Rotation = rotationDeg,
            Color = new Color(light)
        };
    }

    /// <summary>
    /// Returns the fallback when the effect is not in a world or the world has no terrain.
    /// </summary>
    protected float TerrainHeight(float x, float y, float fallback)
    {
        if (World?.Terrain is not { } terrain)
        {
            return fallback;
        }

        return terrain.RequestTerrainHeight(x, y);
    }

    /// <summary>
    /// Random.Next(range) returns an integer from 0 to range minus one, so RandRange(10) yields 0
    /// through 9 as a float.
    /// </summary>
    protected static float RandRange(int range) => MuGame.Random.Next(range);

    public override void Draw(GameTime gameTime)
    {
        // No frames are drawn while the start delay is still counting down.
        if (!Visible || !_started || Status != GameControlStatus.Ready)
        {
            return;
        }

        var manager = GraphicsManager.Instance;
        var device = manager.GraphicsDevice;
        var effect = manager.BasicEffect3D;
        var camera = Camera.Instance;
        if (device is null || effect is null || camera is null)
        {
            return;
        }

        // Every device and BasicEffect setting changed below is captured here. The finally block
        // restores them so that other objects draw with their own state, even if a batch throws.
        var backup = new
        {
            Blend = device.BlendState,
            Depth = device.DepthStencilState,
            Raster = device.RasterizerState,
            Sampler = device.SamplerStates[0],
            Tex = effect.TextureEnabled,
            Vc = effect.VertexColorEnabled,
            Light = effect.LightingEnabled,
            Texture = effect.Texture,
            World = effect.World,
            View = effect.View,
            Projection = effect.Projection,
            Diffuse = effect.DiffuseColor,
            Alpha = effect.Alpha
        };

        try
        {
            device.BlendState = Blendings.OneOneAdditive;
            device.DepthStencilState = DepthStencilState.DepthRead;
            device.RasterizerState = RasterizerState.CullNone;
            effect.TextureEnabled = true;
            effect.VertexColorEnabled = true;
            effect.LightingEnabled = false;
            effect.DiffuseColor = Vector3.One;
            effect.Alpha = 1f;
            effect.World = Matrix.Identity;
            effect.View = camera.View;
            effect.Projection = camera.Projection;

            // This is the fraction of the current second, from 0 to 1. For example, 12345 ms gives
            // 0.345. Scrolling trail UV modes use it.
            var time = (float)(gameTime.TotalGameTime.TotalMilliseconds % 1000) * 0.001f;
            for (var slot = 0; slot < _textures.Length; slot++)
            {
                var texture = _textures[slot];
                if (texture is null)
                {
                    continue;
                }

                // Each slot gets one batch, so all grounds, trails and billboards that share a
                // texture and sampler are drawn together.
                SourceFxBatch.Begin(device, effect, texture, _samplers[slot]);

                // Ground decals are drawn first, then trails, then billboards.
                for (var i = 0; i < _grounds.Length && i < _groundCount; i++)
                {
                    ref var g = ref _grounds[i];
                    if (g.Slot != slot)
                    {
                        continue;
                    }

                    SourceFxBatch.Ground(g.Position, g.SizeTiles, g.Rotation, g.Color);
                }

                for (var i = 0; i < _trails.Length; i++)
                {
                    var trail = _trails[i];
                    if (trail.Active && trail.Slot == slot)
                    {
                        trail.Emit(time);
                    }
                }

                for (var i = 0; i < _spriteCount; i++)
                {
                    ref var s = ref _sprites[i];
                    if (s.Slot != slot)
                    {
                        continue;
                    }

                    SourceFxBatch.Billboard(s.Position, s.Size, s.Rotation, s.Color);
                }

                SourceFxBatch.End();
            }
        }
        finally
        {
            device.BlendState = backup.Blend;
            device.DepthStencilState = backup.Depth;
            device.RasterizerState = backup.Raster;
            device.SamplerStates[0] = backup.Sampler;
            effect.TextureEnabled = backup.Tex;
            effect.VertexColorEnabled = backup.Vc;
            effect.LightingEnabled = backup.Light;
            effect.Texture = backup.Texture;
            effect.World = backup.World;
            effect.View = backup.View;
            effect.Projection = backup.Projection;
            effect.DiffuseColor = backup.Diffuse;
            effect.Alpha = backup.Alpha;
        }
    }

    private struct FxSprite
    {
        public int Slot;
        public Vector3 Position;
        public float Size;
        public float Rotation;
        public Color Color;
    }

    private struct FxGround
    {
        public int Slot;
        public Vector3 Position;
        public float SizeTiles;
        public float Rotation;
        public Color Color;
    }

    /// <summary>Called once when the effect ends (before dispose).</summary>
    protected virtual void OnFinish()
    {
    }

    /// <summary>
    /// Up to eight spawned models are tracked at once. A slot is reused when it is empty or its
    /// model has been disposed.
    /// </summary>
    private readonly SourceFxModel?[] _models = new SourceFxModel?[8];

    protected SourceFxModel? SpawnModel(string path, bool bright, Vector3 position)
    {
        if (World is null)
        {
            return null;
        }

        for (var i = 0; i < _models.Length; i++)
        {
            if (_models[i] is not null && _models[i]!.Status != GameControlStatus.Disposed)
            {
                continue;
            }

            // The model is added to the world as a separate object rather than as a child. Its
            // loading runs unawaited, so it may appear a few frames later.
            var model = new SourceFxModel(path, bright) { Position = position };
            _models[i] = model;
            World.Objects.Add(model);
            _ = model.Load();
            return model;
        }

        // Returns null when all eight slots hold live models.
        return null;
    }

    private void RemoveModels()
    {
        for (var i = 0; i < _models.Length; i++)
        {
            _models[i]?.Remove();
            _models[i] = null;
        }
    }

    private void Finish()
    {
        // The _removed flag makes Finish run only once. It also causes the Dispose call at the end
        // to skip OnFinish.
        if (_removed)
        {
            return;
        }

        _removed = true;
        OnFinish();
        RemoveModels();
        if (Parent is not null)
        {
            // The effect is detached from its parent or its world before Dispose, so it stops
            // receiving Update and Draw calls.
            Parent.Children.Remove(this);
        }
        else
        {
            World?.RemoveObject(this);
        }

        Dispose();
    }

    public override void Dispose()
    {
        // When Dispose is called directly, without Finish, it still runs OnFinish once.
        if (!_removed)
        {
            // Guarded by _removed so OnFinish cannot fire twice,
            // and cleanup survives an explicit Dispose too.
            _removed = true;
            OnFinish();
        }

        RemoveModels();
        for (var i = 0; i < _trails.Length; i++)
        {
            // Deactivating trails and clearing their targets drops the references to walkers held
            // by this effect.
            _trails[i].Active = false;
            _trails[i].Target = null;
        }

        base.Dispose();
    }

    /// <summary>
    /// A walker counts as alive only if it exists, is not disposed and still belongs to a world.
    /// </summary>
    protected static bool IsAlive(WalkerObject? walker)
        => walker is not null && walker.Status != GameControlStatus.Disposed && walker.World is not null;

    protected static Vector3 RandomBonePosition(WalkerObject walker, Vector3 localOffset)
    {
        var bones = walker.GetBoneTransforms();
        var world = walker.WorldPosition;
        if (bones is null || bones.Length == 0)
        {
            // If the walker has no bone transforms, the point is 100 units above its origin.
            // BonePosition uses the same fallback.
            return world.Translation + new Vector3(0f, 0f, 100f);
        }

        var index = MuGame.Random.Next(bones.Length);
        // The local offset is moved into bone space and then into world space through the walker's
        // world matrix.
        return Vector3.Transform(localOffset, bones[index] * world);
    }

    protected static Vector3 BonePosition(WalkerObject walker, int boneIndex)
    {
        var bones = walker.GetBoneTransforms();
        // An index outside the bone array also falls back, instead of throwing.
        if (bones is null || boneIndex < 0 || boneIndex >= bones.Length)
        {
            return walker.WorldPosition.Translation + new Vector3(0f, 0f, 100f);
        }

        return (bones[boneIndex] * walker.WorldPosition).Translation;
    }

    /// <summary>
    /// Converts the walker's Z rotation from radians to degrees; for example, π/2 becomes 90.
    /// </summary>
    protected static float SourceYaw(WalkerObject walker)
        => MathHelper.ToDegrees(walker.Angle.Z);
}
