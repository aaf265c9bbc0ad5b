using Client.Main.Controllers;
using Client.Main.Controls.UI.Common;
using Client.Main.Controls.UI.Game.Skills;
using Client.Main.Controls.UI.Ornate;
using Client.Main.Core.Client;
using Client.Main.Core.Utilities;
using Client.Main.Networking;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client.Main.Controls.UI.Game.Hud;

/// <summary>
/// The bar along the bottom of the game screen. Its skill hotbar of ten slots, F1–F10, shows the
/// skill hotkeys of <see cref="NetworkManager.KeyConfiguration"/>; a click on an empty slot (or a
/// right click on any) opens <see cref="SkillSelectionPanel"/> over the hero's learned skills, and
/// the skill picked there goes on the slot and is saved to the server. A click on a filled slot uses
/// its skill, as its F key does. Around it the hero's health and mana orbs, shield and ability
/// gauges and experience bar follow <see cref="CharacterState"/>, each with a hint of its exact
/// values under the pointer, and buttons on the right open the windows the game's keys open.
/// </summary>
public class ModernBottomHud : UIControl
{
    private const int SlotSize = 44;
    private const int SlotGap = 6;
    private const int Padding = 10;
    private const int BarHeight = 124;
    private const int PanelWidth = Padding * 2 + KeyConfiguration.SkillHotkeyCount * (SlotSize + SlotGap) - SlotGap;
    private const int PanelHeight = Padding * 2 + SlotSize;

    // The parts, relative to the bar: the hotbar panel in the middle, the health orb and shield gauge
    // left of it, the ability gauge and mana orb right of it, the experience under them, the window
    // buttons at the right end.
    private static readonly Rectangle PanelLocal = new((1280 - PanelWidth) / 2, BarHeight - 8 - PanelHeight, PanelWidth, PanelHeight);
    private static readonly Rectangle HealthLocal = new(252, 6, 96, 96);
    private static readonly Rectangle ShieldLocal = new(356, 6, 14, 96);
    private static readonly Rectangle AbilityLocal = new(910, 6, 14, 96);
    private static readonly Rectangle ManaLocal = new(932, 6, 96, 96);
    private static readonly Rectangle ExperienceLocal = new(252, 118, 776, 4);

    private readonly NetworkManager _network;
    private readonly (string Label, string Hint, Action Open)[] _windowButtons;
    private readonly SkillSelectionPanel _skillPanel = new();
    private int _assignSlot = -1;
    private int _hovered = -1;
    private int _hoveredButton = -1;
    private (Rectangle Anchor, string Text)? _hint;

    /// <param name="windowButtons">The window buttons, left to right: a label, the hint naming the window, what opens it.</param>
    public ModernBottomHud(NetworkManager network, params (string Label, string Hint, Action Open)[] windowButtons)
    {
        _network = network;
        _windowButtons = windowButtons;
        Interactive = true;
        AutoViewSize = false;
        Align = ControlAlign.HorizontalCenter | ControlAlign.Bottom;
        ViewSize = ControlSize = new Point(UiScaler.VirtualSize.X, BarHeight);

        _skillPanel.HotbarKeyOf = HotbarKeyOf;
        _skillPanel.SkillSelected += skill =>
        {
            if (_assignSlot >= 0)
                SetHotbarSkillAt(_assignSlot, skill);
            _assignSlot = -1;
        };
    }

    /// <summary>The skill on a slot, or <see cref="KeyConfiguration.EmptySkill"/>.</summary>
    public ushort SkillAt(int slot) => _network.KeyConfiguration.SkillHotkeys[slot];

    /// <summary>Puts a skill on a slot (null empties it) and saves the hotkeys to the server.</summary>
    public void SetHotbarSkillAt(int slot, SkillEntryState skill)
    {
        var keys = _network.KeyConfiguration;
        keys.SkillHotkeys[slot] = skill?.SkillId ?? KeyConfiguration.EmptySkill;
        _ = _network.SaveKeyConfigurationAsync(keys);
    }

    /// <summary>Opens the skill picker over the hero's learned skills for a slot.</summary>
    public void BeginSkillAssignment(int slot)
    {
        _assignSlot = slot;
        Scene?.Controls.Add(_skillPanel);
        _skillPanel.Open(_network.GetCharacterState());
        _skillPanel.TargetSlotLabel = "F" + (slot + 1);
        if (SkillAt(slot) != KeyConfiguration.EmptySkill)
            _skillPanel.HighlightSkill(SkillAt(slot));
    }

    /// <summary>Uses the skill of a slot on the walker under the mouse (or on no target); an empty slot does nothing.</summary>
    public void UseSlot(int slot)
    {
        var skill = SkillAt(slot);
        if (skill == KeyConfiguration.EmptySkill || Scene?.World is not { } world)
            return;

        // A walker hidden by a window or the HUD (a slot's own click) is not under the mouse.
        var target = Scene.IsPointerOverUi ? null : world.PickWalker((MuGame.Instance.UiMouseState.Position.ToVector2() * UiScaler.Scale).ToPoint());
        _ = _network.GetCharacterService().SendSkillUseAsync(skill, target?.NetworkId ?? 0);
    }

    private string? HotbarKeyOf(ushort skillId)
    {
        int slot = Array.IndexOf(_network.KeyConfiguration.SkillHotkeys, skillId);
        return slot < 0 ? null : "F" + (slot + 1);
    }

    private Rectangle Translate(Rectangle local) => new(DisplayRectangle.X + local.X, DisplayRectangle.Y + local.Y, local.Width, local.Height);

    private Rectangle SlotRect(int slot)
    {
        var rect = Translate(PanelLocal);
        return new Rectangle(rect.X + Padding + slot * (SlotSize + SlotGap), rect.Y + Padding, SlotSize, SlotSize);
    }

    private Rectangle ButtonRect(int index) => Translate(new Rectangle(1032 + index * 48, 64, 44, 30));

    /// <summary>Only the drawn parts take the pointer (the hotbar, orbs, gauges, experience and buttons): a press on the bare strip walks.</summary>
    public override bool TakesPointer(Point position)
        => new[] { PanelLocal, HealthLocal, ShieldLocal, AbilityLocal, ManaLocal, ExperienceLocal }.Any(local => Translate(local).Contains(position))
           || Enumerable.Range(0, _windowButtons.Length).Any(i => ButtonRect(i).Contains(position));

    /// <summary>The part under the pointer and its hint: an orb, a gauge, the experience or a window button.</summary>
    private (Rectangle Anchor, string Text)? HintAt(Point mouse)
    {
        var s = _network.GetCharacterState();
        foreach (var (local, text) in new[]
        {
            (HealthLocal, $"Health {s.CurrentHealth:N0} / {s.MaximumHealth:N0}"),
            (ShieldLocal, $"Shield {s.CurrentShield:N0} / {s.MaximumShield:N0}"),
            (AbilityLocal, $"Ability {s.CurrentAbility:N0} / {s.MaximumAbility:N0}"),
            (ManaLocal, $"Mana {s.CurrentMana:N0} / {s.MaximumMana:N0}"),
            (ExperienceLocal, $"Experience {s.Experience:N0} / {s.ExperienceForNextLevel:N0}"),
        })
        {
            if (Translate(local).Contains(mouse))
                return (Translate(local), text);
        }

        return _hoveredButton >= 0 ? (ButtonRect(_hoveredButton), _windowButtons[_hoveredButton].Hint) : null;
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        if (!Visible || Scene == null)
            return;

        var game = MuGame.Instance;
        var mouse = PointerForHitTest(game.UiMouseState.Position);
        _hovered = _hoveredButton = -1;
        _hint = null;
        if (!IsCoveredByOtherUi())
        {
            for (int i = 0; i < KeyConfiguration.SkillHotkeyCount; i++)
            {
                if (SlotRect(i).Contains(mouse))
                    _hovered = i;
            }

            for (int i = 0; i < _windowButtons.Length; i++)
            {
                if (ButtonRect(i).Contains(mouse))
                    _hoveredButton = i;
            }

            _hint = HintAt(mouse);
        }

        bool left = game.UiMouseState.LeftButton == ButtonState.Pressed && game.PrevUiMouseState.LeftButton == ButtonState.Released;
        bool right = game.UiMouseState.RightButton == ButtonState.Pressed && game.PrevUiMouseState.RightButton == ButtonState.Released;
        if (_hoveredButton >= 0 && left && !Scene.IsMouseInputConsumed)
        {
            _windowButtons[_hoveredButton].Open();
            Scene.SetMouseInputConsumed();
        }

        if (_hovered < 0 || Scene.IsMouseInputConsumed)
            return;

        if (right || left && SkillAt(_hovered) == KeyConfiguration.EmptySkill)
            BeginSkillAssignment(_hovered);
        else if (left)
            UseSlot(_hovered);
        else
            return;

        Scene.SetMouseInputConsumed();
    }

    public override void Draw(GameTime gameTime)
    {
        if (!Visible || Status != GameControlStatus.Ready)
            return;

        var sb = GraphicsManager.Instance.Sprite;
        var rect = Translate(PanelLocal);
        OrnateDraw.Inset(sb, rect, Alpha, 0.6f);
        UiDrawHelper.DrawBorder(sb, rect, OrnateItemUi.Rim * Alpha, 1);

        for (int i = 0; i < KeyConfiguration.SkillHotkeyCount; i++)
            DrawSlot(sb, SlotRect(i), i);

        var s = _network.GetCharacterState();
        DrawGauge(sb, HealthLocal, s.CurrentHealth, s.MaximumHealth, new Color(200, 30, 30), vertical: true);
        DrawGauge(sb, ShieldLocal, s.CurrentShield, s.MaximumShield, OrnateStyle.Gold, vertical: true);
        DrawGauge(sb, AbilityLocal, s.CurrentAbility, s.MaximumAbility, new Color(80, 190, 90), vertical: true);
        DrawGauge(sb, ManaLocal, s.CurrentMana, s.MaximumMana, new Color(40, 80, 210), vertical: true);
        DrawGauge(sb, ExperienceLocal, s.Experience, s.ExperienceForNextLevel, new Color(230, 200, 80), vertical: false);
        for (int i = 0; i < _windowButtons.Length; i++)
            OrnateWidgets.Button(sb, ButtonRect(i), _windowButtons[i].Label, new WidgetState(i == _hoveredButton), Alpha);

        base.Draw(gameTime);
    }

    /// <summary>A dark frame filled with <paramref name="fill"/> by the share of the value: from the bottom, or from the left.</summary>
    private void DrawGauge(SpriteBatch sb, Rectangle local, ulong value, ulong maximum, Color fill, bool vertical)
    {
        var rect = Translate(local);
        OrnateDraw.Inset(sb, rect, Alpha, 0.8f);
        float share = maximum == 0 ? 0f : Math.Clamp(value / (float)maximum, 0f, 1f);
        var filled = vertical
            ? new Rectangle(rect.X, rect.Bottom - (int)(rect.Height * share), rect.Width, (int)(rect.Height * share))
            : new Rectangle(rect.X, rect.Y, (int)(rect.Width * share), rect.Height);
        sb.Draw(GraphicsManager.Instance.Pixel, filled, fill * Alpha);
        UiDrawHelper.DrawBorder(sb, rect, OrnateItemUi.Rim * Alpha, 1);
    }

    public override void DrawAfter(GameTime gameTime)
    {
        base.DrawAfter(gameTime);
        if (Visible && _hint is { } hint)
            OrnateItemUi.Hint(GraphicsManager.Instance.Sprite, hint.Anchor, hint.Text, Alpha);
    }

    private void DrawSlot(SpriteBatch sb, Rectangle rect, int slot)
    {
        bool hover = slot == _hovered;
        var inner = new Rectangle(rect.X + 3, rect.Y + 3, rect.Width - 6, rect.Height - 6);
        UiDrawHelper.DrawVerticalGradient(sb, inner, new Color(34, 29, 24) * Alpha, new Color(12, 10, 9) * Alpha, 12);

        var skill = SkillAt(slot);
        if (skill != KeyConfiguration.EmptySkill && SkillIconAtlas.TryResolve(skill, SkillDatabase.GetSkillDefinition(skill), out var icon)
            && SkillIconRenderer.GetIconTexture(icon.TexturePath, !SkillManager.MeetsDemandConditions(skill), out var tint) is { } texture)
        {
            // The icon keeps its 20:28 aspect inside a 3px margin, centred in the slot.
            float scale = MathF.Min((inner.Width - 6) / (float)SkillIconAtlas.IconWidth, (inner.Height - 6) / (float)SkillIconAtlas.IconHeight);
            int width = (int)MathF.Round(SkillIconAtlas.IconWidth * scale), height = (int)MathF.Round(SkillIconAtlas.IconHeight * scale);
            sb.Draw(texture, new Rectangle(inner.Center.X - width / 2, inner.Center.Y - height / 2, width, height), icon.SourceRectangle, tint * Alpha);
        }

        if (hover)
            sb.Draw(GraphicsManager.Instance.Pixel, inner, OrnateStyle.Gold * (0.12f * Alpha));

        bool active = hover || _skillPanel.Visible && slot == _assignSlot;
        var frame = OrnateAssets.Get(active ? "Hud/slot_active" : "Hud/slot");
        if (frame != null)
            sb.Draw(frame, new Rectangle(rect.X - 2, rect.Y - 2, rect.Width + 4, rect.Height + 4), Color.White * Alpha);
        else
            UiDrawHelper.DrawBorder(sb, rect, (active ? OrnateStyle.Gold : OrnateStyle.Bronze) * Alpha, 1);

        OrnateDraw.Text(sb, "F" + (slot + 1), new Vector2(rect.X + 4, rect.Y + 2), 10f, OrnateStyle.GoldDim, Alpha, bold: true);
    }
}
