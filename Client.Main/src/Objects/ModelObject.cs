using Client.Data.BMD;
using Client.Main.Content;
using Client.Main.Controllers;
using Client.Main.Core.Utilities;
using Client.Main.Graphics;
using Client.Main.Objects.Effects;
using Client.Main.Objects.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Objects
{
    /// <summary>Moves a skinned vertex, e.g. to ripple or scroll a mesh.</summary>
    public interface IVertexDeformer
    {
        Vector3 DeformVertex(in BMDTextureVertex vertex, in Vector3 transformedPosition);
    }

    /// <summary>Moves a vertex's texture coordinate, e.g. to scroll a texture.</summary>
    public interface ITexCoordDeformer
    {
        Vector2 DeformTexCoord(float u, float v);
    }

    /// <summary>
    /// An object drawn from a <see cref="BMD"/> model: plays the model's actions on its bones,
    /// skins the meshes on the CPU into vertex arrays, and draws them with each mesh's texture,
    /// the object's light and alpha. Without a model it draws nothing.
    /// </summary>
    public class ModelObject : WorldObject
    {
        /// <summary>The animation position of the current action, in keyframes.</summary>
        protected double _animTime;

        private BMD _model;
        private Matrix[] _bones = Array.Empty<Matrix>();
        private VertexPositionColorTexture[][] _meshVertices = Array.Empty<VertexPositionColorTexture[]>();
        private Texture2D[] _meshTextures = Array.Empty<Texture2D>();
        private Texture2D[] _textureOverrides = Array.Empty<Texture2D>();
        private MeshDirtyFlags _dirty = MeshDirtyFlags.All;
        private bool _buffersBuilt;
        private int _action;
        private readonly List<ItemEffect> _itemEffects = new();

        // Frame counters read by the stress mode (Diagnostics/StressHarness). MuGame zeroes the
        // LastFrame… ones at the start of each Draw (ResetFrameCounters). The renderer skins every
        // mesh on the CPU and draws it by itself, so only LastFrameModelFallbackDrawCalls counts:
        // it has no player composite, no crowd or static-map instancing, no GPU skinning, no
        // projected or blob shadows and no dynamic-lighting shader, and those counters stay 0.
        public static int LastFramePlayerComposites;
        public static int LastFramePlayerCompositeMeshes;
        public static int LastFrameWalkerCrowdMultiPoseDirtyRows;
        public static int LastFrameWalkerCrowdMultiPoseUniquePoses;
        public static int LastFrameWalkerCrowdMultiPosePaletteBytes;
        public static int LastFrameWalkerCrowdMultiPosePaletteUploads;
        public static int LastFrameWalkerCrowdMultiPoseObjects;
        public static int LastFrameWalkerCrowdMultiPoseDrawCalls;
        public static int LastFrameWalkerCrowdMultiPoseRejectedObject;
        public static int LastFrameWalkerCrowdMultiPoseRejectedMesh;
        public static int LastFrameWalkerCrowdMultiPoseMeshInstances;
        public static string LastFrameWalkerCrowdTopRejections;
        public static int LastFrameGpuSkinnedMeshesDrawn;
        public static int LastFrameGpuSkinnedBatchedMeshes;
        public static int LastFrameGpuSkinnedBatchDrawCalls;
        public static int LastFrameStaticMapInstancedMeshInstances;
        public static int LastFrameStaticMapInstancedDrawCalls;

        /// <summary>The draw calls of meshes drawn one by one (every model mesh and item overlay here).</summary>
        public static int LastFrameModelFallbackDrawCalls;

        // Running totals the stress trace reads and zeroes once a second.
        public static long DiagProjectedShadowDraws;
        public static long DiagDynamicLightingPrepares;
        public static long DiagDynamicLightingPrepareTicks;
        public static long DiagBlobShadowDraws;

        /// <summary>Poses advanced since the world last read it (<see cref="Controls.WorldControl.FrameMetrics"/>).</summary>
        internal static int AnimationUpdatesCounter;

        /// <summary>Zeroes the per-frame counters; called at the start of each frame's draw.</summary>
        public static void ResetFrameCounters()
        {
            LastFramePlayerComposites = LastFramePlayerCompositeMeshes = 0;
            LastFrameWalkerCrowdMultiPoseDirtyRows = LastFrameWalkerCrowdMultiPoseUniquePoses = 0;
            LastFrameWalkerCrowdMultiPosePaletteBytes = LastFrameWalkerCrowdMultiPosePaletteUploads = 0;
            LastFrameWalkerCrowdMultiPoseObjects = LastFrameWalkerCrowdMultiPoseDrawCalls = 0;
            LastFrameWalkerCrowdMultiPoseRejectedObject = LastFrameWalkerCrowdMultiPoseRejectedMesh = 0;
            LastFrameWalkerCrowdMultiPoseMeshInstances = 0;
            LastFrameWalkerCrowdTopRejections = string.Empty;
            LastFrameGpuSkinnedMeshesDrawn = LastFrameGpuSkinnedBatchedMeshes = LastFrameGpuSkinnedBatchDrawCalls = 0;
            LastFrameStaticMapInstancedMeshInstances = LastFrameStaticMapInstancedDrawCalls = 0;
            LastFrameModelFallbackDrawCalls = 0;
        }

        public BMD Model
        {
            get => _model;
            set
            {
                _model = value;
                int meshes = value?.Meshes?.Length ?? 0;
                _meshVertices = new VertexPositionColorTexture[meshes][];
                _meshTextures = new Texture2D[meshes];
                _textureOverrides = new Texture2D[meshes];
                _bones = new Matrix[value?.Bones?.Length ?? 0];
                _buffersBuilt = false;
                _dirty = MeshDirtyFlags.All;
                UpdateBones();
            }
        }

        /// <summary>The object's kind within its group (a monster number, an object number).</summary>
        public int Type { get; set; }

        public int CurrentAction
        {
            get => _action;
            set
            {
                if (_action == value)
                    return;
                _action = value;
                _animTime = 0;
                _dirty |= MeshDirtyFlags.Position;
            }
        }

        public double AnimationFramePosition => _animTime;
        public float AnimationSpeed { get; set; } = 1f;
        public bool ContinuousAnimation { get; set; } = true;
        public bool HoldOnLastFrame { get; set; }

        /// <summary>The mesh drawn with <see cref="BlendMeshState"/> and <see cref="BlendMeshLight"/>; -1 none, -2 every mesh.</summary>
        public int BlendMesh { get; set; } = -1;
        public float BlendMeshLight { get; set; } = 1f;
        public BlendState BlendMeshState { get; set; } = Blendings.OneOneAdditive;

        /// <summary>The mesh not drawn; -1 none, -2 every mesh.</summary>
        public int HiddenMesh { get; set; } = -1;

        public bool RenderShadow { get; set; } = true;
        public bool UseSunLight { get; set; }
        public bool IsMouseHover { get; set; }
        public int ItemLevel { get; set; }
        public int MaterialItemGroup { get; set; } = -1;
        public int MaterialItemIndex { get; set; } = -1;
        public bool IsExcellentItem { get; set; }
        public bool IsAncientItem { get; set; }

        /// <summary>The model file of the item this object shows (<see cref="SetItem"/>); null when it shows none.</summary>
        public string ItemModelPath { get; private set; }

        /// <summary>The glow and particle effects of the item this object shows.</summary>
        public IReadOnlyList<ItemEffect> ItemEffects => _itemEffects;

        protected virtual bool AllowAnimationUpdates => true;
        protected virtual bool AllowLightingUpdates => true;
        protected virtual bool AllowDynamicLightingShader => true;
        protected virtual bool ForceTwoSidedMeshes => false;
        protected virtual bool FreezeDynamicBuffersAfterFirstBuild => false;

        protected virtual bool IsOverlayOnlyMesh(int mesh) => false;
        protected virtual bool ShouldRenderMesh(int mesh) => true;
        protected virtual IVertexDeformer GetVertexDeformer() => null;
        protected virtual IVertexDeformer GetVertexDeformerForMesh(int meshIndex) => GetVertexDeformer();

        public override async Task LoadContent()
        {
            await base.LoadContent();
            if (ItemModelPath != null)
                Model = await BMDLoader.Instance.Prepare(ItemModelPath);
            if (_model == null)
                return;

            for (int i = 0; i < _model.Meshes.Length; i++)
                _meshTextures[i] = await TextureLoader.Instance.PrepareAndGetTexture(_model.Meshes[i].TexturePath);
        }

        public override void Update(GameTime gameTime)
        {
            if (Status == GameControlStatus.Ready && AllowAnimationUpdates)
                Animate(gameTime);
            base.Update(gameTime);
            if (Status == GameControlStatus.Ready)
            {
                foreach (var effect in _itemEffects)
                    ItemEffectSystem.Update(effect, gameTime);
            }
        }

        private void Animate(GameTime gameTime)
        {
            var actions = _model?.Actions;
            if (actions == null || actions.Length == 0)
                return;

            var action = actions[Math.Clamp(CurrentAction, 0, actions.Length - 1)];
            int keys = Math.Max(1, action.NumAnimationKeys);
            double step = gameTime.ElapsedGameTime.TotalSeconds * 25.0 * action.PlaySpeed * AnimationSpeed;
            double time = _animTime + step;

            if (HoldOnLastFrame || !ContinuousAnimation)
                time = Math.Min(time, keys - 1);
            else if (time >= keys)
                time %= keys;

            if (time != _animTime)
            {
                _animTime = time;
                _dirty |= MeshDirtyFlags.Position;
                UpdateBones();
                AnimationUpdatesCounter++;
            }
        }

        /// <summary>Every bone's transform in model space for the current action and frame.</summary>
        public Matrix[] GetBoneTransforms() => _bones;

        private void UpdateBones()
        {
            if (_model == null)
                return;
            for (int i = 0; i < _bones.Length; i++)
                _bones[i] = ComputeBone(CurrentAction, _animTime, i, _bones);
        }

        /// <summary>A bone's model-space transform at any action and frame, without changing the object's pose.</summary>
        public bool TryComputeBoneAt(int action, double frame, int bone, out Matrix matrix)
        {
            matrix = Matrix.Identity;
            if (_model == null || bone < 0 || bone >= _model.Bones.Length || action < 0 || action >= _model.Actions.Length)
                return false;

            var chain = new Matrix[bone + 1];
            for (int i = 0; i <= bone; i++)
                chain[i] = ComputeBone(action, frame, i, chain);
            matrix = chain[bone];
            return true;
        }

        /// <summary>One bone from its keys, times its parent's transform (parents come before children).</summary>
        private Matrix ComputeBone(int action, double frame, int index, Matrix[] computed)
        {
            var bone = _model.Bones[index];
            if (ReferenceEquals(bone, BMDTextureBone.Dummy) || action < 0 || action >= bone.Keys.Length)
                return Matrix.Identity;

            var keys = bone.Keys[action];
            int count = Math.Min(keys.Positions.Length, keys.Rotations.Length);
            if (count == 0)
                return Matrix.Identity;

            double wrapped = frame % count;
            int k0 = (int)wrapped, k1 = (k0 + 1) % count;
            float t = (float)(wrapped - k0);
            var rotation = Quaternion.Slerp(keys.Rotations[k0], keys.Rotations[k1], t);
            var position = Vector3.Lerp(keys.Positions[k0], keys.Positions[k1], t);
            var local = Matrix.CreateFromQuaternion(rotation) * Matrix.CreateTranslation(position);
            return bone.Parent >= 0 && bone.Parent < index ? local * computed[bone.Parent] : local;
        }

        protected void InvalidateBuffers(MeshDirtyFlags flags) => _dirty |= flags;

        protected void SetMeshTextureOverride(int mesh, Texture2D texture)
        {
            if (mesh >= 0 && mesh < _textureOverrides.Length)
                _textureOverrides[mesh] = texture;
        }

        protected void ClearMeshTextureOverride(int mesh) => SetMeshTextureOverride(mesh, null);

        /// <summary>Skins the meshes into their vertex arrays where the pose, texture scroll or colour changed.</summary>
        protected void EnsureDynamicBuffers()
        {
            if (_model == null || (_dirty == MeshDirtyFlags.None && _buffersBuilt) || (_buffersBuilt && FreezeDynamicBuffersAfterFirstBuild))
                return;

            var color = new Color(Light) * TotalAlpha;
            for (int m = 0; m < _model.Meshes.Length; m++)
            {
                var mesh = _model.Meshes[m];
                var deformer = GetVertexDeformerForMesh(m);
                var texDeformer = deformer as ITexCoordDeformer;
                var vertices = _meshVertices[m] ??= new VertexPositionColorTexture[mesh.Triangles.Length * 3];
                for (int t = 0; t < mesh.Triangles.Length; t++)
                {
                    var tri = mesh.Triangles[t];
                    vertices[t * 3] = Skin(mesh, tri.Vertex0, tri.TexCoord0, deformer, texDeformer, color);
                    vertices[t * 3 + 1] = Skin(mesh, tri.Vertex1, tri.TexCoord1, deformer, texDeformer, color);
                    vertices[t * 3 + 2] = Skin(mesh, tri.Vertex2, tri.TexCoord2, deformer, texDeformer, color);
                }
            }

            _buffersBuilt = true;
            _dirty = MeshDirtyFlags.None;
        }

        private VertexPositionColorTexture Skin(BMDTextureMesh mesh, short vertexIndex, short texIndex,
            IVertexDeformer deformer, ITexCoordDeformer texDeformer, Color color)
        {
            var vertex = mesh.Vertices[vertexIndex];
            var bone = vertex.Node >= 0 && vertex.Node < _bones.Length ? _bones[vertex.Node] : Matrix.Identity;
            var position = Vector3.Transform(vertex.Position, bone);
            if (deformer != null)
                position = deformer.DeformVertex(vertex, position);
            var uv = texIndex >= 0 && texIndex < mesh.TexCoords.Length ? mesh.TexCoords[texIndex] : Vector2.Zero;
            if (texDeformer != null)
                uv = texDeformer.DeformTexCoord(uv.X, uv.Y);
            return new VertexPositionColorTexture(position, color, uv);
        }

        public override void Draw(GameTime gameTime)
        {
            if (Visible && _model != null)
            {
                EnsureDynamicBuffers();
                DrawModel(false);
            }
            base.Draw(gameTime);
        }

        public override void DrawAfter(GameTime gameTime)
        {
            if (Visible && _model != null)
                DrawModel(true);
            if (Visible)
            {
                foreach (var effect in _itemEffects)
                    ItemEffectSystem.Draw(effect);
            }

            base.DrawAfter(gameTime);
        }

        /// <summary>
        /// Draws the meshes of one pass: the solid meshes first (<paramref name="isAfterDraw"/> false),
        /// the blend mesh (and everything, for a transparent object) after.
        /// </summary>
        public void DrawModel(bool isAfterDraw)
        {
            if (_model == null)
                return;

            for (int mesh = 0; mesh < _model.Meshes.Length; mesh++)
            {
                if (mesh == HiddenMesh || HiddenMesh == -2 || !ShouldRenderMesh(mesh) || IsOverlayOnlyMesh(mesh))
                    continue;
                bool blended = IsTransparent || mesh == BlendMesh || BlendMesh == -2;
                if (blended == isAfterDraw)
                    DrawMesh(mesh);
            }
        }

        public void DrawMesh(int mesh)
        {
            if (_model == null || mesh < 0 || mesh >= _meshVertices.Length || _meshVertices[mesh] is not { Length: > 0 } vertices)
                return;

            bool blend = mesh == BlendMesh || BlendMesh == -2;
            var texture = _textureOverrides[mesh] ?? _meshTextures[mesh] ?? GraphicsManager.Instance.Pixel;
            Diagnostics.DrawPathCounter.Add(Diagnostics.DrawPathCounter.ModelMesh);
            DrawVertices(vertices, texture, blend ? BlendMeshState : BlendState, blend ? BlendMeshLight : 1f);
        }

        /// <summary>Draws one mesh again over itself, tinted by <paramref name="light"/>: item glow and chrome passes.</summary>
        protected void DrawMeshItemOverlay(int mesh, ItemOverlayMode mode, Vector3 light, Texture2D texture, Vector2 uvOffset, ItemOverlayBlend blend, float alpha)
        {
            if (_model == null || mesh < 0 || mesh >= _meshVertices.Length || _meshVertices[mesh] is not { Length: > 0 } vertices)
                return;

            Diagnostics.DrawPathCounter.Add(Diagnostics.DrawPathCounter.ItemOverlay);
            var tint = mode == ItemOverlayMode.BrightPass ? light * 1.5f : light;
            texture ??= _textureOverrides[mesh] ?? _meshTextures[mesh] ?? GraphicsManager.Instance.Pixel;
            if (uvOffset != Vector2.Zero)
            {
                vertices = (VertexPositionColorTexture[])vertices.Clone();
                for (int i = 0; i < vertices.Length; i++)
                    vertices[i].TextureCoordinate += uvOffset;
            }

            DrawVertices(vertices, texture, blend == ItemOverlayBlend.Additive ? Blendings.OneOneAdditive : BlendState.NonPremultiplied,
                alpha, tint);
        }

        private static readonly string[] ItemKinds =
        {
            "Sword", "Axe", "Mace", "Spear", "Bow", "Staff", "Shield", "HelmMale", "ArmorMale",
            "PantMale", "GloveMale", "BootMale", "Wing", "Helper", "Potion", "Book",
        };

        private const string ChromeTexture = "Effect/Chrome01.jpg";

        /// <summary>The model of an item kind: the item table's, else <c>Item/{Kind}{index + 1:00}.bmd</c>.</summary>
        public static string GetItemModelPath(int group, int index)
        {
            if (group < 0 || group >= ItemKinds.Length || index < 0)
                return null;
            return ItemDatabase.GetItemDefinition(new[] { (byte)(group << 4 | (index >> 8 & 0x0F)), (byte)index })?.TexturePath
                ?? $"Item/{ItemKinds[group]}{index + 1:00}.bmd";
        }

        /// <summary>
        /// Makes this object show an item (group -1: none): its kind and level for the glow rules,
        /// the extra mesh passes and the link effects, and the model that the next load reads.
        /// </summary>
        public void SetItem(int group, int index, int level, bool excellent = false, bool ancient = false)
        {
            ItemModelPath = GetItemModelPath(group, index);
            bool shown = ItemModelPath != null;
            MaterialItemGroup = shown ? group : -1;
            MaterialItemIndex = shown ? index : -1;
            ItemLevel = shown ? level : 0;
            IsExcellentItem = shown && excellent;
            IsAncientItem = shown && ancient;
        }

        /// <summary>Attaches an item effect: it ticks with this object's update and draws in its after-draw pass.</summary>
        public void AddItemEffect(ItemEffect effect)
        {
            effect.Owner = this;
            _itemEffects.Add(effect);
        }

        /// <summary>
        /// The pose and light of an item lying on the ground: weapons, shields and wings lie flat,
        /// helpers, jewels, potions and scrolls stand and turn slowly; a higher level lies brighter.
        /// </summary>
        protected void ApplyItemObjectAttribute(double totalMilliseconds)
        {
            int group = MaterialItemGroup;
            if (group < 0)
                return;
            Angle = group >= 13
                ? new Vector3(0f, 0f, (float)(totalMilliseconds * 0.001 % MathHelper.TwoPi))
                : group <= 6 || group == 12 ? new Vector3(MathHelper.PiOver2, 0f, Angle.Z) : new Vector3(0f, 0f, Angle.Z);
            int level = ItemVisualRules.GetRenderLevel(group, MaterialItemIndex, ItemLevel);
            Light = new Vector3(1f + 0.04f * Math.Clamp(level, 0, 15));
        }

        /// <summary>A mesh that only the item's extra passes draw (<see cref="WeaponMeshPasses"/>).</summary>
        protected bool IsSpecialItemOverlayOnlyMesh(int mesh)
            => WeaponMeshPasses.Find(MaterialItemGroup, MaterialItemIndex)?.OverlayOnly(mesh) ?? false;

        /// <summary>
        /// Draws the item's passes over the finished model: the chrome shine of its level, the
        /// excellent and ancient shine (<see cref="ItemVisualRules"/>), then its own passes
        /// (<see cref="WeaponMeshPasses"/>). A pass whose texture is missing is left out.
        /// </summary>
        protected void DrawSpecialItemPasses(GameTime gameTime)
        {
            int group = MaterialItemGroup, index = MaterialItemIndex;
            if (!Visible || _model == null || group < 0)
                return;

            double t = gameTime.TotalGameTime.TotalMilliseconds;
            var chromeUv = new Vector2((float)(t * 0.0001 % 1.0), (float)(t * 0.00005 % 1.0));
            int level = ItemVisualRules.GetRenderLevel(group, index, ItemLevel);
            if (level >= 5 || ItemVisualRules.GetLowLevelChromeMode(group, index) != 0)
                DrawBaseMeshOverlay(ItemOverlayMode.FilterType1, ItemVisualRules.GetChromeColor(group, index) * (level >= 7 ? 1f : 0.5f), ChromeTexture, chromeUv);
            var tint = ItemVisualRules.GetChrome2Tint(group, index);
            if (level >= 9)
                DrawBaseMeshOverlay(ItemOverlayMode.FilterType1, new Vector3(tint.X, tint.Y, tint.Z) * 0.6f, ChromeTexture, -chromeUv);
            float pulse = (float)Math.Sin(t * 0.002) * 0.25f + 0.5f;
            if (level >= 11 || tint.W > 0f)
                DrawBaseMeshOverlay(ItemOverlayMode.BrightPass, new Vector3(pulse * 0.6f), null, Vector2.Zero);
            if (IsExcellentItem && ItemVisualRules.AllowsExcellentGlow(group, index))
                DrawBaseMeshOverlay(ItemOverlayMode.FilterType1, new Vector3(pulse * 0.4f, pulse * 0.6f, pulse), ChromeTexture, new Vector2(0f, (float)(t * 0.0002 % 1.0)));
            if (IsAncientItem)
                DrawBaseMeshOverlay(ItemOverlayMode.FilterType1, ItemVisualRules.GetAncientColor(group, index) * pulse, ChromeTexture, chromeUv);

            if (WeaponMeshPasses.Find(group, index) is not { } spec)
                return;
            foreach (var pass in spec.Passes)
            {
                bool chrome = pass.Mode is WeaponMeshPasses.Mode.Chrome or WeaponMeshPasses.Mode.Chrome4 or WeaponMeshPasses.Mode.Chrome5;
                string path = pass.Texture ?? (chrome ? ChromeTexture : null);
                var texture = path == null ? null : ItemTexture(path);
                if (path != null && texture == null)
                    continue;
                var mode = pass.Mode is WeaponMeshPasses.Mode.Texture ? ItemOverlayMode.BrightPass : ItemOverlayMode.FilterType1;
                var blend = pass.Opaque || pass.BlendAlpha >= 0f ? ItemOverlayBlend.Alpha : ItemOverlayBlend.Additive;
                DrawMeshItemOverlay(pass.Mesh, mode, pass.Color(t), texture, pass.Uv?.Invoke(t) ?? (chrome ? chromeUv : Vector2.Zero),
                    blend, pass.BlendAlpha >= 0f ? pass.BlendAlpha : 1f);
            }
        }

        /// <summary>One additive overlay over every mesh the model draws itself.</summary>
        private void DrawBaseMeshOverlay(ItemOverlayMode mode, Vector3 light, string texturePath, Vector2 uv)
        {
            var texture = texturePath == null ? null : ItemTexture(texturePath);
            if (texturePath != null && texture == null)
                return;
            for (int mesh = 0; mesh < _model.Meshes.Length; mesh++)
            {
                if (mesh != HiddenMesh && HiddenMesh != -2 && ShouldRenderMesh(mesh) && !IsOverlayOnlyMesh(mesh))
                    DrawMeshItemOverlay(mesh, mode, light, texture, uv, ItemOverlayBlend.Additive, 1f);
            }
        }

        /// <summary>A pass texture once it has loaded (null until then, and for a missing file).</summary>
        private static Texture2D ItemTexture(string path)
        {
            var texture = TextureLoader.Instance.GetTexture2D(path);
            if (texture == null)
                _ = TextureLoader.Instance.Prepare(path);
            return texture;
        }

        /// <summary>One line per mesh: index, texture, triangles, and whether it is hidden, blended or overlay-only.</summary>
        public string DescribeMeshesForDiagnostics()
        {
            if (_model == null)
                return "no model";

            var parts = new List<string>();
            for (int mesh = 0; mesh < _model.Meshes.Length; mesh++)
            {
                var m = _model.Meshes[mesh];
                bool hidden = mesh == HiddenMesh || HiddenMesh == -2 || !ShouldRenderMesh(mesh);
                bool blend = mesh == BlendMesh || BlendMesh == -2;
                parts.Add($"#{mesh} tex={m.TexturePath} loaded={(_textureOverrides[mesh] ?? _meshTextures[mesh]) != null} tris={m.Triangles.Length}" +
                          (hidden ? " hidden" : "") + (blend ? " blend" : "") + (IsOverlayOnlyMesh(mesh) ? " overlayOnly" : ""));
            }

            return string.Join(" | ", parts);
        }

        /// <summary>What decides how the object draws this frame: visibility, hover, light, alpha and blending.</summary>
        public string DescribeDrawStateForDiagnostics()
            => $"{GetType().Name} type={Type} status={Status} visible={Visible} hidden={Hidden} outOfView={OutOfView} hover={IsMouseHover} " +
               $"interactive={Interactive} light={Light} alpha={Alpha:F2} totalAlpha={TotalAlpha:F2} transparent={IsTransparent} " +
               $"blend={BlendState?.Name} blendMesh={BlendMesh} blendMeshLight={BlendMeshLight:F2} hiddenMesh={HiddenMesh} " +
               $"action={CurrentAction} frame={_animTime:F1} itemLevel={ItemLevel} meshes={_model?.Meshes?.Length ?? 0}";

        public override void Dispose()
        {
            foreach (var effect in _itemEffects)
                effect.Dispose();
            _itemEffects.Clear();
            base.Dispose();
        }

        private void DrawVertices(VertexPositionColorTexture[] vertices, Texture2D texture, BlendState blend, float lightScale, Vector3? tint = null)
        {
            var device = GraphicsDevice;
            var effect = GraphicsManager.Instance.AlphaTestEffect3D;
            if (device == null || effect == null)
                return;

            var prevBlend = device.BlendState;
            var prevDepth = device.DepthStencilState;
            var prevRasterizer = device.RasterizerState;
            try
            {
                device.BlendState = blend;
                device.DepthStencilState = DepthState;
                if (ForceTwoSidedMeshes)
                    device.RasterizerState = RasterizerState.CullNone;
                effect.World = WorldPosition;
                effect.View = Camera.Instance.View;
                effect.Projection = Camera.Instance.Projection;
                effect.Texture = texture;
                effect.VertexColorEnabled = true;
                effect.DiffuseColor = (tint ?? Vector3.One) * lightScale;
                effect.Alpha = 1f;
                foreach (var pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, 0, vertices.Length / 3);
                    LastFrameModelFallbackDrawCalls++;
                }
            }
            finally
            {
                device.BlendState = prevBlend;
                device.DepthStencilState = prevDepth;
                device.RasterizerState = prevRasterizer;
            }
        }
    }
}
