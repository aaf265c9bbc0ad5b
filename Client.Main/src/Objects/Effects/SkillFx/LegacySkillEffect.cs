/*
 * Runs a skill effect on a fixed 0.04 s step instead of once per frame. Update adds the clamped
 * frame time to an accumulator and calls the subclass's Tick for each whole step, at most four per
 * frame, until Finish is called; the effect then removes itself from its parent or the world and
 * disposes. LoadContent runs LoadAssets, where subclasses load models through LoadModel and create
 * lights through AddLight. Lights created before loading are handed to the terrain once loading
 * ends, and lights created later are handed over at once. Dispose takes the lights back from the
 * terrain and disposes every model renderer the effect loaded.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Client.Main.Content;
using Client.Main.Controls;
using Client.Main.Controllers;
using Client.Main.Models;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaVector3 = Microsoft.Xna.Framework.Vector3;

namespace Client.Main.Objects.Effects.SkillFx;

public abstract class LegacySkillEffect : EffectObject
{
    /// <summary>
    /// Fixed simulation step: 0.04 s gives 25 ticks per second whatever the frame rate.
    /// </summary>
    protected const float TickSeconds = 0.04f;
    /// <summary>
    /// Caps catch-up work, so after a stall at most four ticks run in one Update and the leftover
    /// time stays in the accumulator.
    /// </summary>
    private const int MaxTicksPerFrame = 4;

    /// <summary>
    /// Model renderers owned by this effect; Update advances them each frame and Dispose disposes
    /// them.
    /// </summary>
    private readonly List<SkillFxModelRenderer> _renderers = new();
    /// <summary>
    /// Lights owned by this effect: handed to the terrain on load, removed from it on dispose.
    /// </summary>
    private readonly List<DynamicLight> _lights = new();
    /// <summary>
    /// Frame time not yet spent on whole ticks, carried over between Updates.
    /// </summary>
    private float _accumulator;
    /// <summary>
    /// Tells AddLight whether the terrain already has this effect's lights, so a new light can be
    /// handed over at once.
    /// </summary>
    private bool _lightsAdded;
    /// <summary>
    /// Set by Finish; it stops ticking and drawing, and Update removes the effect.
    /// </summary>
    private bool _finished;

    /// <summary>
    /// Incremented before each Tick call, so the first Tick sees 1.
    /// </summary>
    protected int TickCount { get; private set; }

    protected WalkerObject Owner { get; }

    protected LegacySkillEffect(WalkerObject owner, Vector3 position, float boundsRadius = 600f)
    {
        Owner = owner;
        Position = position;
        IsTransparent = true;
        AffectedByTransparency = true;
        BlendState = BlendState.Additive;
        DepthState = DepthStencilState.DepthRead;
        // The box spans boundsRadius horizontally and runs from -200 up to boundsRadius + 200;
        // with the default 600 that is -600..600 in X and Y and -200..800 in Z.
        BoundingBoxLocal = new BoundingBox(new Vector3(-boundsRadius, -boundsRadius, -200f), new Vector3(boundsRadius, boundsRadius, boundsRadius + 200f));
    }

    /// <summary>
    /// Advances the effect by one fixed step; Update may call it several times in one frame.
    /// </summary>
    protected abstract void Tick();

    protected virtual void DrawFx()
    {
    }

    /// <summary>
    /// Subclasses override this to load textures and models; it runs after the base content loads
    /// and before lights go to the terrain.
    /// </summary>
    protected virtual Task LoadAssets() => Task.CompletedTask;

    /// <summary>
    /// False when the owner is null, disposed or has left the world; subclasses can check it before
    /// following the owner.
    /// </summary>
    protected bool OwnerAlive => Owner != null && Owner.Status != GameControlStatus.Disposed && Owner.World != null;

    protected TerrainControl? Terrain => World?.Terrain;

    /// <summary>
    /// Uses the point's own Z when there is no terrain.
    /// </summary>
    protected float GroundHeight(Vector3 p) => Terrain?.RequestTerrainHeight(p.X, p.Y) ?? p.Z;

    /// <summary>
    /// Only sets a flag; removal happens at the end of the Update that sees it.
    /// </summary>
    protected void Finish() => _finished = true;

    /// <summary>
    /// The light starts at zero intensity, so the caller must raise Intensity before it shows.
    /// Before loading ends it waits in _lights for LoadContent to hand it over.
    /// </summary>
    protected DynamicLight AddLight(Vector3 color, float radius)
    {
        var light = new DynamicLight { Owner = this, Position = Position, Color = color, Radius = radius, Intensity = 0 };
        _lights.Add(light);
        if (_lightsAdded)
        {
            World?.Terrain?.AddDynamicLight(light);
        }

        return light;
    }

    protected static async Task<Texture2D?> LoadTexture(string path) =>
        await TextureLoader.Instance.PrepareAndGetTexture(path);

    /// <summary>
    /// Returns null instead of throwing when there is no world, the asset is missing, or the
    /// renderer does not reach Ready; a renderer that fails is disposed at once. Renderers that
    /// succeed are kept so Update and Dispose can reach them.
    /// </summary>
    protected async Task<SkillFxModelRenderer?> LoadModel(string path, bool bright, int blendMesh = -1)
    {
        if (World == null || !await BMDLoader.Instance.AssetExist(path))
        {
            return null;
        }

        var renderer = new SkillFxModelRenderer(path, bright, blendMesh) { World = World };
        await renderer.Load();
        if (renderer.Status != GameControlStatus.Ready)
        {
            renderer.Dispose();
            return null;
        }

        _renderers.Add(renderer);
        return renderer;
    }

    public override async Task LoadContent()
    {
        await base.LoadContent();
        await LoadAssets();
        // The flag stops the lights from being handed to the terrain twice if LoadContent runs
        // again.
        if (!_lightsAdded && World?.Terrain != null)
        {
            for (int i = 0; i < _lights.Count; i++)
            {
                World.Terrain.AddDynamicLight(_lights[i]);
            }
            _lightsAdded = true;
        }
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        // No ticks run until loading has finished.
        if (Status != GameControlStatus.Ready)
        {
            return;
        }

        for (int i = 0; i < _renderers.Count; i++)
        {
            _renderers[i].Update(gameTime);
        }

        // The 0.16 s clamp equals four ticks, the most one frame may run. For example, a 0.1 s
        // frame runs two ticks and leaves about 0.02 s for the next frame.
        _accumulator += MathHelper.Clamp((float)gameTime.ElapsedGameTime.TotalSeconds, 0f, 0.16f);
        int ticks = 0;
        // The tick counter goes up only after the time check passes. The loop stops when the time
        // runs out, when four ticks have run, or when a Tick calls Finish.
        while (_accumulator >= TickSeconds && ticks++ < MaxTicksPerFrame && !_finished)
        {
            _accumulator -= TickSeconds;
            TickCount++;
            Tick();
        }

        // Removal happens in the same Update in which Finish took effect.
        if (_finished)
        {
            RemoveSelf();
        }
    }

    public override void DrawAfter(GameTime gameTime)
    {
        base.DrawAfter(gameTime);
        // Nothing is drawn once Finish has been called.
        if (!Visible || Status != GameControlStatus.Ready || _finished)
        {
            return;
        }

        DrawFx();
    }

    /// <summary>
    /// For a player whose bone matrix can be read, returns that bone's world position; any other
    /// walker, or a bone that can't be read, gives the fallback.
    /// </summary>
    protected static XnaVector3 BonePosition(WalkerObject owner, int bone, XnaVector3 fallback)
    {
        if (owner is PlayerObject player && player.TryGetBoneWorldMatrix(bone, out var matrix))
        {
            return matrix.Translation;
        }

        return fallback;
    }

    protected static void PlaySound(string? path)
    {
        // A null or empty path plays nothing.
        if (!string.IsNullOrEmpty(path)) SoundController.Instance.PlayBuffer(path);
    }

    /// <summary>
    /// A nested effect leaves its parent's children; otherwise it leaves the world. It is disposed
    /// either way.
    /// </summary>
    private void RemoveSelf()
    {
        if (Parent != null)
        {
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
        // Lights are taken back only while the terrain still exists, but the list is cleared in
        // both cases.
        if (World?.Terrain != null)
        {
            for (int i = 0; i < _lights.Count; i++)
            {
                World.Terrain.RemoveDynamicLight(_lights[i]);
            }
        }
        _lights.Clear();
        _lightsAdded = false;
        for (int i = 0; i < _renderers.Count; i++)
        {
            _renderers[i].Dispose();
        }
        _renderers.Clear();
        base.Dispose();
    }
}
