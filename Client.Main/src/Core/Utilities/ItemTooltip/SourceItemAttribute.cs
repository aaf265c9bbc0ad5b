using Client.Main.Controls.UI.Game.Inventory;

namespace Client.Main.Core.Utilities.ItemTooltip;

/// <summary>
/// An item-table row in the shape the tooltip maths reads. Level is the drop level; the
/// Require* stat values are factors that CalcRequirements scales by level (RequireLevel is taken
/// as it is). RequireClass holds, per class (wizard, knight, elf, gladiator, lord, summoner,
/// fighter), the lowest class step that may use the item, 0 for none.
/// </summary>
public sealed class SourceItemAttribute
{
    public string Name = string.Empty;
    public int Level;
    public bool TwoHand;
    public int WeaponSpeed;
    public int DamageMin;
    public int DamageMax;
    public int SuccessfulBlocking;
    public int Defense;
    public int MagicDefense;
    public int WalkSpeed;
    public int MagicPower;
    public int Durability;
    public int MagicDur;
    public int RequireLevel;
    public int RequireStrength;
    public int RequireDexterity;
    public int RequireVitality;
    public int RequireEnergy;
    public int RequireCharisma;
    public int m_wSkillIndex;
    /// <summary>The stat an ancient bonus raises: 1 strength, 2 agility, 3 energy, 4 vitality.</summary>
    public int AttType;
    public readonly int[] RequireClass = new int[SourceConstants.MAX_CLASS];

    public static SourceItemAttribute FromDefinition(ItemDefinition definition)
    {
        var attribute = new SourceItemAttribute
        {
            Name = definition.Name ?? string.Empty,
            Level = definition.DropLevel,
            TwoHand = definition.TwoHanded,
            WeaponSpeed = definition.AttackSpeed,
            DamageMin = definition.DamageMin,
            DamageMax = definition.DamageMax,
            SuccessfulBlocking = definition.Blocking,
            Defense = definition.Defense,
            MagicDefense = definition.MagicDefense,
            WalkSpeed = definition.WalkSpeed,
            MagicPower = definition.MagicPower,
            Durability = definition.BaseDurability,
            MagicDur = definition.MagicDurability,
            RequireLevel = definition.RequiredLevel,
            RequireStrength = definition.RequiredStrength,
            RequireDexterity = definition.RequiredAgility,
            RequireVitality = definition.RequiredVitality,
            RequireEnergy = definition.RequiredEnergy,
            RequireCharisma = definition.RequiredLeadership,
            m_wSkillIndex = definition.SkillIndex,
            AttType = definition.AttributeType,
        };
        var classes = definition.RequiredClasses;
        for (int i = 0; classes != null && i < classes.Count && i < attribute.RequireClass.Length; i++)
            attribute.RequireClass[i] = classes[i];
        return attribute;
    }
}
