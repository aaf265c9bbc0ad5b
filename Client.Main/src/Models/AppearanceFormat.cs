/*
 * Appearance data layouts, each valued at its byte count, with zero for unknown.
 */
namespace Client.Main.Models;

public enum AppearanceFormat
{
    Unknown = 0,
    Standard18Byte = 18,
    Extended25Byte = 25,
    Extended27Byte = 27
}
