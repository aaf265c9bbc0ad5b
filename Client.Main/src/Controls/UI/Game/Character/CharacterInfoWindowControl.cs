/*
 * Builds a hidden, left-aligned ornate window that draws a fixed column of label and value rows
 * from the CharacterState it was given. Every string is rebuilt on each DrawContent call, so there
 * are no cached values to refresh. The window takes no clicks of its own: HitTest reports nothing
 * and OnActivate is empty, and its close event only hides it.
 */
using System.Globalization;
using Client.Main.Controls.UI.Game.Inventory;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Controls.UI.SelectCharacter;
using Client.Main.Core.Client;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controls.UI.Game.Character;

/// <summary>
/// The character window (C): the hero's name, class and level, experience, the five stats with the
/// part added to each, the free level-up points, health, mana and zen, read from the character state
/// each frame.
/// </summary>
public class CharacterInfoWindowControl : OrnateWindowControl
{
    private const int Width = 360;
    private const int RowHeight = 26;

    private readonly CharacterState _state;

    public CharacterInfoWindowControl(CharacterState state)
        : base(new Point(Width, 486))
    {
        _state = state;
        Title = "CHARACTER";
        ShowCloseButton = true;
        Visible = false;
        Align = ControlAlign.Left | ControlAlign.VerticalCenter;
        CloseRequested += (_, _) => Visible = false;
    }

    public void ShowWindow()
    {
        Visible = true;
        BringToFront();
    }

    protected override int HitTest(Point position) => HitNone;

    protected override void OnActivate(int hit)
    {
    }

    protected override void DrawContent(SpriteBatch sb, float alpha)
    {
        var s = _state;
        // A class that is missing from the creatable list shows its enum name instead.
        string className = CharacterClasses.Creatable.FirstOrDefault(c => c.Class == s.Class)?.Name ?? s.Class.ToString();
        OrnateDraw.TextCentered(sb, s.Name, At(0, 56, Width, 30), 20f, OrnateStyle.Gold, alpha, bold: true);
        OrnateDraw.TextCentered(sb, $"{className} - Level {s.Level}", At(0, 86, Width, 22), 13f, OrnateStyle.TextMuted, alpha);

        int y = 116;
        // Row draws at the shared y and then moves it down one row height, so rows appear in the
        // order they are called.
        void Row(string label, string value)
        {
            var row = At(36, y, Width - 72, RowHeight);
            OrnateDraw.TextLeft(sb, label, row, 13f, OrnateStyle.TextMuted, alpha);
            // A long value (a high level's experience) shrinks to stay clear of its label.
            float size = OrnateDraw.FitSize(value, 13f, row.Width - OrnateDraw.Measure(label, 13f).X - 10);
            OrnateDraw.TextRight(sb, value, row, size, OrnateStyle.TextLight, alpha, bold: true);
            y += RowHeight;
        }

        // N0 with the invariant culture groups digits with commas in every locale, so 1234567
        // shows as 1,234,567.
        Row("Experience", $"{s.Experience.ToString("N0", CultureInfo.InvariantCulture)} / {s.ExperienceForNextLevel.ToString("N0", CultureInfo.InvariantCulture)}");
        y += 8;
        OrnateWidgets.SectionHeader(sb, At(30, y, Width - 60, 26), "Stats", alpha);
        y += 30;
        // The +#;-# format signs the added part: a total of 120 with 20 added gives "120 (+20)",
        // with -5 gives "120 (-5)", and with 0 added shows just "120".
        static string Stat(int total, int added) => added != 0 ? $"{total} ({added:+#;-#})" : total.ToString();
        Row("Strength", Stat(s.TotalStrength, s.AddedStrength));
        Row("Agility", Stat(s.TotalAgility, s.AddedAgility));
        Row("Vitality", Stat(s.TotalVitality, s.AddedVitality));
        Row("Energy", Stat(s.TotalEnergy, s.AddedEnergy));
        Row("Leadership", Stat(s.TotalLeadership, s.AddedLeadership));
        Row("Free points", s.LevelUpPoints.ToString());
        y += 8;
        OrnateWidgets.SectionHeader(sb, At(30, y, Width - 60, 26), "Status", alpha);
        y += 30;
        Row("Health", $"{s.CurrentHealth} / {s.MaximumHealth}");
        Row("Mana", $"{s.CurrentMana} / {s.MaximumMana}");
        Row("Zen", PlayerShopUi.FormatZen(s.InventoryZen));
    }
}
