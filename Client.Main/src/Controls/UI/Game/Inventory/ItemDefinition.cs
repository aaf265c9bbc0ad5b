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

    /// <summary>The level of the monsters that drop it; the tooltip maths scales bonuses by it.</summary>
    public int DropLevel { get; init; }
    public bool TwoHanded { get; init; }
    public int AttackSpeed { get; init; }
    public int DamageMin { get; init; }
    public int DamageMax { get; init; }
    /// <summary>Defense rate (shields).</summary>
    public int Blocking { get; init; }
    public int Defense { get; init; }
    public int MagicDefense { get; init; }
    public int WalkSpeed { get; init; }
    /// <summary>Wizardry (staffs) or curse (books) raise, before the tooltip halves it.</summary>
    public int MagicPower { get; init; }
    public int RequiredLevel { get; init; }
    /// <summary>The stat requirements are factors, scaled by drop level and + level.</summary>
    public int RequiredStrength { get; init; }
    public int RequiredAgility { get; init; }
    public int RequiredVitality { get; init; }
    public int RequiredEnergy { get; init; }
    public int RequiredLeadership { get; init; }
    /// <summary>The skill the item gives when it has the skill option; 0 for none.</summary>
    public int SkillIndex { get; init; }
    /// <summary>The stat an ancient bonus raises: 1 strength, 2 agility, 3 energy, 4 vitality.</summary>
    public int AttributeType { get; init; }
    /// <summary>
    /// Per class (wizard, knight, elf, gladiator, lord, summoner, fighter) the lowest class step
    /// that may use it, 0 for none; empty when no class restriction applies.
    /// </summary>
    public IReadOnlyList<int> RequiredClasses { get; init; } = Array.Empty<int>();
    /// <summary>How many sockets the kind can hold; 0 for an item without sockets.</summary>
    public int SocketSlots { get; init; }
}
