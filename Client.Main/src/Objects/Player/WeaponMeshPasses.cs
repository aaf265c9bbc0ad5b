/*
 * Holds a static lookup table that maps a (group, index) key to a Spec, which is an ordered array
 * of render passes plus a per-mesh OverlayOnly predicate. The table is filled once in the static
 * constructor, and Find is the only way callers read it. Private factory helpers build each Pass,
 * and they differ only in the Mode, texture, UV and colour they preset. A Pass stores no time
 * itself. Its Color and Uv are functions of a double time value t that the caller supplies, so the
 * same Spec instance can be evaluated every frame.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Client.Main.Objects.Player;

/// <summary>
/// Because the class is static, the process holds only one table, and every caller sees the same
/// Spec and Pass objects.
/// </summary>
internal static class WeaponMeshPasses
{
    /// <summary>
    /// This is a mutable reference type. Find hands out the stored instances, so any change a
    /// caller makes to a field changes that pass for all later lookups.
    /// </summary>
    internal sealed class Pass
    {
        /// <summary>
        /// Mesh is an index into the item's meshes. Several passes in one Spec may name the same
        /// index: (0,19) applies Metal(0) and then ScrollChrome(0), and (5,32) lists Bright(3)
        /// twice.
        /// </summary>
        public int Mesh;
        /// <summary>
        /// Each helper presets this field. The two hand-built passes, in (0,25) and (6,16), use
        /// Texture mode.
        /// </summary>
        public Mode Mode;
        /// <summary>
        /// Uv is null unless a UV function was given. Sweep and ScrollChrome always set it. Bright
        /// sets it only when its uv argument is non-null.
        /// </summary>
        public Func<double, Vector2>? Uv;
        /// <summary>
        /// Texture is null for Bright, Metal, Chrome4, Chrome5 and Chrome without a texture
        /// argument, and for the hand-built (6,16) pass. The other passes carry a relative asset
        /// path.
        /// </summary>
        public string? Texture;
        /// <summary>
        /// Color defaults to white (1,1,1) for any t. Helpers that take an optional colour fall
        /// back to the same constant function.
        /// </summary>
        public Func<double, Vector3> Color = _ => Vector3.One;
        /// <summary>
        /// Only Metal sets Opaque to true. Every other helper and hand-built pass leaves it false.
        /// </summary>
        public bool Opaque;
        /// <summary>
        /// BlendAlpha stays -1 unless it is set. Only the hand-built passes in (0,25) and (6,16)
        /// set it, both to 0.5.
        /// </summary>
        public float BlendAlpha = -1f;
    }

    /// <summary>
    /// Bright, GlowPass and ScrollChrome produce Texture. Sweep produces ClampedTexture, and Metal
    /// produces Metal. Chrome, Chrome4 and Chrome5 produce the modes of the same names.
    /// </summary>
    internal enum Mode { Texture, Chrome, ClampedTexture, Metal, Chrome4, Chrome5 }

    /// <summary>
    /// Spec is one table entry. Its two fields together describe the special passes for a single
    /// (group, index) key.
    /// </summary>
    internal sealed class Spec
    {
        /// <summary>
        /// OverlayOnly is given a mesh index and returns false for every index unless an entry
        /// overrides it. Examples: (0,22) returns true for any mesh except 0, and (3,11) returns
        /// true for meshes 0 and 1, or any negative index.
        /// </summary>
        public Func<int, bool> OverlayOnly = static _ => false;
        /// <summary>
        /// Passes starts as an empty array rather than null, so an entry that sets only OverlayOnly
        /// still yields a usable, zero-length pass list. The array order is the order in which
        /// passes are listed.
        /// </summary>
        public Pass[] Passes = Array.Empty<Pass>();
    }

    /// <summary>
    /// The keys are value tuples, so the lookup compares group and index by value. The field is
    /// readonly, but the dictionary is written only by the static constructor.
    /// </summary>
    private static readonly Dictionary<(int Group, int Index), Spec> Specs;

    /// <summary>
    /// Sin takes a double so that large t values keep their precision. It returns a float so that
    /// the result can be mixed directly with the float constants in the colour lambdas.
    /// </summary>
    private static float Sin(double x) => (float)Math.Sin(x);

    /// <summary>
    /// The `?? (_ =&gt; Vector3.One)` fallback is needed because an explicit null argument would
    /// overwrite the field initializer's default. Without it, Color could end up null.
    /// </summary>
    private static Pass Bright(int mesh, Func<double, Vector3>? color = null, Func<double, Vector2>? uv = null)
        => new() { Mesh = mesh, Mode = Mode.Texture, Color = color ?? (_ => Vector3.One), Uv = uv };

    /// <summary>
    /// An optional texture path replaces the null Texture. Only (4,19) passes one; all other Chrome
    /// calls leave it null.
    /// </summary>
    private static Pass Chrome(int mesh, Func<double, Vector3>? color = null, string? texture = null)
        => new() { Mesh = mesh, Mode = Mode.Chrome, Color = color ?? (_ => Vector3.One), Texture = texture };

    /// <summary>
    /// The Sweep callers wrap time with `(long)t % N`, so the offset repeats. For example, in
    /// (0,22) t = 0 gives u = -0.7, t = 2000 gives 0.1, and t = 3999 gives about 0.9. At t = 4000
    /// the offset jumps back to -0.7. A negative t yields a negative remainder under C# semantics.
    /// </summary>
    private static Pass Sweep(int mesh, string texture, Func<double, Vector2> uv, Func<double, Vector3>? color = null)
        => new() { Mesh = mesh, Mode = Mode.ClampedTexture, Texture = texture, Uv = uv, Color = color ?? (_ => Vector3.One) };

    /// <summary>
    /// Grey builds a colour with all three channels equal to value.
    /// </summary>
    private static Vector3 Grey(float value) => new(value);

    /// <summary>
    /// GlowPass computes brightness as max(0, (sin(t·speed) + offset)·scale). With (14,53)'s speed
    /// 0.0015, offset 1.5 and scale 0.5, t = 0 gives 0.75, and the value swings between 0.25 and
    /// 1.25 over a period of about 2π/0.0015 ≈ 4189 units of t. With offset 1 and scale 0.5, the
    /// value runs from 0 to 1.
    /// </summary>
    private static Pass GlowPass(int mesh, string texture, double speed, float offset, float scale)
        => new()
        {
            Mesh = mesh,
            Mode = Mode.Texture,
            Texture = texture,
            Color = t => Grey(MathF.Max(0f, (Sin(t * speed) + offset) * scale)),
        };

    /// <summary>
    /// With brightMesh1 set, the glow pass is followed by an untinted Bright(1). When mesh is also
    /// 1, as in (13,43), both passes target the same mesh.
    /// </summary>
    private static Spec Glow(int mesh, string texture, double speed, float offset, float scale, bool brightMesh1 = false)
        => new()
        {
            Passes = brightMesh1
                ? new[] { GlowPass(mesh, texture, speed, offset, scale), Bright(1) }
                : new[] { GlowPass(mesh, texture, speed, offset, scale) },
        };

    /// <summary>
    /// Chrome4 works like Chrome but sets Mode.Chrome4 and takes no texture argument.
    /// </summary>
    private static Pass Chrome4(int mesh, Func<double, Vector3>? color = null)
        => new() { Mesh = mesh, Mode = Mode.Chrome4, Color = color ?? (_ => Vector3.One) };

    /// <summary>
    /// Chrome5 is the same as Chrome4 except that it sets Mode.Chrome5.
    /// </summary>
    private static Pass Chrome5(int mesh, Func<double, Vector3>? color = null)
        => new() { Mesh = mesh, Mode = Mode.Chrome5, Color = color ?? (_ => Vector3.One) };

    /// <summary>
    /// Metal sets no colour, UV or texture, so Color keeps its white default.
    /// </summary>
    private static Pass Metal(int mesh) => new() { Mesh = mesh, Mode = Mode.Metal, Opaque = true };

    /// <summary>
    /// ScrollChrome always uses the Effect/Chrome01.jpg texture in plain Texture mode. Its uv
    /// function sets the scroll direction, for example (0, -t·0.0001) in (2,13).
    /// </summary>
    private static Pass ScrollChrome(int mesh, Func<double, Vector2> uv, Func<double, Vector3>? color = null)
        => new()
        {
            Mesh = mesh,
            Mode = Mode.Texture,
            Texture = "Effect/Chrome01.jpg",
            Uv = uv,
            Color = color ?? (_ => Vector3.One),
        };

    /// <summary>
    /// A negative group returns null without touching the dictionary, and so does an unknown key. A
    /// hit returns the stored Spec itself, not a copy.
    /// </summary>
    public static Spec? Find(int group, int index)
        => group >= 0 && Specs.TryGetValue((group, index), out var spec) ? spec : null;

    /// <summary>
    /// The runtime runs this constructor exactly once, before Specs is first read. If building any
    /// entry threw an exception, every later use of the type would fail with a
    /// TypeInitializationException. The lambdas stored here, including those that call
    /// MuGame.Random, run only when a caller evaluates them.
    /// </summary>
    static WeaponMeshPasses()
    {
        // The indexer-style initializer assigns each key in turn, so a repeated key would silently
        // replace the earlier entry instead of throwing. In (0,26), Bright(5)'s v offset is
        // ((int)(t·0.05) % 16) / 4 · 0.25 using integer division. At t = 100 the value is 5 % 16 =
        // 5, then 5 / 4 = 1, then 1 · 0.25 = 0.25. The offset therefore steps through 0, 0.25, 0.5
        // and 0.75, holding each step for 80 units of t and repeating every 320. The (6,15) and
        // (6,16) UV functions ignore t and draw two MuGame.Random.Next(10) values scaled by 0.1 on
        // every call.
        Specs = new()
        {
            [(0, 19)] = new()
            {
                OverlayOnly = static m => m == 0,
                Passes = new[] { Metal(0), ScrollChrome(0, t => new Vector2(0f, (float)(t * 0.0001))) },
            },
            [(0, 20)] = new()
            {
                Passes = new[]
                {
                    Bright(2, t => Grey(Sin(t * 0.0008) * 0.7f + 0.5f)),
                    Bright(1),
                    Chrome(3, _ => new Vector3(0.43f, 0.14f, 0.6f)),
                },
            },
            [(0, 21)] = new() { Passes = new[] { Bright(0, null, t => new Vector2((float)(t * 0.0005), (float)(t * 0.0005))) } },
            [(0, 22)] = new()
            {
                OverlayOnly = static m => m != 0,
                Passes = new[]
                {
                    Sweep(0, "Effect/Chrome07.jpg", t => new Vector2((float)(((long)t % 4000) * 0.0004 - 0.7), 0f), _ => new Vector3(1f, 0.7f, 0.4f)),
                },
            },
            [(0, 23)] = new()
            {
                Passes = new[]
                {
                    Bright(0),
                    Bright(2, t => new Vector3(Sin(t * 0.0015) * 0.03f + 0.3f, Sin(t * 0.0015) * 0.03f + 0.3f, Sin(t * 0.0015) * 0.03f + 0.4f)),
                    Bright(1, _ => new Vector3(0.2f, 0.2f, 0.4f)),
                },
            },
            [(0, 25)] = new()
            {
                OverlayOnly = static m => m == 1,
                Passes = new[]
                {
                    new Pass { Mesh = 1, Mode = Mode.Texture, Texture = "Effect/Lava.jpg", BlendAlpha = 0.5f },
                    Bright(1, _ => Grey(0.7f), t => new Vector2(0f, (float)(t * 0.0009))),
                },
            },
            [(0, 26)] = new()
            {
                OverlayOnly = static m => m switch { 1 or 3 or 4 or 5 => true, _ => false },
                Passes = new[]
                {
                    Bright(1, _ => new Vector3(1f, 0f, 0.2f)),
                    Chrome(1),
                    Bright(3),
                    Bright(4),
                    Bright(5, null, t => new Vector2(0f, ((int)(t * 0.05) % 16) / 4 * 0.25f)),
                },
            },
            [(0, 27)] = new() { Passes = new[] { Chrome(1) } },
            [(0, 28)] = new()
            {
                Passes = new[]
                {
                    Bright(2),
                    Bright(1, t => Grey(Sin(t * 0.001) * 0.6f + 0.4f)),
                },
            },
            [(0, 31)] = new()
            {
                OverlayOnly = static m => m is 0 or 2,
                Passes = new[]
                {
                    Bright(1, t => Grey(MathF.Max(0f, Sin(t * 0.01)))),
                    Chrome(0),
                    Bright(2, t => Grey(Sin(t * 0.001) * 0.5f + 0.5f), t => new Vector2((float)(t * 0.0001), (float)(-t * 0.0005))),
                },
            },
            [(2, 7)] = new()
            {
                Passes = new[]
                {
                    Bright(2, t => Grey(MathF.Max(0f, Sin(t * 0.001) * 0.5f + 0.3f)), t => new Vector2((float)(t * 0.001), (float)(-t * 0.0005))),
                },
            },
            [(2, 8)] = new() { Passes = new[] { Bright(0, t => Grey(Sin(t * 0.001) * 0.6f + 0.4f)) } },
            [(2, 9)] = new()
            {
                Passes = new[]
                {
                    Bright(0, t => new Vector3(0.1f, 0.3f, 1f) * (Sin(t * 0.001) * 0.6f + 0.4f)),
                    new Pass { Mesh = 1, Mode = Mode.Texture, Texture = "Effect/Chrome01.jpg", Color = _ => new Vector3(0.6f, 0.8f, 1f), Uv = t => new Vector2(0f, (float)(t * 0.0003)) },
                },
            },
            [(2, 10)] = new() { OverlayOnly = static m => m == 2, Passes = new[] { Bright(2, null, t => new Vector2((float)(t * 0.0005), (float)(t * 0.0005))) } },
            [(2, 11)] = new() { Passes = new[] { Chrome(1, t => Grey(Sin(t * 0.001) * 0.3f + 0.7f)) } },
            [(2, 13)] = new() { Passes = new[] { ScrollChrome(0, t => new Vector2(0f, (float)(-t * 0.0001))) } },
            [(2, 14)] = new()
            {
                OverlayOnly = static m => m != 0,
                Passes = new[]
                {
                    Sweep(0, "Effect/Chrome06.jpg", t => new Vector2((float)(((long)t % 4000) * 0.0002 - 0.3), (float)(((long)t % 4000) * 0.0002 - 0.3))),
                },
            },
            [(2, 16)] = new()
            {
                OverlayOnly = static m => m == 1,
                Passes = new[] { Bright(1), Bright(3), Bright(2) },
            },
            [(3, 10)] = new() { Passes = new[] { Bright(1, null, t => new Vector2((float)(t * 0.0001), (float)(t * 0.0005))) } },
            [(4, 18)] = new()
            {
                OverlayOnly = static m => m == 0,
                Passes = new[] { Metal(0), ScrollChrome(0, t => new Vector2(0f, (float)(-t * 0.0001))) },
            },
            [(4, 19)] = new()
            {
                Passes = new[]
                {
                    ScrollChrome(0, t => new Vector2((float)(-t * 0.0002), 0f), _ => new Vector3(0.8f, 0f, 0.8f)),
                    Chrome(0, null, "Effect/bab2.jpg"),
                },
            },
            [(4, 21)] = new()
            {
                OverlayOnly = static m => m != 0,
                Passes = new[]
                {
                    Sweep(0, "Effect/Chrome06.jpg", t => new Vector2((float)(((long)t % 4000) * 0.0002 - 0.3), (float)(((long)t % 4000) * 0.0002 - 0.3))),
                },
            },
            [(4, 22)] = new()
            {
                OverlayOnly = static m => m == 1,
                Passes = new[] { Bright(1), Bright(2), Chrome5(2, _ => Grey(0.5f)) },
            },
            [(2, 12)] = new() { Passes = new[] { Bright(1), Bright(3) } },
            [(2, 18)] = new()
            {
                OverlayOnly = static m => m == 1,
                Passes = new[] { Bright(1, _ => Grey(0.5f)) },
            },
            [(3, 11)] = new()
            {
                OverlayOnly = static m => m <= 1,
                Passes = new[] { Bright(0, _ => Grey(0.4f)), Bright(1, _ => Grey(0.8f)) },
            },
            [(4, 20)] = new()
            {
                OverlayOnly = static m => m is 3 or 4,
                Passes = new[]
                {
                    Bright(3, t => Grey(Sin(t * 0.002) * 0.3f + 0.5f)),
                    Bright(4, t => Grey(Sin(t * 0.002) * 0.3f + 0.5f)),
                },
            },
            [(5, 11)] = new()
            {
                Passes = new[] { Chrome(1, _ => Grey(0.2f)), Bright(0, t => Grey(MathF.Max(0f, Sin(t * 0.005)))), Chrome4(0) },
            },
            [(5, 18)] = new() { Passes = new[] { Bright(1) } },
            [(5, 19)] = new() { Passes = new[] { Bright(1, t => Grey(MathF.Max(0f, (Sin(t * 0.002) + 0.5f) * 0.5f))) } },
            [(5, 10)] = new()
            {
                OverlayOnly = static m => m == 0,
                Passes = new[] { Metal(0), ScrollChrome(0, t => new Vector2(0f, (float)(-t * 0.0001))) },
            },
            [(5, 12)] = new()
            {
                OverlayOnly = static m => m != 0,
                Passes = new[]
                {
                    Sweep(0, "Effect/energy01.jpg", t => new Vector2((float)(((long)t % 2000) * 0.0002 - 0.3), (float)(((long)t % 2000) * 0.0002 - 0.3))),
                },
            },
            [(5, 13)] = new()
            {
                OverlayOnly = static m => m == 1,
                Passes = new[] { Bright(1, null, t => new Vector2((float)(t * 0.0009), (float)(t * 0.0009))) },
            },
            [(5, 30)] = new() { Passes = new[] { Bright(1, _ => new Vector3(1f, 0.5f, 0.5f)) } },
            [(5, 31)] = new()
            {
                Passes = new[]
                {
                    Bright(1),
                    new Pass { Mesh = 0, Mode = Mode.Texture, Texture = "Item/soketmagic_stape02.jpg", Color = t => Grey(3f * (MathF.Abs(Sin(t * 0.001)) + 0.1f)) },
                },
            },
            [(5, 32)] = new() { Passes = new[] { Chrome(0), Bright(2), Bright(3), Bright(3) } },

            [(14, 53)] = Glow(0, "Item/partCharge1/bujuck01alpa.jpg", 0.0015, 1.5f, 0.5f),
            [(14, 54)] = Glow(0, "Item/partCharge1/juju_R.jpg", 0.0015, 1.2f, 0.4f, brightMesh1: true),
            [(14, 58)] = Glow(0, "Item/partCharge1/expensiveitem01_R.jpg", 0.0015, 1, 0.5f, brightMesh1: true),
            [(14, 59)] = Glow(0, "Item/partCharge1/expensiveitem02a_R.jpg", 0.0015, 1, 0.5f, brightMesh1: true),
            [(14, 60)] = Glow(0, "Item/partCharge1/expensiveitem02b_R.jpg", 0.0015, 1, 0.5f, brightMesh1: true),
            [(14, 61)] = Glow(0, "Item/partCharge1/expensiveitem03a_R.jpg", 0.0015, 1, 0.5f),
            [(14, 62)] = Glow(0, "Item/partCharge1/expensiveitem03b_R.jpg", 0.0015, 1, 0.5f),
            [(14, 83)] = Glow(0, "Item/partCharge1/expensiveitem03b_R.jpg", 0.0015, 1, 0.5f),
            [(14, 65)] = Glow(0, "Item/deathbeamstone_R.jpg", 0.0015, 1.5f, 0.4f),
            [(14, 66)] = Glow(0, "Item/hellhorn_R.jpg", 0.0015, 1.5f, 0.4f),
            [(14, 67)] = Glow(0, "Item/phoenixfeather_R.tga", 0.0015, 1.5f, 0.4f),
            [(14, 68)] = new()
            {
                Passes = new[]
                {
                    GlowPass(1, "Item/Deye_R.jpg", 0.0015, 1.5f, 0.4f),
                    Chrome(1, _ => Grey(0.2f)),
                },
            },
            [(14, 91)] = Glow(0, "Item/partCharge3/alicecard_R.tga", 0.0015, 1.2f, 0.4f, brightMesh1: true),
            [(14, 92)] = Glow(0, "Item/partCharge3/jujug_R.jpg", 0.0015, 1.2f, 0.4f, brightMesh1: true),
            [(14, 93)] = Glow(0, "Item/partCharge3/jujul_R.jpg", 0.0015, 1.2f, 0.4f, brightMesh1: true),
            [(14, 95)] = Glow(0, "Item/partCharge3/jujum_R.jpg", 0.0015, 1.2f, 0.4f, brightMesh1: true),
            [(14, 145)] = Glow(0, "Item/partCharge8/rareitem_ticket_7_body.jpg", 0.0015, 1, 0.5f),
            [(14, 146)] = Glow(0, "Item/partCharge8/rareitem_ticket_8_body.jpg", 0.0015, 1, 0.5f),
            [(14, 147)] = Glow(0, "Item/partCharge8/rareitem_ticket_9_body.jpg", 0.0015, 1, 0.5f),
            [(14, 148)] = Glow(0, "Item/partCharge8/rareitem_ticket_10_body.jpg", 0.0015, 1, 0.5f),
            [(14, 149)] = Glow(0, "Item/partCharge8/rareitem_ticket_11_body.jpg", 0.0015, 1, 0.5f),
            [(14, 150)] = Glow(0, "Item/partCharge8/rareitem_ticket_12_body.jpg", 0.0015, 1, 0.5f),
            [(13, 43)] = Glow(1, "Item/partCharge1/monmark01a.jpg", 0.001, 1.5f, 0.25f, brightMesh1: true),
            [(13, 93)] = Glow(1, "Item/partCharge1/monmark01a.jpg", 0.001, 1.5f, 0.25f, brightMesh1: true),
            [(13, 44)] = Glow(1, "Item/partCharge1/monmark02a.jpg", 0.001, 1.5f, 0.25f, brightMesh1: true),
            [(13, 94)] = Glow(1, "Item/partCharge1/monmark02a.jpg", 0.001, 1.5f, 0.25f, brightMesh1: true),
            [(13, 116)] = Glow(1, "Item/partCharge1/monmark02a.jpg", 0.001, 1.5f, 0.25f, brightMesh1: true),
            [(13, 45)] = Glow(1, "Item/partCharge1/monmark03a.jpg", 0.001, 1.5f, 0.25f, brightMesh1: true),
            [(13, 46)] = Glow(0, "Item/partCharge1/entrance_R.jpg", 0.0015, 1.2f, 0.3f),
            [(13, 47)] = Glow(0, "Item/partCharge1/entrance_R.jpg", 0.0015, 1.2f, 0.3f),
            [(13, 48)] = Glow(0, "Item/partCharge1/entrance_R.jpg", 0.0015, 1.2f, 0.3f),
            [(13, 61)] = Glow(0, "Item/partCharge1/entrance_R.jpg", 0.0015, 1.2f, 0.3f),
            [(13, 125)] = Glow(0, "Item/partCharge8/DoppelCard.jpg", 0.0015, 1.2f, 0.3f),
            [(13, 126)] = Glow(0, "Item/partCharge8/BarcaCard.jpg", 0.0015, 1.2f, 0.3f),
            [(13, 127)] = Glow(0, "Item/partCharge8/Barca7Card.jpg", 0.0015, 1.2f, 0.3f),

            [(6, 15)] = new()
            {
                OverlayOnly = static m => m is 1 or 2,
                Passes = new[]
                {
                    Chrome(2),
                    Bright(1, null, _ => new Vector2(MuGame.Random.Next(10) * 0.1f, MuGame.Random.Next(10) * 0.1f)),
                    Bright(2, t => Grey(Sin(t * 0.001) * 0.4f + 0.6f), t => new Vector2((float)(t * 0.0001), (float)(t * 0.0005))),
                },
            },
            [(6, 16)] = new()
            {
                OverlayOnly = static m => m is 2 or 3,
                Passes = new[]
                {
                    Bright(2, null, t => new Vector2((float)(t * 0.0005), 0f)),
                    new Pass { Mesh = 3, Mode = Mode.Texture, BlendAlpha = 0.5f, Uv = _ => new Vector2(MuGame.Random.Next(10) * 0.1f, MuGame.Random.Next(10) * 0.1f) },
                },
            },
            [(6, 17)] = new() { Passes = new[] { Bright(1), Chrome(2) } },
            [(6, 18)] = new() { OverlayOnly = static m => m == 1, Passes = new[] { Bright(1) } },
            [(6, 19)] = new()
            {
                OverlayOnly = static m => m != 0,
                Passes = new[] { Bright(1), Bright(2, t => Grey(MathF.Abs(Sin(t * 0.001)))) },
            },
            [(6, 20)] = new() { Passes = new[] { Bright(1) } },
            [(6, 21)] = new()
            {
                OverlayOnly = static m => m != 0,
                Passes = new[] { Chrome(1), Bright(2) },
            },
        };
    }
}
