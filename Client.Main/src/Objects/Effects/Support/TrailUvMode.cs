namespace Client.Main.Objects.Effects.Support;

/// <summary>How a trail lays its texture along its segments.</summary>
public enum TrailUvMode
{
    Normal,
    Reverse,
    Tiled,
    FlareForce,
}
