namespace Client.Main.Models;

/// <summary>
/// Defines the different types of input messages borrowed from MessageType.
/// </summary>

public enum InputMessageType
{
    /// <summary>
    /// Numbering differs from MessageType (Chat is 0 here and 1 there), so map by name, not by
    /// cast.
    /// </summary>
    Nothing = -1,
    Chat,
    Party,
    Guild,
    Gens
}
