/*
 * Groups the shared palette as static readonly colours given by red, green and blue only, so each
 * one is fully opaque. The letter and messenger windows take their text, panel and button colours
 * from here.
 */
using Microsoft.Xna.Framework;

namespace Client.Main.Controls.UI.Game.Common;

/// <summary>The colours the game windows share.</summary>
public static class ModernHudTheme
{
    public static readonly Color Accent = new(214, 164, 72);
    public static readonly Color AccentBright = new(255, 208, 110);
    public static readonly Color AccentDim = new(150, 112, 52);
    public static readonly Color BgDarkest = new(10, 10, 14);
    public static readonly Color BgDark = new(18, 18, 24);
    public static readonly Color BgMid = new(32, 30, 38);
    public static readonly Color BgLight = new(56, 52, 62);
    public static readonly Color BorderInner = new(90, 72, 44);
    /// <summary>
    /// Danger and Success also colour the DELETE and SEND buttons of the letter windows.
    /// </summary>
    public static readonly Color Danger = new(220, 70, 60);
    public static readonly Color Success = new(90, 200, 100);
    public static readonly Color Warning = new(235, 180, 60);
    public static readonly Color TextGold = new(255, 214, 128);
    public static readonly Color TextGray = new(158, 150, 136);
    public static readonly Color TextWhite = new(236, 230, 214);
}
