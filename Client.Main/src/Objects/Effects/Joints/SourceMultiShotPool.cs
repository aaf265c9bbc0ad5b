/*
 * Runs a fixed pool of multishot ring models in three types. LoadAsync must run first: it builds
 * one shared renderer per type and reads that type's key count. A type whose asset is missing or
 * fails to load stays null, so its rings still tick but are never drawn. Each SpawnSet fills three
 * slots. Move then advances every live ring's scale, light, frame and life by a time factor. Draw
 * pushes each ring's frame and transform into its type's shared renderer and draws it Count times.
 */
using Client.Data.BMD;
using Client.Main.Controls;
using Microsoft.Xna.Framework;
using System;
using System.Threading.Tasks;

namespace Client.Main.Objects.Effects.Joints;

/// <summary>
/// Retail TMonsterSkillMultiShot: multishot01/02/03 BMDs are models, not sprites.
/// Each life slot starts in "pop-open" (sequential single animation), finishes
/// there, then continuously animates. Growth per type follows
/// CreateMultiShot01/02/03 (MultiShot01: InitialScale-0.2f; MultiShot02:
/// InitialScale-0.3f; MultiShot03: 2.f-0.25f). 12-16 frame life, blend = life/18.
/// </summary>
internal sealed class SourceMultiShotPool
{
    private static readonly string[] Paths =
    {
        "Effect/multishot01.bmd",
        "Effect/multishot02.bmd",
        "Effect/multishot03.bmd"
    };

    /// <summary>
    /// Indexed by ring type. The lifetime also sets the light: type 0 starts at 16/18 ≈ 0.89 and
    /// fades toward zero as its life runs out.
    /// </summary>
    private static readonly float[] LifeTimes = { 16f, 13f, 12f };
    private static readonly float[] Growth = { 0.2f, 0.3f, 0.25f };

    private struct Ring
    {
        public bool Live;
        public bool Animating; // still playing the initial pop-open pass
        public int Type;
        public int Count;
        public Vector3 Position;
        public Vector3 AngleRadians;
        public Vector3 Light;
        public float Scale;
        public float BlendMeshLight;
        public float LifeTime;
        public float Frame;
    }
    /// <summary>
    /// Holds three slots per set. When every slot is live, Add finds no free slot and the new ring
    /// is dropped without notice.
    /// </summary>
    private readonly Ring[] _rings;
    private readonly SourceModelRenderer[] _renderers = new SourceModelRenderer[3];
    /// <summary>
    /// Defaults to 1, so a type that never loads has totalFrames 1 in Move and never advances its
    /// frame.
    /// </summary>
    private readonly int[] _keys = { 1, 1, 1 };
    private int _live;

    public SourceMultiShotPool(int sets)
    {
        // A sets value of 0 gives an empty pool, so every Add is dropped.
        _rings = new Ring[sets * 3];
    }

    public bool HasLive => _live > 0;

    public async Task LoadAsync(WorldControl world)
    {
        for (int t = 0; t < 3; t++)
        {
            if (!await Client.Main.Content.BMDLoader.Instance.AssetExist(Paths[t]))
                continue;
            var renderer = new SourceModelRenderer(Paths[t])
            {
                AnimationSpeed = 0f // current-frame driven; the pop-open animation is manual
            };
            if (await renderer.LoadInto(world))
            {
                _renderers[t] = renderer;
                // Uses the key count of action 0. A model with no actions, or a count below 1,
                // falls back to 1.
                _keys[t] = Math.Max(1, renderer.Model?.Actions?.Length > 0
                    ? renderer.Model.Actions[0].NumAnimationKeys : 1);
            }
        }
    }

    public void SpawnSet(Vector3 position, Vector3 angleDeg, Vector3 light)
    {
        // The two-unit offset is rotated by the caller's angle and applies only to the type 2 and
        // type 1 rings. The type 0 ring stays at the given position.
        var offset = SourceJointMath.Rotate(new Vector3(0f, 20f, 0f), angleDeg);
        Add(2, 2, position + offset, angleDeg, light); // RedRing: the two sides
        Add(0, 3, position, angleDeg, light);
        Add(1, 2, position + offset, angleDeg, light);
    }

    private void Add(int type, int count, Vector3 position, Vector3 angleDeg, Vector3 light)
    {
        for (int i = 0; i < _rings.Length; i++)
        {
            ref var r = ref _rings[i];
            if (r.Live) continue;
            r.Live = true;
            r.Animating = true;
            r.Type = type;
            r.Count = count;
            // Every ring is also moved by a fixed local offset, rotated by the same angle as the
            // set offset.
            r.Position = position + SourceJointMath.Rotate(new Vector3(-10f, -60f, 135f), angleDeg);
            r.AngleRadians = new Vector3(
                MathHelper.ToRadians(angleDeg.X),
                MathHelper.ToRadians(angleDeg.Y),
                MathHelper.ToRadians(angleDeg.Z));
            r.Light = light;
            // Scale starts at zero, so the ring grows from nothing. Type 1 at factor 1 reaches 0.3
            // after one tick.
            r.Scale = 0f;
            r.LifeTime = LifeTimes[type];
            r.BlendMeshLight = r.LifeTime / 18f;
            r.Frame = 0f;
            _live++;
            return;
        }
    }

    public void Move(float factor)
    {
        if (_live == 0) return;
        for (int i = 0; i < _rings.Length; i++)
        {
            ref var r = ref _rings[i];
            if (!r.Live) continue;
            r.Scale += Growth[r.Type] * factor;
            // The light is read before the life drops below, so Draw sees the value from before
            // this tick's decrement.
            r.BlendMeshLight = r.LifeTime / 18f;
            int totalFrames = _keys[r.Type];
            if (r.Animating && totalFrames > 1)
            {
                r.Frame += factor;
                // The pop-open pass advances one frame per factor unit. It stops exactly on
                // totalFrames and then hands over to the looping branch.
                if (r.Frame >= totalFrames)
                {
                    r.Frame = totalFrames;
                    r.Animating = false;
                }
            }
            r.LifeTime -= factor;
            if (r.LifeTime <= 0f)
            {
                r.Live = false;
                _live--;
            }
            else if (!r.Animating && totalFrames > 1)
            {
                // The loop runs at a sixth of the pop-open rate. On wrap the fraction is kept:
                // with 10 keys, frame 10.2 becomes 0.2.
                r.Frame += factor / 6f; // 4 render fps (RenderFrame 0.25)
                if (r.Frame >= totalFrames)
                {
                    int whole = (int)r.Frame;
                    r.Frame = whole % totalFrames + (r.Frame - whole);
                }
            }
        }
    }

    public void Draw(GameTime gameTime)
    {
        if (_live == 0) return;
        for (int i = 0; i < _rings.Length; i++)
        {
            ref var r = ref _rings[i];
            var renderer = r.Live ? _renderers[r.Type] : null;
            if (renderer == null) continue;
            // After pop-open the frame can equal the key count, so it is held just under the last
            // key. With 10 keys it becomes 9.99.
            renderer.SetAnimationTime(MathF.Min(r.Frame, _keys[r.Type] - 0.01f));
            renderer.Update(gameTime);
            Vector3 light = r.Light * r.BlendMeshLight;
            // The same instance is drawn Count times at one spot, so the additive passes stack its
            // brightness.
            for (int k = 0; k < r.Count; k++)
                renderer.DrawInstance(r.Position, r.AngleRadians, r.Scale, light, 1f);
        }
    }

    public void Dispose()
    {
        for (int t = 0; t < 3; t++)
        {
            // Disposes the three shared renderers. The rings are not cleared.
            _renderers[t]?.Dispose();
            _renderers[t] = null;
        }
    }
}
