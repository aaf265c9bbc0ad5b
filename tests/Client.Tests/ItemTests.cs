/*
 * Checks two rules of the inventory UI. Free-text zen prices must parse only to whole amounts from
 * one to int.MaxValue, and raw item bytes must give a tooltip line that starts with an expected
 * prefix.
 */
using Client.Main.Controls.UI.Game.Inventory;
using Microsoft.Xna.Framework;

namespace Client.Tests;

/// <summary>The price rules of the shops' zen field.</summary>
public class ShopPriceTests
{
    [Theory]
    [InlineData("abc", 0u)]
    [InlineData("0", 0u)]
    [InlineData("3000000000", 0u)]
    [InlineData("0.0001k", 0u)]
    [InlineData("1.000.000", 1000000u)]
    [InlineData("2.5kk", 2500000u)]
    [InlineData("3b", 0u)]
    [InlineData("1,5k", 1500u)]
    public void PricesAreParsedWithinOneToIntMax(string text, uint expected)
    {
        // The result must be true exactly when a nonzero amount is expected; "1.000.000" and
        // "1,5k" show that dots group thousands while a comma marks decimals, and each k
        // multiplies by 1000.
        Assert.Equal(expected != 0, PlayerShopUi.TryParseZen(text, out uint value));
        // When parsing is rejected, the out value must still be 0.
        Assert.Equal(expected, value);
    }
}

/// <summary>The item tooltip's lines for a hero in Dragon Helm and Armor (an ancient set): name, options, set, harmony, add option, a shield's defense rate, durability and repair.</summary>
public class TooltipTests
{
    [Theory]
    [InlineData("000D093C0B3F", 1, "Excellent Knight Blade +9")]
    [InlineData("000D093C0B3F", 1, "Excellent damage rate +10%")]
    [InlineData("70010544200011", 1, "Ancient set options")]
    [InlineData("5002063200000016", 1, "Harmony: Wizardry +18")]
    [InlineData("0018004600000000800000", 4, "PvP additional damage +200")]
    [InlineData("B0010400", 1, "Broken: repair it before it can be used")]
    [InlineData("000D0714", 2, "Repair cost:")]
    [InlineData("6006032800", 1, "Defense rate: 29")]
    public void TheTooltipShowsTheItemsLines(string hex, int type, string expected)
    {
        var hero = new Client.Main.Core.Client.CharacterState { Class = MUnique.OpenMU.Network.Packets.CharacterClassNumber.BladeKnight, Level = 120, Strength = 200, Agility = 60, InventoryZen = 2_000_000 };
        hero.AddOrUpdateInventoryItem(2, Convert.FromHexString("70010544200011"));
        hero.AddOrUpdateInventoryItem(3, Convert.FromHexString("80010544200011"));
        var data = Convert.FromHexString(hex);
        var lines = ItemUiHelper.BuildTooltipLines(PlayerShopUi.CreateItem(data, Point.Zero),
            new Client.Main.Core.Utilities.ItemTooltip.ItemTooltipContext { Type = (Client.Main.Core.Utilities.ItemTooltip.ItemTooltipType)type, Character = hero, NpcRepairShop = true, PersonalShopPrice = 15_000_000 });
        // A prefix match lets "Repair cost:" pass whatever amount follows it; on failure the
        // message lists every line produced, joined by " | ".
        Assert.True(lines.Any(line => line.Text.StartsWith(expected)), string.Join(" | ", lines.Select(line => line.Text)));
    }
}
