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
/// The bar at the bottom of the game screen: the skill hotbar of ten slots, F1–F10. The slots show
/// the skill hotkeys of <see cref="NetworkManager.KeyConfiguration"/>; a click on an empty slot (or a
/// right click on any) opens <see cref="SkillSelectionPanel"/> over the hero's learned skills, and
/// the skill picked there goes on the slot and is saved to the server. A click on a filled slot uses
/// its skill, as its F key does.
/// </summary>
public class ModernBottomHud : UIControl
{
    private const int SlotSize = 44;
    private const int SlotGap = 6;
    private const int Padding = 10;

    private readonly NetworkManager _network;
    private readonly SkillSelectionPanel _skillPanel = new();
    private int _assignSlot = -1;
    private int _hovered = -1;

    public ModernBottomHud(NetworkManager network)
    {
        _network = network;
        Interactive = true;
        AutoViewSize = false;
        Align = ControlAlign.HorizontalCenter | ControlAlign.Bottom;
        Margin = new Margin { Bottom = 8 };
        ViewSize = ControlSize = new Point(
            Padding * 2 + KeyConfiguration.SkillHotkeyCount * (SlotSize + SlotGap) - SlotGap,
            Padding * 2 + SlotSize);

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

        var target = world.PickWalker((MuGame.Instance.UiMouseState.Position.ToVector2() * UiScaler.Scale).ToPoint());
        _ = _network.GetCharacterService().SendSkillUseAsync(skill, target?.NetworkId ?? 0);
    }

    private string? HotbarKeyOf(ushort skillId)
    {
        int slot = Array.IndexOf(_network.KeyConfiguration.SkillHotkeys, skillId);
        return slot < 0 ? null : "F" + (slot + 1);
    }

    private Rectangle SlotRect(int slot)
    {
        var rect = DisplayRectangle;
        return new Rectangle(rect.X + Padding + slot * (SlotSize + SlotGap), rect.Y + Padding, SlotSize, SlotSize);
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        if (!Visible || Scene == null)
            return;

        var game = MuGame.Instance;
        var mouse = PointerForHitTest(game.UiMouseState.Position);
        _hovered = -1;
        if (!IsCoveredByOtherUi())
        {
            for (int i = 0; i < KeyConfiguration.SkillHotkeyCount; i++)
            {
                if (SlotRect(i).Contains(mouse))
                    _hovered = i;
            }
        }

        if (_hovered < 0 || Scene.IsMouseInputConsumed)
            return;

        bool left = game.UiMouseState.LeftButton == ButtonState.Pressed && game.PrevUiMouseState.LeftButton == ButtonState.Released;
        bool right = game.UiMouseState.RightButton == ButtonState.Pressed && game.PrevUiMouseState.RightButton == ButtonState.Released;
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
        var rect = DisplayRectangle;
        OrnateDraw.Inset(sb, rect, Alpha, 0.6f);
        UiDrawHelper.DrawBorder(sb, rect, OrnateItemUi.Rim * Alpha, 1);

        for (int i = 0; i < KeyConfiguration.SkillHotkeyCount; i++)
            DrawSlot(sb, SlotRect(i), i);

        base.Draw(gameTime);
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
