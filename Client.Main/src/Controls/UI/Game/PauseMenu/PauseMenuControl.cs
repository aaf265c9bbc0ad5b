using Client.Main.Controls.UI.Game.PauseMenu.Settings;
using Client.Main.Controls.UI.Ornate;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Client.Main.Controls.UI.Game.PauseMenu;

/// <summary>
/// The Esc menu of the game: the System pane (Resume, Settings, Character select, Exit game) and
/// the <see cref="SettingsWindow"/> it opens. Esc goes back from the settings to the pane and
/// from the pane into the game.
/// </summary>
public sealed class PauseMenuControl : UIControl
{
    private readonly OrnateMenuWindow _menu;
    private readonly SettingsWindow _settings;

    public PauseMenuControl()
    {
        AutoViewSize = false;
        ViewSize = UiScaler.VirtualSize;
        Visible = false;

        _menu = new OrnateMenuWindow("MENU", new[]
        {
            new OrnateMenuEntry("Resume game", "resume", Hide),
            new OrnateMenuEntry("Settings", "settings", () => ShowSettingsCategory(0)),
            new OrnateMenuEntry("Character select", "characters", () => CharacterSelectRequested?.Invoke(this, EventArgs.Empty)),
            new OrnateMenuEntry("Exit game", "exit", () => ExitRequested?.Invoke(this, EventArgs.Empty), Danger: true),
        })
        {
            Footer = "ESC  -  Resume",
            ModalDim = 0.45f,
            ShowCloseButton = true,
        };
        _menu.CloseRequested += (_, _) => Hide();

        _settings = new SettingsWindow { ModalDim = 0.45f, Visible = false };
        _settings.BackRequested += (_, _) => ShowPane();
        _settings.ResumeRequested += (_, _) => Hide();
        _settings.CloseRequested += (_, _) => Hide();

        Controls.Add(_menu);
        Controls.Add(_settings);
    }

    /// <summary>Character select was chosen; the scene leaves the game.</summary>
    public event EventHandler CharacterSelectRequested;

    /// <summary>Exit game was chosen.</summary>
    public event EventHandler ExitRequested;

    public int SettingsCategoryCount => _settings.CategoryCount;

    /// <summary>Opens the menu on the System pane.</summary>
    public void Show()
    {
        ShowPane();
        Visible = true;
        BringToFront();
    }

    public void Hide() => Visible = false;

    public void Toggle()
    {
        if (Visible) Hide(); else Show();
    }

    /// <summary>Opens the menu on the settings window, at the category of that index.</summary>
    public void ShowSettingsCategory(int index)
    {
        _menu.Visible = false;
        _settings.Visible = true;
        _settings.SelectCategory(index);
        _settings.Reopen();
        Visible = true;
    }

    private void ShowPane()
    {
        _settings.Visible = false;
        _menu.Visible = true;
    }

    public override void Update(GameTime gameTime)
    {
        if (!Visible)
            return;

        var game = MuGame.Instance;
        if (game.Keyboard.IsKeyDown(Keys.Escape) && game.PrevKeyboard.IsKeyUp(Keys.Escape) && Scene?.IsKeyboardEscapeConsumed == false)
        {
            Scene.ConsumeKeyboardEscape();
            if (_settings.Visible) ShowPane(); else Hide();
            return;
        }

        base.Update(gameTime);
        // While the menu is open the world behind it takes no clicks.
        Scene?.SetMouseInputConsumed();
    }
}
