using Client.Main.Controllers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Client.Main.Controls.UI
{
    /// <summary>
    /// The UI is laid out on a 1280×720 virtual screen and scaled uniformly to the back buffer;
    /// the mouse is mapped back into virtual coordinates.
    /// </summary>
    public static class UiScaler
    {
        public static Point VirtualSize { get; } = new(1280, 720);

        /// <summary>Back-buffer pixels per virtual pixel.</summary>
        public static float Scale
        {
            get
            {
                var viewport = GraphicsManager.Instance.GraphicsDevice?.Viewport;
                if (viewport is not { Width: > 0, Height: > 0 } v)
                    return 1f;
                return MathF.Min(v.Width / (float)VirtualSize.X, v.Height / (float)VirtualSize.Y);
            }
        }

        /// <summary>One back-buffer pixel in virtual units.</summary>
        public static float InverseScale => 1f / Scale;

        /// <summary>The sprite-batch transform from virtual to back-buffer coordinates.</summary>
        public static Matrix SpriteTransform => Matrix.CreateScale(Scale, Scale, 1f);

        /// <summary>Rounds a virtual position to the nearest whole back-buffer pixel.</summary>
        public static Vector2 SnapToPixel(Vector2 position)
        {
            float scale = Scale;
            return new Vector2(MathF.Round(position.X * scale) / scale, MathF.Round(position.Y * scale) / scale);
        }

        /// <summary>The mouse state with its position in virtual coordinates.</summary>
        public static MouseState ToVirtual(MouseState state)
        {
            float scale = Scale;
            return new MouseState((int)(state.X / scale), (int)(state.Y / scale), state.ScrollWheelValue,
                state.LeftButton, state.MiddleButton, state.RightButton, state.XButton1, state.XButton2, state.HorizontalScrollWheelValue);
        }
    }
}
