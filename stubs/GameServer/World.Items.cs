// Part of the game server stand-in (a plain stand-in for the game's server, which cannot be had here).
using Microsoft.Extensions.Logging;

namespace GameServer;

/// <summary>The world's items: moving them, the merchant and the vault keeper, personal shops and the dropped item.</summary>
internal sealed partial class World
{
    private const ushort MerchantType = 253, VaultKeeperType = 250;
    private const byte InventoryStorage = 0, VaultStorage = 1;
    private const byte MerchantDialog = 0, VaultDialog = 1;
    private const int EquipmentSlots = 12;

    /// <summary>The merchant's goods, placed row by row into its 8x15 grid: slot -> item.</summary>
    private static readonly Dictionary<byte, Item> MerchantGoods = StockMerchant(
    [
        Item.Create(0, 0), Item.Create(0, 1), Item.Create(4, 0), Item.Create(5, 0), // Kris, Short Sword, Short Bow, Skull Staff
        Item.Create(6, 0), Item.Create(7, 1), Item.Create(8, 1), // Small Shield, Dragon Helm, Dragon Armor
        Item.Create(14, 1), Item.Create(14, 4), Item.Create(14, 13), // Healing Potion, Mana Potion, Jewel of Bless
        Item.Create(12, 36), // Thunder Wings
        // Items of the client's option tables: an excellent Knight Blade, a Dragon Helm of an ancient set, a Serpent
        // Staff with a harmony option and a Dawnsteel Blade with its 380 option; a Leather Helm and Leather Boots of
        // the second ancient set, light enough for a new Dark Knight, Magic Gladiator or Dark Lord to wear both.
        Item.Create(0, 13, level: 9, skill: true, luck: true, optionLevel: 2, excellent: 0x3F),
        Item.Create(7, 1, level: 5, ancientSet: 0x11),
        Item.Create(7, 5, ancientSet: 0x02), Item.Create(11, 5, ancientSet: 0x02),
        Item.Create(5, 2, level: 6, harmony: 0x16),
        Item.Create(0, 24, option380: 0x80),
    ]);

    /// <summary>The one item on the ground: a +9 Kris near the spawn; nobody picks it up.</summary>
    private readonly List<GroundItem> _groundItems = [new(3000, 0, 136, 131, Item.Create(0, 0, level: 9))];

    private static Dictionary<byte, Item> StockMerchant(Item[] goods)
    {
        var stock = new Dictionary<byte, Item>();
        foreach (var item in goods)
            stock[ItemGrid.Vault.FirstFreeSlot(stock, item)!.Value] = item;
        return stock;
    }

    // ---- Moving items ----

    private void MoveItem(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "item move outside the game");
            return;
        }

        var (fromStorage, fromSlot, toStorage, toSlot) = (p[3], p[4], p[5], p[6]);
        string? refusal = MoveRefusal(s, c, fromStorage, fromSlot, toStorage, toSlot);
        if (refusal is null)
        {
            var from = StorageOf(s, fromStorage);
            var item = from[fromSlot];
            from.Remove(fromSlot);
            StorageOf(s, toStorage)[toSlot] = item;

            // A price (set in the bag or the shop) goes with its item into and within the shop's slots, and goes when it leaves them.
            if (fromStorage == InventoryStorage && c.ShopPrices.Remove(fromSlot, out uint price)
                && toStorage == InventoryStorage && ItemGrid.Shop.Contains(toSlot))
                c.ShopPrices[toSlot] = price;
            _logger.LogInformation("{Name} moves {Item} from {FromStorage}/{FromSlot} to {ToStorage}/{ToSlot}.", c.Name, item, fromStorage, fromSlot, toStorage, toSlot);
            if (fromStorage == InventoryStorage && fromSlot <= Packets.WingsSlot || toStorage == InventoryStorage && toSlot <= Packets.WingsSlot)
                SendToRange(c, Packets.AppearanceChanged(s.Id, c));
        }
        else
            _logger.LogInformation("{Name} moves an item from {FromStorage}/{FromSlot} to {ToStorage}/{ToSlot}: refused, {Reason}.", c.Name, fromStorage, fromSlot, toStorage, toSlot, refusal);

        s.Send(Packets.MoveResult(refusal is null, fromStorage, fromSlot, toStorage, toSlot));
    }

    /// <summary>Why the move cannot be done, or null when it can.</summary>
    private string? MoveRefusal(ClientSession s, Character c, byte fromStorage, byte fromSlot, byte toStorage, byte toSlot)
    {
        if (fromStorage > VaultStorage || toStorage > VaultStorage)
            return "no such storage";
        if ((fromStorage == VaultStorage || toStorage == VaultStorage) && !IsTalkingTo(s, VaultKeeperType))
            return "the vault is not open";
        var from = StorageOf(s, fromStorage);
        var to = StorageOf(s, toStorage);
        if (!from.TryGetValue(fromSlot, out var item))
            return "no item there";
        if (c.ShopOpen && ((fromStorage == InventoryStorage && ItemGrid.Shop.Contains(fromSlot)) || (toStorage == InventoryStorage && ItemGrid.Shop.Contains(toSlot))))
            return "the personal shop is open";

        int ignored = from == to ? fromSlot : -1;
        bool fits = toStorage == VaultStorage ? ItemGrid.Vault.Fits(to, toSlot, item, ignored)
            : toSlot < EquipmentSlots ? !to.ContainsKey(toSlot) || toSlot == ignored
            : ItemGrid.Bag.Contains(toSlot) ? ItemGrid.Bag.Fits(to, toSlot, item, ignored)
            : ItemGrid.Shop.Fits(to, toSlot, item, ignored);
        return fits ? null : "taken or outside the grid";
    }

    private static Dictionary<byte, Item> StorageOf(ClientSession s, byte storage) =>
        storage == VaultStorage ? s.Account!.Vault : s.Character!.Inventory;

    // ---- NPC dialogs, the merchant and the vault ----

    /// <summary>Whether the player's open dialog is that of an NPC of the type, and the NPC is still in view.</summary>
    private static bool IsTalkingTo(ClientSession s, ushort npcType) =>
        s.TalkingTo is { } npc && npc.Type == npcType && Sees(s.Character!, npc.Map, npc.X, npc.Y);

    private void TalkToNpc(ClientSession s, byte[] p)
    {
        ushort id = Packets.ReadUInt16(p, 3);
        if (s.Character is not { } c || _monsters.Find(m => m.Id == id) is not { Type: MerchantType or VaultKeeperType } npc || !Sees(c, npc.Map, npc.X, npc.Y))
        {
            Ignore(s, $"talk to {id}: outside the game, no merchant or vault keeper, or out of view");
            return;
        }

        s.TalkingTo = npc;
        var account = s.Account!;
        bool merchant = npc.Type == MerchantType;
        _logger.LogInformation("{Name} talks to the {Npc}.", c.Name, merchant ? "merchant" : "vault keeper");
        s.Send(Packets.NpcDialog(id, merchant ? MerchantDialog : VaultDialog));
        s.Send(merchant ? Packets.StorageContents(0, 0, MerchantGoods) : Packets.StorageContents(1, account.VaultZen, account.Vault));
    }

    private void BuyFromMerchant(ClientSession s, byte[] p)
    {
        byte shopSlot = p[3];
        if (s.Character is not { } c || !IsTalkingTo(s, MerchantType) || !MerchantGoods.TryGetValue(shopSlot, out var goods))
        {
            Ignore(s, $"buy of merchant slot {shopSlot}: outside the merchant's dialog or nothing there");
            return;
        }

        var item = goods.Clone();
        byte? slot = ItemGrid.Bag.FirstFreeSlot(c.Inventory, item);
        byte result = slot is null ? (byte)0 : c.Zen < item.Price ? (byte)2 : (byte)1;
        _logger.LogInformation("{Name} buys {Item} for {Price} zen: result {Result}.", c.Name, item, item.Price, result);
        s.Send(Packets.NpcBuyResult(result, shopSlot));
        if (result != 1)
            return;

        c.Zen -= item.Price;
        c.Inventory[slot!.Value] = item;
        s.Send(Packets.ItemAdded(slot.Value, item));
        s.Send(Packets.Zen(c.Zen));
    }

    private void SellToMerchant(ClientSession s, byte[] p)
    {
        byte slot = p[3];
        if (s.Character is not { } c || !IsTalkingTo(s, MerchantType))
        {
            Ignore(s, $"sale of slot {slot} outside the merchant's dialog");
            return;
        }

        bool ok = c.Inventory.TryGetValue(slot, out var item)
            && !(c.ShopOpen && ItemGrid.Shop.Contains(slot))
            && (ulong)c.Zen + item.SellPrice <= uint.MaxValue;
        _logger.LogInformation("{Name} sells slot {Slot} ({Item}): {Result}.", c.Name, slot, item?.ToString() ?? "empty", ok ? "done" : "refused");
        s.Send(Packets.NpcSellResult(ok ? (byte)1 : (byte)0, slot));
        if (!ok)
            return;

        c.Inventory.Remove(slot);
        c.ShopPrices.Remove(slot);
        c.Zen += item!.SellPrice;
        s.Send(Packets.ItemRemoved(slot));
        s.Send(Packets.Zen(c.Zen));
        if (slot <= Packets.WingsSlot)
            SendToRange(c, Packets.AppearanceChanged(s.Id, c));
    }

    /// <summary>A repair at the merchant's, or ([4] 1) the character's own repair, which costs twice as much.</summary>
    private void Repair(ClientSession s, byte[] p)
    {
        byte slot = p[3];
        bool selfRepair = p.Length >= 5 && p[4] == 1;
        if (s.Character is not { } c || !selfRepair && !IsTalkingTo(s, MerchantType))
        {
            Ignore(s, $"repair of slot {slot} outside the game or the merchant's dialog");
            return;
        }

        c.Inventory.TryGetValue(slot, out var item);
        bool worn = item is { Wears: true } && item.Durability < item.MaxDurability;
        uint cost = worn ? item!.RepairCost * (selfRepair ? 2u : 1u) : 0;
        byte result = !worn ? (byte)0 : c.Zen < cost ? (byte)2 : (byte)1;
        _logger.LogInformation("{Name} repairs slot {Slot} ({Item}) for {Cost} zen: result {Result}.", c.Name, slot, item?.ToString() ?? "empty", cost, result);
        s.Send(Packets.RepairResult(result, slot));
        if (result != 1)
            return;

        item!.Durability = item.MaxDurability;
        c.Zen -= cost;
        s.Send(Packets.ItemAdded(slot, item));
        s.Send(Packets.Zen(c.Zen));
    }

    // ---- Personal shops ----

    private void SetShopPrice(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "shop price outside the game");
            return;
        }

        byte slot = p[4];
        uint price = Packets.ReadUInt32(p, 5);
        bool ok = (ItemGrid.Shop.Contains(slot) || ItemGrid.Bag.Contains(slot)) && c.Inventory.ContainsKey(slot) && price is >= 1 and <= int.MaxValue;
        if (ok)
            c.ShopPrices[slot] = price;
        _logger.LogInformation("{Name} prices slot {Slot} at {Price} zen: {Result}.", c.Name, slot, price, ok ? "done" : "refused");
        s.Send(Packets.ShopPriceResult(ok, slot, price));
    }

    private void OpenShop(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "open shop outside the game");
            return;
        }

        string title = Packets.ReadName(p.AsSpan(4, 36));
        bool ok = !string.IsNullOrWhiteSpace(title) && PricedShopItems(c).Count > 0;
        if (ok)
            c.ShopTitle = title;
        _logger.LogInformation("{Name} opens the shop '{Title}': {Result}.", c.Name, title, ok ? "done" : "refused");
        s.Send(Packets.ShopOpenResult(ok));
        if (ok)
            SendToOthersInRange(s, Packets.ShopOpened(s.Id, title));
    }

    private void CloseShop(ClientSession s)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "close shop outside the game");
            return;
        }

        bool wasOpen = c.ShopOpen;
        c.ShopTitle = null;
        _logger.LogInformation("{Name} closes the shop.", c.Name);
        s.Send(Packets.ShopCloseResult());
        if (wasOpen)
            SendToOthersInRange(s, Packets.ShopClosed(s.Id));
    }

    private void ShopList(ClientSession s, byte[] p)
    {
        ushort ownerId = Packets.ReadUInt16(p, 4);
        if (s.Character is null)
        {
            Ignore(s, "shop list outside the game");
            return;
        }

        var oc = _players.Find(o => o.Id == ownerId)?.Character;
        var items = oc is { ShopOpen: true } ? PricedShopItems(oc) : [];
        s.Send(Packets.ShopItems(ownerId, oc?.Name ?? "", oc?.ShopTitle ?? "", items));
    }

    private void BuyFromPlayer(ClientSession s, byte[] p)
    {
        if (s.Character is not { } c)
        {
            Ignore(s, "buy from a player's shop outside the game");
            return;
        }

        ushort ownerId = Packets.ReadUInt16(p, 4);
        byte shopSlot = p[6];
        var owner = _players.Find(o => o.Id == ownerId);
        var oc = owner?.Character;
        Item? item = null;
        uint price = 0;
        byte? slot = null;
        byte result;
        if (owner is null || owner == s || oc is not { ShopOpen: true } || !Sees(c, oc.Map, oc.X, oc.Y) || !ItemGrid.Shop.Contains(shopSlot)
            || !oc.Inventory.TryGetValue(shopSlot, out item) || !oc.ShopPrices.TryGetValue(shopSlot, out price)
            || (ulong)oc.Zen + price > uint.MaxValue)
            result = 0;
        else if (c.Zen < price)
            result = 2;
        else if ((slot = ItemGrid.Bag.FirstFreeSlot(c.Inventory, item)) is null)
            result = 3;
        else
            result = 1;

        _logger.LogInformation("{Name} buys shop slot {Slot} of {Owner} ({Item}) for {Price} zen: result {Result}.",
            c.Name, shopSlot, oc?.Name ?? $"object {ownerId}", item?.ToString() ?? "nothing", price, result);
        s.Send(Packets.ShopBuyResult(result, ownerId, shopSlot));
        if (result != 1)
            return;

        oc!.Inventory.Remove(shopSlot);
        oc.ShopPrices.Remove(shopSlot);
        oc.Zen += price;
        c.Zen -= price;
        c.Inventory[slot!.Value] = item!;
        s.Send(Packets.ItemAdded(slot.Value, item!));
        s.Send(Packets.Zen(c.Zen));
        owner!.Send(Packets.ItemRemoved(shopSlot));
        owner.Send(Packets.Zen(oc.Zen));
        owner.Send(Packets.ShopItemSold(s.Id, shopSlot));
    }

    /// <summary>The items in the character's shop slots that have a price, by slot.</summary>
    private static List<(byte Slot, Item Item, uint Price)> PricedShopItems(Character c) =>
        c.ShopPrices
            .Where(e => ItemGrid.Shop.Contains(e.Key) && c.Inventory.ContainsKey(e.Key))
            .OrderBy(e => e.Key)
            .Select(e => (e.Key, c.Inventory[e.Key], e.Value))
            .ToList();

    /// <summary>Sends a packet to every other player who sees the player.</summary>
    private void SendToOthersInRange(ClientSession s, byte[] packet)
    {
        var c = s.Character!;
        foreach (var other in _players.Where(o => o != s && Sees(o.Character!, c.Map, c.X, c.Y)))
            other.Send(packet);
    }
}
