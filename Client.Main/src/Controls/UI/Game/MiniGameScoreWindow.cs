/*
 * Shows a centered, ranked table of event results with a close button. ShowResults replaces the
 * title, the player's own rank and the stored entries, then opens the window. Each update
 * recomputes whether the mouse is over the close button, and HandleClick acts on that cached flag.
 * DrawContent draws a header row, up to ten result rows with the own-rank row highlighted, and the
 * button.
 */
using System.Collections.Generic;
using Client.Main.Controllers;
using Client.Main.Controls.UI.Game.Common;
using Client.Main.Controls.UI.Game.Friends;
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game;

/// <summary>
/// Post-event result list. Width 380 / height 336; the result list renders from y=58 with 20px rows up to
/// 10 entries; the close button at (130, 290).
/// </summary>
public sealed class MiniGameScoreWindow : MessengerWindowBase
{
    private const int Width = 380;

    /// <summary>Y of the first result row.</summary>
    private const int ListY = 58;

    /// <summary>Height of one result row.</summary>
    private const int RowHeight = 20;

    /// <summary>Maximum number of result rows shown.</summary>
    private const int MaxRows = 10;

    /// <summary>First y of the button row.</summary>
    private const int ButtonY = 290;

    private const int Height = 336;

    /// <summary>One row of the event result list.</summary>
    /// <param name="Name">The character's name.</param>
    /// <param name="Score">The event score.</param>
    /// <param name="Experience">The experience awarded.</param>
    /// <param name="Money">The zen awarded.</param>
    public readonly record struct Entry(string Name, uint Score, uint Experience, uint Money);

    /// <summary>
    /// Window-local rectangle, translated wherever it is used. X is 380/2 - 60 = 130, so the 120px
    /// button spans 130 to 250 and is centered.
    /// </summary>
    private static readonly Rectangle CloseButtonLocal = new(Width / 2 - 60, ButtonY, 120, 32);

    /// <summary>
    /// Refilled by each ShowResults call, and the list index decides the displayed rank.
    /// </summary>
    private readonly List<Entry> _entries = [];
    private string _title = "EVENT RESULT";
    /// <summary>
    /// One-based. A value of 0 or less shows no subtitle and highlights no row, because i + 1 is
    /// always at least 1.
    /// </summary>
    private int _ownRank;
    private bool _closeHovered;

    public MiniGameScoreWindow() : base(Width, Height) => Align = ControlAlign.HorizontalCenter | ControlAlign.VerticalCenter;

    protected override string? Title => _title;

    protected override string? Subtitle => _ownRank > 0 ? $"Your rank: {_ownRank}" : null;

    /// <summary>Shows the window with the given results.</summary>
    public void ShowResults(string title, int ownRank, IEnumerable<Entry> entries)
    {
        _title = title;
        _ownRank = ownRank;
        // Clearing before adding keeps rows from an earlier event from appearing after the new
        // ones.
        _entries.Clear();
        _entries.AddRange(entries);
        Show();
    }

    /// <summary>
    /// HandleClick reads this flag, so a click acts on the hover state from the most recent update.
    /// </summary>
    protected override void UpdateContent(GameTime gameTime, bool mouseInside, int wheel) => _closeHovered = Translate(CloseButtonLocal).Contains(MousePosition);

    protected override bool HandleClick()
    {
        if (!_closeHovered)
        {
            // Returning false reports that the click was not handled here.
            return false;
        }

        Hide();
        return true;
    }

    protected override void DrawContent(SpriteBatch sb, GameTime gameTime)
    {
        var pixel = GraphicsManager.Instance.Pixel;
        // At window width 380 the panel is 352 wide (380 - 28). Its height is 336 - 58 - 56 = 222,
        // ending at y 280, just above the button row at 290.
        var listRect = Translate(new Rectangle(14, ListY, Width - 28, Height - ListY - 56));
        PlayerShopUi.DrawPanel(sb, listRect, ModernHudTheme.BgDarkest, Alpha);

        var headerRect = new Rectangle(listRect.X + 1, listRect.Y + 1, listRect.Width - 2, RowHeight);
        sb.Draw(pixel, headerRect, ModernHudTheme.BgMid * Alpha);
        var rank = listRect.X + 8;
        var name = listRect.X + 34;
        var score = listRect.X + 140;
        var experience = listRect.X + 210;
        var money = listRect.X + 290;
        PlayerShopUi.DrawText(sb, "#", new Vector2(rank, headerRect.Y + 3), ModernHudTheme.TextGold, 11f, Alpha, true);
        PlayerShopUi.DrawText(sb, "Name", new Vector2(name, headerRect.Y + 3), ModernHudTheme.TextGold, 11f, Alpha, true);
        PlayerShopUi.DrawText(sb, "Score", new Vector2(score, headerRect.Y + 3), ModernHudTheme.TextGold, 11f, Alpha, true);
        PlayerShopUi.DrawText(sb, "Exp", new Vector2(experience, headerRect.Y + 3), ModernHudTheme.TextGold, 11f, Alpha, true);
        PlayerShopUi.DrawText(sb, "Zen", new Vector2(money, headerRect.Y + 3), ModernHudTheme.TextGold, 11f, Alpha, true);

        // The header stays drawn above this message.
        if (_entries.Count == 0)
        {
            PlayerShopUi.DrawTextCentered(sb, "No results.", new Rectangle(listRect.X, listRect.Y + listRect.Height / 2 - 8, listRect.Width, 16), ModernHudTheme.TextGray, 12f, Alpha);
        }

        // Entries beyond MaxRows are kept but not drawn. Rows start 22px down, after the 1px
        // border and the 20px header. The tenth row ends at 22 + 9·20 + 20 = 222, exactly the
        // panel height.
        for (var i = 0; i < _entries.Count && i < MaxRows; i++)
        {
            var entry = _entries[i];
            var rowRect = new Rectangle(listRect.X + 1, listRect.Y + 22 + (i * RowHeight), listRect.Width - 2, RowHeight);
            // The rank comes from list position, so the highlight is correct only when the entries
            // are in rank order. For example, _ownRank 3 matches i = 2.
            var isOwnRank = i + 1 == _ownRank;
            if (isOwnRank)
            {
                sb.Draw(pixel, rowRect, ModernHudTheme.Accent * 0.35f * Alpha);
            }
            else if (i % 2 == 1)
            {
                // Odd indices get a faint stripe, unless the own-rank highlight already covers
                // that row.
                sb.Draw(pixel, rowRect, Color.White * 0.025f * Alpha);
            }

            var rowColor = isOwnRank ? new Color(200, 255, 0) : ModernHudTheme.TextWhite;
            PlayerShopUi.DrawText(sb, (i + 1).ToString(), new Vector2(rank, rowRect.Y + 3), rowColor, 12f, Alpha, true);
            // Names are cut to 140 - 34 - 6 = 100px so they stop before the Score column.
            PlayerShopUi.DrawText(sb, PlayerShopUi.Ellipsize(entry.Name, 12f, score - name - 6), new Vector2(name, rowRect.Y + 3), rowColor, 12f, Alpha, true);
            PlayerShopUi.DrawText(sb, entry.Score.ToString("N0"), new Vector2(score, rowRect.Y + 3), rowColor, 12f, Alpha, true);
            PlayerShopUi.DrawText(sb, entry.Experience.ToString("N0"), new Vector2(experience, rowRect.Y + 3), ModernHudTheme.Success, 12f, Alpha, true);
            PlayerShopUi.DrawText(sb, PlayerShopUi.FormatZenShort(entry.Money), new Vector2(money, rowRect.Y + 3), ModernHudTheme.TextGold, 12f, Alpha, true);
        }

        PlayerShopUi.DrawButton(sb, Translate(CloseButtonLocal), "CLOSE", _closeHovered, true, ModernHudTheme.Accent, Alpha, 13f);
    }
}
