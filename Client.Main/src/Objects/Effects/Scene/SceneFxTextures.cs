namespace Client.Main.Objects.Effects.Scene;

using System;
using Client.Main.Controllers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Procedural soft textures for the scene particle systems: white RGBA generated once per shape
/// and cached. The systems own tint and fade, so every texture is additive-friendly - alpha
/// multiplies the color, black contributes nothing under OneOneAdditive.
/// </summary>
internal static class SceneFxTextures
{
    // Plain additive blend on both color and alpha: the systems emit alpha-premultiplied color.
    public static readonly BlendState AddPremultiplied = new()
    {
        Name = "SceneFx.AddPremultiplied",
        ColorSourceBlend = Blend.One,
        ColorDestinationBlend = Blend.One,
        AlphaSourceBlend = Blend.One,
        AlphaDestinationBlend = Blend.One,
    };

    private static Texture2D _glow;
    private static Texture2D _glint;
    private static Texture2D _petal;
    private static Texture2D _streak;
    private static Texture2D _beam;
    private static Texture2D _drop;
    private static Texture2D _puff;

    /// <summary>Soft round cloud: wide falloff over a tight bright nucleus.</summary>
    public static Texture2D Glow => _glow = Valid(_glow) ?? Create(64, 64, (x, y) =>
    {
        var r = MathF.Sqrt((x * x) + (y * y));
        // At the center this sums to 1.15 and is clamped to 1 in Create. At r=1 only about 0.004
        // remains.
        return ((MathF.Exp(-r * r * 5f) * 0.55f) + (MathF.Exp(-r * r * 30f) * 0.6f));
    });

    /// <summary>Four-point star: feeble cross rays over a hard core.</summary>
    public static Texture2D Glint => _glint = Valid(_glint) ?? Create(64, 64, (x, y) =>
    {
        var r = MathF.Sqrt((x * x) + (y * y));
        var rays = (MathF.Exp(-Math.Abs(x) * 26f) * MathF.Exp(-Math.Abs(y) * 2.6f)) +
                   (MathF.Exp(-Math.Abs(y) * 26f) * MathF.Exp(-Math.Abs(x) * 2.6f));
        // Core width is set by exp(-40r²). Ray falloff across is ten times steeper than along, so
        // the rays stay thin.
        return Math.Min(1f, (rays * 0.8f) + MathF.Exp(-r * r * 40f));
    });

    /// <summary>Soft petal sheet: an ellipse, brightest along its middle.</summary>
    public static Texture2D Petal => _petal = Valid(_petal) ?? Create(32, 32, (x, y) =>
    {
        var u = x * 1f;
        // Stretching v by 1.9 makes the ellipse about half as tall as it is wide.
        var v = y * 1.9f;
        var length = (u * u) + (v * v);
        // The factor of 6 makes the edge hard: full strength wherever u²+v² is below 5/6.
        return MathHelper.Clamp((1f - length) * 6f, 0f, 1f) * (0.75f + (0.25f * (1f - Math.Abs(x))));
    });

    /// <summary>Comet core: a blazing head fading along a short tail.</summary>
    public static Texture2D Streak => _streak = Valid(_streak) ?? Create(128, 16, (x, y) =>
    {
        var t = (x + 1f) * 0.5f;
        // The core narrows toward the right, where t approaches 1 and the falloff rate reaches 42.
        var core = MathF.Exp(-y * y * (12f + (t * 30f)));
        var head = MathF.Exp(-(((x - 0.85f) * (x - 0.85f) * 120f) + (y * y * 40f)));
        return Math.Min(1f, (MathF.Pow(t, 2.2f) * core) + head);
    });

    /// <summary>Teardrop body bright at the head, thinning toward the tail.</summary>
    public static Texture2D Drop => _drop = Valid(_drop) ?? Create(48, 12, (x, y) =>
    {
        var body = MathF.Pow((x + 1f) * 0.5f, 1.5f) * MathF.Exp(-y * y * 9f);
        var head = MathF.Exp(-(((x - 0.62f) * (x - 0.62f) * 30f) + (y * y * 6f)));
        return Math.Min(1f, (body * 0.55f) + head);
    });

    /// <summary>Billowing smoke/dust: a soft shell eroded by four-octave value noise, so the dust and rockfall puffs roll instead of reading as circles.</summary>
    public static Texture2D Puff => _puff = Valid(_puff) ?? Create(128, 128, (x, y) =>
    {
        var r = MathF.Sqrt((x * x) + (y * y));
        var shell = MathF.Pow(MathHelper.Clamp(1f - r, 0f, 1f), 2.2f);
        // The offsets move sampling away from the lattice origin. Roll scales the shell by 0.45 to
        // 1.2.
        var roll = Fbm(x * 2.2f + 3.1f, y * 2.2f + 7.7f);
        return shell * (0.45f + 0.75f * roll) * 0.9f;
    });

    // Four octaves of smoothstep value noise, normalized to 0-1.
    private static float Fbm(float x, float y)
    {
        var sum = 0f;
        var amplitude = 0.5f;
        var weight = 0f;
        for (var octave = 0; octave < 4; octave++)
        {
            sum += amplitude * ValueNoise(x, y);
            weight += amplitude;
            // A factor slightly off 2 keeps the cell edges of successive octaves from lining up.
            x *= 2.03f;
            y *= 2.03f;
            amplitude *= 0.5f;
        }

        // The weights sum to 0.9375, and dividing by them returns the result to 0-1.
        return sum / weight;
    }

    private static float ValueNoise(float x, float y)
    {
        var cellX = (int)MathF.Floor(x);
        var cellY = (int)MathF.Floor(y);
        var fx = x - cellX;
        var fy = y - cellY;
        // Smoothstep (3f²-2f³) flattens the slope at cell borders, so the noise shows no creases
        // along the grid.
        fx = fx * fx * (3f - (2f * fx));
        fy = fy * fy * (3f - (2f * fy));
        var a = Hash(cellX, cellY);
        var b = Hash(cellX + 1, cellY);
        var c = Hash(cellX, cellY + 1);
        var d = Hash(cellX + 1, cellY + 1);
        return MathHelper.Lerp(MathHelper.Lerp(a, b, fx), MathHelper.Lerp(c, d, fx), fy);
    }

    private static float Hash(int x, int y)
    {
        // Integer multiplication wraps here by design. The logical shifts below mix high bits down
        // without sign extension.
        var seed = (x * 374761393) + (y * 668265263);
        var mixed = (seed ^ (seed >>> 13)) * 1274126177;
        // Casting to uint and dividing by uint.MaxValue maps the hash to 0-1.
        return (uint)(mixed ^ (mixed >>> 16)) / (float)uint.MaxValue;
    }

    /// <summary>Vertical light beam.</summary>
    public static Texture2D Beam => _beam = Valid(_beam) ?? Create(64, 128, (x, y) =>
    {
        // A vertical light beam: soft across, brightest at the foot fading out upward.
        var across = MathF.Pow(Math.Max(0f, 1f - Math.Abs(x)), 2.2f);
        var along = (y + 1f) * 0.5f;
        // along is 0 at the top row and 1 at the bottom. The last twelfth before the bottom fades
        // to zero, so the foot has no hard cut.
        var rise = MathF.Pow(along, 1.6f) * MathHelper.Clamp((1f - along) * 12f, 0f, 1f);
        return across * rise;
    });

    private static Texture2D Valid(Texture2D texture)
        => texture != null && !texture.IsDisposed && texture.GraphicsDevice == GraphicsManager.Instance.GraphicsDevice
            ? texture
            : null;

    private static Texture2D Create(int width, int height, Func<float, float, float> shape)
    {
        var pixels = new Color[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Pixel centers are mapped to -1 to 1. For width 64, x=0 becomes -0.984 and x=63
                // becomes 0.984.
                var fx = ((x + 0.5f) / width * 2f) - 1f;
                var fy = ((y + 0.5f) / height * 2f) - 1f;
                var strength = MathHelper.Clamp(shape(fx, fy), 0f, 1f);
                // Color and alpha share the strength value, so the texels are white premultiplied
                // by their own coverage.
                pixels[(y * width) + x] = new Color(strength, strength, strength, strength);
            }
        }

        var texture = new Texture2D(GraphicsManager.Instance.GraphicsDevice, width, height);
        texture.SetData(pixels);
        return texture;
    }
}
