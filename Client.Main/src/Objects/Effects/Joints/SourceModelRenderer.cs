using Client.Data.BMD;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Graphics;
using Client.Main.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects.Joints;

/// <summary>
/// Minimal standalone model instance for source skeletal effect models.
/// Loads a model outside the world's ReferenceMap (which expects occupations)
/// and overrides mesh blends to BLENDMESH (OBJECT.Gate) draw state.
/// </summary>
internal sealed class SourceModelRenderer : ModelObject
{
    private readonly string _modelPath;
    private readonly BMD _presetModel;
    private UvScroll _uvScroll;
    private UvScroll _meshUvScroll;
    private int _scrollVMesh = -1;
    private bool _drawOpaquePass;

    public int VisibleMeshMask { get; set; } = -1;
    public int ChromePassHiddenMesh { get; set; } = -1;

    /// <summary>
    /// Preset models are never path-loaded, so this constructor alone supplies the path Load()
    /// resolves when no model is preset.
    /// </summary>
    public SourceModelRenderer(string modelPath, int blendMesh = -2, int hiddenMesh = -1, bool continuousAnimation = true)
    {
        _modelPath = modelPath;
        HiddenMesh = hiddenMesh;
        BlendMesh = blendMesh;
        ContinuousAnimation = continuousAnimation;
        AnimationSpeed = 1f;
        LightEnabled = false;
        RenderShadow = false;
        IsTransparent = true;
        AffectedByTransparency = true;
        DepthState = DepthStencilState.DepthRead;
        BlendState = Graphics.Blendings.OneOneAdditive;
        BlendMeshState = Graphics.Blendings.OneOneAdditive;
        BlendMeshLight = 1f;
    }

    /// <summary>Preloaded model instance; used directly at load time (objects
    /// outside .Gate/Item/Common are skipped by the asset loader).</summary>
    public SourceModelRenderer(BMD model)
    {
        _presetModel = model;
        HiddenMesh = -1;
        BlendMesh = -1;
        ContinuousAnimation = false;
        AnimationSpeed = 0f;
        LightEnabled = false;
        RenderShadow = false;
        IsTransparent = true;
        AffectedByTransparency = true;
        DepthState = DepthStencilState.DepthRead;
        BlendState = BlendState.NonPremultiplied;
        BlendMeshLight = 1f;
        _drawOpaquePass = true;
    }

    /// <summary>Retail TMonsterSkillWheel1::ScrollTexture scrolls only U and is
    /// applied to every effect instance. Standalone source instances opt in.</summary>
    public float ScrollU
    {
        get => _uvScroll?.OffsetU ?? 0f;
        set
        {
            // Skips near-identical values so texture buffers are not invalidated every frame for
            // no visible change.
            if (MathF.Abs(ScrollU - value) < 0.0001f)
                return;
            // Created lazily; until either scroll is set, the renderer has no shared texture
            // deformer.
            _uvScroll ??= new UvScroll();
            _uvScroll.OffsetU = value;
            // The separately drifting mesh still shares the horizontal scroll, so U is mirrored
            // into its deformer. V is not, so that mesh keeps its own V.
            if (_meshUvScroll != null)
                _meshUvScroll.OffsetU = value;
            InvalidateBuffers(MeshDirtyFlags.Texture);
        }
    }

    /// <summary>Slow vertical freeze-ground refraction drift (ICE).</summary>
    public float ScrollV
    {
        get => _uvScroll?.OffsetV ?? 0f;
        set
        {
            if (MathF.Abs(ScrollV - value) < 0.0001f)
                return;
            _uvScroll ??= new UvScroll();
            _uvScroll.OffsetV = value;
            InvalidateBuffers(MeshDirtyFlags.Texture);
        }
    }

    /// <summary>A single mesh may use a slower V-only drift (Freeze Ground only
    /// scrolls mesh 2); all other meshes keep the shared texture offset.</summary>
    public void SetMeshScrollV(int meshIndex, float value)
    {
        // Exact comparison; an unchanged mesh and value causes no buffer invalidation.
        if (_scrollVMesh == meshIndex && (_meshUvScroll?.OffsetV ?? 0f) == value)
            return;
        _scrollVMesh = meshIndex;
        _meshUvScroll ??= new UvScroll();
        // Copies the current shared U so the per-mesh deformer only differs in V.
        _meshUvScroll.OffsetU = ScrollU;
        _meshUvScroll.OffsetV = value;
        InvalidateBuffers(MeshDirtyFlags.Texture);
    }

    /// <summary>
    /// Falls back to the per-mesh scroll when only SetMeshScrollV has been called; null when
    /// neither scroll exists.
    /// </summary>
    protected override IVertexDeformer GetVertexDeformer() => (IVertexDeformer)_uvScroll ?? _meshUvScroll;
    /// <summary>
    /// Only the mesh chosen by SetMeshScrollV gets the per-mesh drift; every other mesh gets the
    /// shared scroll, which may be null.
    /// </summary>
    protected override IVertexDeformer GetVertexDeformerForMesh(int meshIndex) =>
        meshIndex == _scrollVMesh ? _meshUvScroll : _uvScroll;

    /// <summary>
    /// C# masks shift counts to five bits, so 1 &lt;&lt; 32 equals 1 and would alias mesh 0; meshes
    /// from 31 up are therefore always drawn. The default mask of -1 shows every mesh.
    /// </summary>
    protected override bool ShouldRenderMesh(int mesh) => mesh >= 31 || (VisibleMeshMask & (1 << mesh)) != 0;

    /// <summary>Converted model textures carry premultiplied alpha
    /// (hallo with black cutouts, shockwave empty centre, holein
    /// bordered ring, lla_light2 animated pips, holylight outer black); under
    /// additive blending their dark cutouts add interior glow and bright frames.
    /// Compose them over the scene instead.</summary>
    public void UseNormalBlend()
    {
        BlendState = BlendState.NonPremultiplied;
        // Also enables the opaque DrawModel pass that DrawInstance runs before the transparent
        // one.
        _drawOpaquePass = true;
    }

    /// <summary>Object MODEL_EFFECT_SNOW (MODEL_SNOW1/2/3) overrides every mesh's
    /// texture with BITMAP_SNOW.</summary>
    public void OverrideAllTextures(Texture2D texture)
    {
        // A null model or mesh array gives zero iterations; a null texture clears every override
        // instead of setting one.
        for (int i = 0, n = Model?.Meshes?.Length ?? 0; i < n; i++)
        {
            if (texture != null)
                SetMeshTextureOverride(i, texture);
            else
                ClearMeshTextureOverride(i);
        }
    }

    public bool HoldLastFrame
    {
        get => HoldOnLastFrame;
        set => HoldOnLastFrame = value;
    }

    public void SetAnimationTime(double frame)
    {
        // Negative frames clamp to 0.
        _animTime = Math.Max(0, frame);
    }

    public override async Task Load()
    {
        // A preset model takes precedence and the path is never loaded.
        Model = _presetModel ?? await BMDLoader.Instance.Prepare(_modelPath);
        await base.Load();
    }

    /// <summary>Load this standalone model with the supplied world context.
    /// Keeping the old Load() signature intact lets every existing renderer
    /// retain its exact behavior while explicitly opting into a world.</summary>
    public async Task<bool> LoadInto(WorldControl world)
    {
        // Without a world nothing is loaded and the result is false.
        if (world == null) return false;
        World = world;
        await Load();
        return Status == GameControlStatus.Ready && Model != null;
    }

    /// <summary>World position of a skeleton bone for an instance placed exactly
    /// as DrawInstance would place it. WalkerObject.BoneTransform is an API the
    /// source effect class uses for instances, but ModelObject leaves it empty.</summary>
    public bool TryGetInstanceBone(int bone, Vector3 position, Vector3 angleRadians, float scale, out Vector3 world)
    {
        // Bones are fetched before the status check; on any failure the instance position itself
        // is returned.
        Matrix[] bones = GetBoneTransforms();
        if (Status != GameControlStatus.Ready || bones == null || bone < 0 || bone >= bones.Length)
        {
            world = position;
            return false;
        }

        // Mutates the renderer's placement so WorldPosition matches the instance; this state
        // persists until the next placement call.
        Position = position;
        Angle = angleRadians;
        Scale = scale;
        world = Vector3.Transform(bones[bone].Translation, WorldPosition);
        return true;
    }

    /// <summary>Bone transform sampled in the model's own animation timeline,
    /// for captive hosts whose action index is opaque (Mace joints follow
    /// GetAnimationFrame(currentAction*2,currentAction), not the player's).</summary>
    public bool TryGetInstanceBoneAt(double frame, int bone, Vector3 position, Vector3 angleRadians, float scale, out Vector3 world)
    {
        // Samples action 0 at the given frame, independent of the renderer's current animation
        // time.
        if (Status != GameControlStatus.Ready || !TryComputeBoneAt(0, frame, bone, out Matrix m))
        {
            world = position;
            return false;
        }
        Position = position;
        Angle = angleRadians;
        Scale = scale;
        world = Vector3.Transform(m.Translation, WorldPosition);
        return true;
    }

    /// <summary>Object blur draws the additive model first at half light and
    /// then FilterType 5 with the full blur light. lla_light2 provides the
    /// visible light dots in the second pass rather than reusing the same draw.</summary>
    public bool ChromeBrightPass { get; set; }
    public bool ChromePass5 { get; set; }

    public void DrawInstance(Vector3 position, Vector3 angleRadians, float scale, Vector3 light, float blendMeshLight = 1f, float alpha = 1f)
    {
        // Near-zero light or alpha skips all drawing, including the chrome pass.
        if (Status != GameControlStatus.Ready || Model == null || blendMeshLight <= 0.002f || alpha <= 0.002f)
            return;

        Position = position;
        Angle = angleRadians;
        Scale = scale;
        Light = light;
        BlendMeshLight = blendMeshLight;
        Alpha = alpha;
        EnsureDynamicBuffers();

        var device = GraphicsDevice;
        // The previous rasterizer is restored in finally so CullNone never leaks into later draws,
        // even when a draw throws.
        RasterizerState prevRasterizer = device.RasterizerState;
        try
        {
            device.RasterizerState = RasterizerState.CullNone;
            GraphicsManager.Instance.AlphaTestEffect3D.View = Camera.Instance.View;
            GraphicsManager.Instance.AlphaTestEffect3D.Projection = Camera.Instance.Projection;
            GraphicsManager.Instance.AlphaTestEffect3D.World = WorldPosition;

            // Opaque pass first, then the transparent pass over it.
            if (_drawOpaquePass)
                DrawModel(false);
            DrawModel(true);

            if (ChromeBrightPass && Model.Meshes != null)
            {
                // Fading darkens the chrome light; light (1,1,1) at alpha 0.5 gives (0.5,0.5,0.5).
                // At 0.99 and above, light is used unchanged.
                Vector3 darkLight = alpha < 0.99f ? light * alpha : light;
                for (int mesh = 0; mesh < Model.Meshes.Length; mesh++)
                {
                    if (mesh == ChromePassHiddenMesh)
                        continue;
                    DrawMeshItemOverlay(mesh, ChromePass5 ? ItemOverlayMode.BrightPass : ItemOverlayMode.FilterType1,
                        darkLight, null, Vector2.Zero, ItemOverlayBlend.Additive, 1f);
                }
            }
        }
        finally
        {
            device.RasterizerState = prevRasterizer;
        }
    }

    private sealed class UvScroll : IVertexDeformer, ITexCoordDeformer
    {
        public float OffsetU;
        public float OffsetV;
        /// <summary>
        /// Positions pass through unchanged; only texture coordinates shift, e.g. u 0.25 with
        /// OffsetU 0.5 becomes 0.75.
        /// </summary>
        public Vector3 DeformVertex(in BMDTextureVertex vertex, in Vector3 transformedPosition) => transformedPosition;
        public Vector2 DeformTexCoord(float u, float v) => new(u + OffsetU, v + OffsetV);
    }
}
