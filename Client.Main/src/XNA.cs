/*
 * Maps the texture loader's surface format enum to the XNA SurfaceFormat, covering A8R8G8B8 and
 * the three DXT compressed formats; any other value throws ArgumentOutOfRangeException.
 */
using Client.Data.Texture;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Client.Main
{
    /// <summary>
    /// Static, so callers write fmt.ToXNA() on a TextureSurfaceFormat value.
    /// </summary>
    public static class XNA
    {
        /// <summary>
        /// 将MU格式的纹理拓展方法转换为XNA格式
        /// </summary>
        public static SurfaceFormat ToXNA(this TextureSurfaceFormat fmt) => fmt switch
        {
            TextureSurfaceFormat.A8R8G8B8  => SurfaceFormat.Color,
            TextureSurfaceFormat.DXT1      => SurfaceFormat.Dxt1,
            TextureSurfaceFormat.DXT3      => SurfaceFormat.Dxt3,
            TextureSurfaceFormat.DXT5      => SurfaceFormat.Dxt5,
            _ => throw new ArgumentOutOfRangeException(nameof(fmt), fmt, "Unknown format")
        };
    }
}
