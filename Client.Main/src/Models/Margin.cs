namespace Client.Main.Models;

/// <summary>Space kept between a control and the edges of its parent when it is aligned to them.</summary>
public struct Margin
{
    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }
}
