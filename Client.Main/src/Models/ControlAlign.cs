/*
 * Alignment bit flags; the distinct powers of two combine with bitwise OR.
 */
using System;

namespace Client.Main.Models;

[Flags]
public enum ControlAlign
{
    None = 0,
    Top = 1,
    Bottom = 2,
    Left = 4,
    Right = 8,
    HorizontalCenter = 16,
    VerticalCenter = 32,
}
