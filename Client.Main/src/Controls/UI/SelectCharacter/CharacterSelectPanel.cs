/*
 * Lists the account's characters as stacked cards docked to the right of the screen and turns
 * clicks into requests. The panel never changes the list or Selected itself: it raises
 * SelectRequested, EnterRequested, CreateRequested or DeleteRequested, and the owner answers them.
 * The list delegate is called again on every update, hit test and draw, so the cards always follow
 * its current contents. A second click on the same card within 0.4 seconds also raises
 * EnterRequested.
 */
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
    /// <summary>
    /// Cards are 60 high and 68 apart, so card i starts at 70 + 68 * i. The third card (index 2)
    /// spans 206 to 266.
    /// </summary>
    private const int CardStep = 68;
    /// <summary>
    /// A card's hit id is HitCard plus its index; OnActivate gets the index back by subtraction.
    /// </summary>
    private const int HitCard = FirstHitId + 10;
    private const double DoubleClickSeconds = 0.4;

    private readonly Func<IReadOnlyList<(string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance)>> _characters;
    private readonly OrnateButtonControl _create = new("Create", OrnateButtonStyle.Neutral, new Point(130, 40)) { X = 24, Y = 430 };
    private readonly OrnateButtonControl _delete = new("Delete", OrnateButtonStyle.Neutral, new Point(130, 40)) { X = WindowWidth - 154, Y = 430 };
    private readonly OrnateButtonControl _enter = new("ENTER", OrnateButtonStyle.Primary, new Point(182, 46)) { X = (WindowWidth - 182) / 2, Y = 488 };
    /// <summary>
    /// Starts at -1 so the very first click can never match an earlier card.
    /// </summary>
    private int _lastClicked = -1;
    private DateTime _lastClickTime;

    public CharacterSelectPanel(Func<IReadOnlyList<(string Name, CharacterClassNumber Class, ushort Level, byte[] Appearance)>> characters)
        : base(new Point(WindowWidth, WindowHeight))
    {
        // Only the delegate is kept, not a copy of the list, so every read sees the latest list.
        _characters = characters;
        Title = "CHARACTERS";
        Align = ControlAlign.Right | ControlAlign.VerticalCenter;
        Margin = new Margin { Right = 34 };
        _create.Clicked += (_, _) => CreateRequested?.Invoke(this, EventArgs.Empty);
        _delete.Clicked += (_, _) => DeleteRequested?.Invoke(this, EventArgs.Empty);
        _enter.Clicked += (_, _) => EnterRequested?.Invoke(this, EventArgs.Empty);
        foreach (var button in new[] { _create, _delete, _enter })
            Controls.Add(button);
    }

    public int Selected { get; set; }

    public event EventHandler<int> SelectRequested;
    public event EventHandler EnterRequested;
    public event EventHandler CreateRequested;
    public event EventHandler DeleteRequested;

    private Rectangle CardBounds(int index) => At(24, CardTop + index * CardStep, WindowWidth - 48, 60);
    /// <summary>DELETE and ENTER need a character.</summary>
    public override void Update(GameTime gameTime)
    {
        // Recomputed every frame: with an empty list DELETE and ENTER are disabled, while CREATE
        // is never disabled here.
        _delete.Enabled = _enter.Enabled = _characters().Count > 0;
        base.Update(gameTime);
    }

    protected override int HitTest(Point position)
    {
        // Cards are tested in list order; they are 8 pixels apart and never overlap, so at most
        // one can match.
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
        int index = hit - HitCard;
        // A double click needs the same index as the last click and under DoubleClickSeconds since
        // it. Clicks on card 1 at 0.0 s and 0.3 s enter the game; at 0.0 s and 0.5 s they only
        // select twice.
        bool second = index == _lastClicked && (DateTime.UtcNow - _lastClickTime).TotalSeconds < DoubleClickSeconds;
        _lastClicked = index;
        // The time is recorded for the second click as well, so a quick third click counts as
        // another double click.
        _lastClickTime = DateTime.UtcNow;
        // Selection is requested before entry, so the owner can point Selected at the
        // double-clicked card before EnterRequested arrives.
        SelectRequested?.Invoke(this, index);
        if (second)
            EnterRequested?.Invoke(this, EventArgs.Empty);
    }

    protected override void DrawContent(SpriteBatch sb, float alpha)
    {
        // Fetched once per draw so the loop's count and entries come from the same list.
        var characters = _characters();
        for (int i = 0; i < characters.Count; i++)
        {
            var rect = CardBounds(i);
            var (name, characterClass, level, _) = characters[i];
            // Card paints the frame in its hover, pressed and selected state and returns the
            // socket rectangle that the emblem and text are laid out from.
            var socket = OrnateWidgets.Card(sb, rect, new WidgetState(Clicks.IsHover(HitCard + i), Clicks.IsPressed(HitCard + i), i == Selected), alpha);
            OrnateWidgets.SocketEmblem(sb, CharacterClasses.EmblemFor(characterClass), socket, alpha);
            // Text starts 10 pixels right of the socket and stops 6 short of the card's right
            // edge; the class-and-level line below it sits 24 pixels lower.
            var text = new Rectangle(socket.Right + 10, rect.Y + 6, rect.Right - socket.Right - 16, 24);
            OrnateDraw.TextLeft(sb, name, text, 15f, i == Selected ? OrnateStyle.Gold : OrnateStyle.TextLight, alpha, bold: true);
            text.Y += 24;
            OrnateDraw.TextLeft(sb, $"{characterClass}  Lv {level}", text, 12f, OrnateStyle.TextMuted, alpha);
        }

        if (characters.Count == 0)
            OrnateDraw.TextCentered(sb, "No characters yet", At(0, CardTop, WindowWidth, 30), 13f, OrnateStyle.TextMuted, alpha);
    }
}
