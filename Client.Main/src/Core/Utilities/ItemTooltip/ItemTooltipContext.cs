/*
 * Carries the settings that shape one item tooltip: tooltip type, NPC shop and repair-shop flags,
 * tax rate, personal shop price, equipped flag, pet data and character state. A shared Default
 * instance stands in when no context is passed.
 */
using System;
using Client.Main.Core.Client;

namespace Client.Main.Core.Utilities.ItemTooltip
{
    public sealed class ItemTooltipContext
    {
        public ItemTooltipType Type = ItemTooltipType.Inventory;
        public bool NpcShopOpen;
        public int NpcTaxRate;
        public bool NpcRepairShop;
        public long? PersonalShopPrice;
        public bool IsEquipped;
        public SourcePetInfo? PetInfo;
        public CharacterState? Character;

        public static readonly ItemTooltipContext Default = new();
    }
}
