/*
 * Eight directions valued 0 to 7, each 45 degrees on from West through South, East and North.
 */
namespace Client.Main.Models;

public enum Direction
{
    West,
    SouthWest,
    South,
    SouthEast,
    East,
    NorthEast,
    North,
    NorthWest
}
