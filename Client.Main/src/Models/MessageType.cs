namespace Client.Main.Models;

/// <summary>
/// Message types for chat window filtering and display
/// </summary>
public enum MessageType
{
    /// <summary>
    /// Unknown is -1 even though it is listed last; All is 0 and the default.
    /// </summary>
    All,
    Chat,
    Whisper,
    System,
    Error,
    Party,
    Guild,
    Union, // Guild Alliance
    Gens,
    GM,
    Info,
    Unknown = -1
}
