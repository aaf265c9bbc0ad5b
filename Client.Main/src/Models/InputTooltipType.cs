namespace Client.Main.Models;

/// <summary>
/// Defines the different types of input messages.
/// </summary>

public enum InputTooltipType
{
    /// <summary>
    /// Nothing is -1, so Normal is 0 and the following values count up from there.
    /// </summary>
    Nothing = -1,
    Normal,
    Party,
    Guild,
    Gens,
    Whisper,
    System,
    Chat,
    Frame,
    Size,
    Transparency
}
