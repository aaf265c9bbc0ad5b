using Client.Main.Controls.UI.Ornate;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MUnique.OpenMU.Network.Packets;

namespace Client.Main.Controls.UI.SelectCharacter;

/// <summary>
/// The account's characters as cards, with CREATE, DELETE and ENTER. A click selects a card, a
/// double click enters the game with it.
/// </summary>
public sealed class CharacterSelectPanel : OrnateWindowControl
{
    private const int WindowWidth = 320;
    private const int WindowHeight = 560;
    private const int CardTop = 70;
    private const int CardStep = 68;
    private const int HitCreate = FirstHitId, HitDelete = FirstHitId + 1, HitEnter = FirstHitId + 2, HitCard = FirstHitId + 10;
    private const double DoubleClickSeconds = 0.4;

    private readonly Func<IReadOnlyList<(string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance)>> _characters;
    private int _lastClicked = -1;
    private DateTime _lastClickTime;

    public CharacterSelectPanel(Func<IReadOnlyList<(string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance)>> characters)
        : base(new Point(WindowWidth, WindowHeight))
    {
        _characters = characters;
        Title = "CHARACTERS";
        Align = ControlAlign.Right | ControlAlign.VerticalCenter;
        Margin = new Margin { Right = 34 };
    }

    public int Selected { get; set; }

    public event EventHandler<int> SelectRequested;
    public event EventHandler EnterRequested;
    public event EventHandler CreateRequested;
    public event EventHandler DeleteRequested;

    private Rectangle CardBounds(int index) => At(24, CardTop + index * CardStep, WindowWidth - 48, 60);
    private Rectangle CreateBounds => At(24, 430, 130, 40);
    private Rectangle DeleteBounds => At(WindowWidth - 154, 430, 130, 40);
    private Rectangle EnterBounds => At((WindowWidth - 182) / 2, 488, 182, 46);

    protected override int HitTest(Point position)
    {
        if (CreateBounds.Contains(position)) return HitCreate;
        if (DeleteBounds.Contains(position)) return HitDelete;
        if (EnterBounds.Contains(position)) return HitEnter;
        for (int i = 0; i < _characters().Count; i++)
        {
            if (CardBounds(i).Contains(position))
                return HitCard + i;
        }

        return HitNone;
    }

    protected override void OnActivate(int hit)
    {
        PlayClickSound();
        switch (hit)
        {
            case HitCreate: CreateRequested?.Invoke(this, EventArgs.Empty); break;
            case HitDelete: DeleteRequested?.Invoke(this, EventArgs.Empty); break;
            case HitEnter: EnterRequested?.Invoke(this, EventArgs.Empty); break;
            default:
                int index = hit - HitCard;
                bool second = index == _lastClicked && (DateTime.UtcNow - _lastClickTime).TotalSeconds < DoubleClickSeconds;
                _lastClicked = index;
                _lastClickTime = DateTime.UtcNow;
                SelectRequested?.Invoke(this, index);
                if (second)
                    EnterRequested?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    protected override void DrawContent(SpriteBatch sb, float alpha)
    {
        var characters = _characters();
        for (int i = 0; i < characters.Count; i++)
        {
            var rect = CardBounds(i);
            var (name, characterClass, level, _) = characters[i];
            var socket = OrnateWidgets.Card(sb, rect, new WidgetState(Clicks.IsHover(HitCard + i), Clicks.IsPressed(HitCard + i), i == Selected), alpha);
            OrnateWidgets.SocketEmblem(sb, CharacterClasses.EmblemFor(characterClass), socket, alpha);
            var text = new Rectangle(socket.Right + 10, rect.Y + 6, rect.Right - socket.Right - 16, 24);
            OrnateDraw.TextLeft(sb, name, text, 15f, i == Selected ? OrnateStyle.Gold : OrnateStyle.TextLight, alpha, bold: true);
            text.Y += 24;
            OrnateDraw.TextLeft(sb, $"{characterClass}  Lv {level}", text, 12f, OrnateStyle.TextMuted, alpha);
        }

        if (characters.Count == 0)
            OrnateDraw.TextCentered(sb, "No characters yet", At(0, CardTop, WindowWidth, 30), 13f, OrnateStyle.TextMuted, alpha);

        OrnateWidgets.Button(sb, CreateBounds, "Create", new WidgetState(Clicks.IsHover(HitCreate), Clicks.IsPressed(HitCreate)), alpha);
        OrnateWidgets.Button(sb, DeleteBounds, "Delete", new WidgetState(Clicks.IsHover(HitDelete), Clicks.IsPressed(HitDelete), false, characters.Count == 0), alpha);
        OrnateWidgets.PrimaryButton(sb, EnterBounds, "ENTER", new WidgetState(Clicks.IsHover(HitEnter), Clicks.IsPressed(HitEnter), false, characters.Count == 0), alpha);
    }
}
