/*
 * Lists the gates read once from the gate data, each as a row whose hit id is FirstHitId plus its
 * index, and turns a click on a row into a warp request by that gate's Id. The window's height is
 * fixed when it is built, from the gate count, and each draw colours the rows from the hero's
 * current level and inventory zen.
 */
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Core.Client;
using Client.Main.Data;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game;

/// <summary>
/// The warp list (M): the gates of the gate table with the level each needs and the zen it costs.
/// A click on a gate closes the list and asks the server to move the hero there; gates beyond the
/// hero's level or zen are dimmed (the server refuses them).
/// </summary>
public class MoveCommandWindowControl : OrnateWindowControl
{
    private const int Width = 380;
    private const int ListTop = 82;
    private const int RowHeight = 48;
    private const int FooterHeight = 56;

    private readonly CharacterState _state;
    private readonly IReadOnlyList<GateInfo> _gates;

    /// <summary>
    /// With 10 gates the window is 82 + 10 × 48 + 56 = 618 high.
    /// </summary>
    public MoveCommandWindowControl(CharacterState state)
        : base(new Point(Width, ListTop + GateDataManager.Instance.Gates.Count * RowHeight + FooterHeight))
    {
        _state = state;
        _gates = GateDataManager.Instance.Gates;
        Title = "MOVE";
        ShowCloseButton = true;
        Visible = false;
        CloseRequested += (_, _) => Visible = false;
    }

    public void ToggleVisibility()
    {
        Visible = !Visible;
        if (Visible)
            BringToFront();
    }

    /// <summary>
    /// Rows are 48 apart but 42 high, so the 6-pixel gaps between them hit no row.
    /// </summary>
    private Rectangle RowBounds(int index) => At(24, ListTop + index * RowHeight, Width - 48, RowHeight - 6);

    /// <summary>The level column, between the gate's name and its zen.</summary>
    private static Rectangle LevelColumn(Rectangle row) => new(row.X + (int)(row.Width * 0.58f), row.Y, 50, row.Height);

    protected override int HitTest(Point position)
    {
        for (int i = 0; i < _gates.Count; i++)
        {
            if (RowBounds(i).Contains(position))
                return FirstHitId + i;
        }

        return HitNone;
    }

    protected override void OnActivate(int hit)
    {
        PlayClickSound();
        // The window closes before the request, and dimmed gates are sent too; the dimming is only
        // a hint.
        Visible = false;
        _ = MuGame.Network?.GetCharacterService().SendWarpRequestAsync(_gates[hit - FirstHitId].Id);
    }

    protected override void DrawContent(SpriteBatch sb, float alpha)
    {
        var header = At(36, ListTop - 26, Width - 72, 22);
        OrnateDraw.TextLeft(sb, "MAP", header, 12f, OrnateStyle.GoldDim, alpha, bold: true);
        // Header and rows both go through LevelColumn, so the LEVEL heading sits over the numbers.
        OrnateDraw.TextCentered(sb, "LEVEL", LevelColumn(header), 12f, OrnateStyle.GoldDim, alpha, bold: true);
        OrnateDraw.TextRight(sb, "ZEN", header, 12f, OrnateStyle.GoldDim, alpha, bold: true);

        for (int i = 0; i < _gates.Count; i++)
        {
            var gate = _gates[i];
            var row = RowBounds(i);
            OrnateWidgets.RowBackground(sb, row, i, Clicks.IsHover(FirstHitId + i), alpha);
            // The name dims if either the level or the zen falls short, while each number turns to
            // the danger colour only on its own shortfall.
            bool reachable = _state.Level >= gate.Level && _state.InventoryZen >= gate.Zen;
            var text = new Rectangle(row.X + 12, row.Y, row.Width - 24, row.Height);
            OrnateDraw.TextLeft(sb, gate.Name, text, 15f, reachable ? OrnateStyle.TextLight : OrnateStyle.TextDisabled, alpha, bold: true);
            OrnateDraw.TextCentered(sb, gate.Level.ToString(), LevelColumn(text), 13f, _state.Level >= gate.Level ? OrnateStyle.TextMuted : OrnateStyle.Danger, alpha);
            OrnateDraw.TextRight(sb, PlayerShopUi.FormatZen(gate.Zen), text, 13f, _state.InventoryZen >= gate.Zen ? OrnateStyle.Gold : OrnateStyle.Danger, alpha);
        }

        // The footer starts right after the last row, inside the FooterHeight counted in the
        // window's size.
        int footerTop = ListTop + _gates.Count * RowHeight;
        OrnateDraw.Divider(sb, At(24, footerTop, Width - 48, 22), alpha);
        OrnateDraw.TextCentered(sb, "Your zen: " + PlayerShopUi.FormatZen(_state.InventoryZen), At(0, footerTop + 24, Width, 22), 13f, OrnateStyle.TextMuted, alpha);
    }
}
