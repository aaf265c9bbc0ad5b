using System;

namespace Client.Main.Core.Utilities.ItemTooltip;

/// <summary>
/// Zen values of items. goldType 0 is what an NPC shop asks, 1 what it pays (a third), 2 the base
/// that repair costs are taken from.
/// </summary>
public static class SourceItemValue
{
    public const int GOLD_BUY = 0;
    public const int GOLD_SELL = 1;

    /// <summary>
    /// -1 when the item has no value (no type or no item-table row). Pets (6660, 6661) are priced
    /// by petLevel when it is known (0 or more).
    /// </summary>
    public static long ItemValue(SourceItem ip, int goldType, int petLevel)
    {
        if (ip == null || ip.Type < 0 || ip.Attribute == null)
            return -1;

        long gold;
        if ((ip.Type == SourceConstants.ITEM_DARK_HORSE_ITEM || ip.Type == SourceConstants.ITEM_DARK_RAVEN_ITEM) && petLevel >= 0)
            gold = (ip.Type == SourceConstants.ITEM_DARK_HORSE_ITEM ? 2_000_000L : 1_000_000L) * Math.Max(1, petLevel);
        else if (FixedValue(ip.Type) is long fixedGold)
            gold = fixedGold;
        else if (ip.Type is >= SourceConstants.ITEM_POTION and <= SourceConstants.ITEM_LARGE_MANA_POTION)
            // Potions stack: the durability byte is the count.
            gold = PotionValue(ip.Type - SourceConstants.ITEM_POTION) * Math.Max(1, ip.Durability);
        else
            gold = GearValue(ip);

        if (goldType == GOLD_SELL)
            gold /= 3;
        // Larger values are rounded down to a tidy figure.
        if (gold >= 1000)
            gold = gold / 100 * 100;
        else if (gold >= 100)
            gold = gold / 10 * 10;
        return gold;
    }

    /// <summary>
    /// The share of value that the missing durability costs: a fifth of the value for a fully worn
    /// item, 40 % more when it is broken (0), and twice that away from an NPC repair shop. Nothing
    /// at full durability.
    /// </summary>
    public static long CalcRepairCost(long value, int durability, int maxDurability, int type, bool notNpcRepairShop)
    {
        if (value <= 0 || maxDurability <= 0 || durability >= maxDurability)
            return 0;
        double missing = 1.0 - Math.Max(0, durability) / (double)maxDurability;
        double cost = value * missing / 5.0;
        if (durability <= 0)
            cost *= 1.4;
        if (notNpcRepairShop)
            cost *= 2.0;
        long gold = Math.Max(1L, (long)cost);
        return gold >= 1000 ? gold / 100 * 100 : gold;
    }

    private static long? FixedValue(int type) => type switch
    {
        SourceConstants.ITEM_JEWEL_OF_BLESS => 6_000_000,
        SourceConstants.ITEM_JEWEL_OF_SOUL => 9_000_000,
        SourceConstants.ITEM_JEWEL_OF_CHAOS => 800_000,
        SourceConstants.ITEM_JEWEL_OF_LIFE => 45_000_000,
        SourceConstants.ITEM_JEWEL_OF_CREATION => 36_000_000,
        SourceConstants.ITEM_JEWEL_OF_HARMONY => 12_000_000,
        SourceConstants.ITEM_DEVILS_INVITATION => 60_000,
        _ => null,
    };

    /// <summary>Apple, small/medium/large healing, small/medium/large mana, then siege potions.</summary>
    private static long PotionValue(int index) => index switch
    {
        0 => 10,
        1 => 20,
        2 => 80,
        3 => 300,
        4 => 25,
        5 => 100,
        6 => 350,
        _ => 1000,
    };

    /// <summary>
    /// Weapons, armour, wings and jewellery: grows with the cube of the item's worth level (drop
    /// level + 3 per + level, + 25 excellent or + 30 ancient), then each option multiplies it.
    /// </summary>
    private static long GearValue(SourceItem ip)
    {
        long level = ip.Attribute.Level + ip.Level * 3;
        if (ip.ExcellentFlags > 0)
            level += 25;
        else if (ip.AncientDiscriminator > 0)
            level += 30;
        double gold = 100 + level * level * (level + 40) / 16.0;
        if (SourceItemAttributes.IsWingItem(ip))
            gold *= 3;
        if (ip.ExcellentFlags > 0)
            gold *= 2;
        if (ip.AncientDiscriminator > 0)
            gold *= 2;
        if (ip.HasSkill)
            gold *= 1.5;
        if (ip.HasLuck)
            gold *= 1.25;
        gold *= 1 + ip.OptionLevel * 0.25;
        if (ip.Jewel_Of_Harmony_Option > 0)
            gold *= 1.2;
        if (ip.option_380)
            gold *= 1.5;
        return (long)Math.Min(gold, 2_000_000_000.0);
    }
}
