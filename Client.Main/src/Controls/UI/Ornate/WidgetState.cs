namespace Client.Main.Controls.UI.Ornate;

/// <summary>
/// Interaction state of an ornate widget.
/// </summary>
public readonly record struct WidgetState(bool Hover = false, bool Pressed = false, bool Selected = false, bool Disabled = false);
