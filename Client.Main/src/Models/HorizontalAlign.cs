/*
 * Three horizontal alignments valued 0, 1 and 2; unlike ControlAlign, these are not flags.
 */
namespace Client.Main.Models;

public enum HorizontalAlign
{
    Left,
    Center,
    Right
}
