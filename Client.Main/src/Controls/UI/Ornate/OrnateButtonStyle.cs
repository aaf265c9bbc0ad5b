namespace Client.Main.Controls.UI.Ornate;

/// <summary>The chrome an <see cref="OrnateButtonControl"/> is drawn in.</summary>
public enum OrnateButtonStyle
{
    Neutral,
    Primary,
}
