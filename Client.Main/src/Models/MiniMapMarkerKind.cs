/*
 * Minimap marker kinds: None is the zero default, followed by NPC and Portal.
 */
namespace Client.Main.Models;

public enum MiniMapMarkerKind
{
    None,
    NPC,
    Portal,
}
