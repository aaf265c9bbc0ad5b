namespace Client.Main.Controls.UI.Game.Inventory;

/// <summary>One kind of item from the item table: its name, size in grid cells, look and stats.</summary>
public class ItemDefinition
{
    public ItemDefinition(int id, string name, int width, int height, string texturePath = null)
    {
        Id = id;
        Name = name;
        Width = width;
        Height = height;
        TexturePath = texturePath;
    }

    public int Id { get; }
    public string Name { get; }
    public int Width { get; }
    public int Height { get; }
    public string TexturePath { get; }
    public int Group { get; init; }
    public int BaseDurability { get; init; }
    public int MagicDurability { get; init; }
}
