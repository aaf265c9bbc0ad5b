using MUnique.OpenMU.Network.Packets;

namespace Client.Main.Core.Client
{
    /// <summary>A learned skill and its level.</summary>
    public class SkillEntryState
    {
        public ushort SkillId { get; set; }
        public byte SkillLevel { get; set; }
    }

    /// <summary>
    /// The hero as the server describes it: identity, place, stats, zen, items and skills. The
    /// packet handlers write it; the scenes and windows read it and hear of changes by its events.
    /// </summary>
    public class CharacterState
    {
        private readonly object _lock = new();
        private readonly Dictionary<byte, byte[]> _inventory = new();
        private readonly Dictionary<byte, byte[]> _shopItems = new();
        private readonly Dictionary<byte, byte[]> _vaultItems = new();
        private (byte From, byte To)? _pendingShopMove;
        private (byte From, byte To, uint Price)? _pendingShopPrice;
        private readonly Dictionary<ushort, SkillEntryState> _skills = new();
        private readonly HashSet<(byte EffectId, ushort PlayerId)> _buffs = new();

        public ushort Id { get; set; }
        public string Name { get; set; }
        public CharacterClassNumber Class { get; set; }
        public ushort Level { get; set; }
        public byte MapId { get; set; }
        public byte PositionX { get; set; }
        public byte PositionY { get; set; }

        public ushort Strength { get; set; }
        public ushort Agility { get; set; }
        public ushort Vitality { get; set; }
        public ushort Energy { get; set; }
        public ushort Leadership { get; set; }
        public int AddedStrength { get; set; }
        public int AddedAgility { get; set; }
        public int AddedVitality { get; set; }
        public int AddedEnergy { get; set; }
        public int AddedLeadership { get; set; }
        public int TotalStrength => Strength + AddedStrength;
        public int TotalAgility => Agility + AddedAgility;
        public int TotalVitality => Vitality + AddedVitality;
        public int TotalEnergy => Energy + AddedEnergy;
        public int TotalLeadership => Leadership + AddedLeadership;
        public int MasterLevel { get; set; }
        public int LevelUpPoints { get; set; }
        public ulong Experience { get; set; }
        public ulong ExperienceForNextLevel { get; set; }

        public uint CurrentHealth { get; set; }
        public uint MaximumHealth { get; set; }
        public uint CurrentMana { get; set; }
        public uint MaximumMana { get; set; }
        public uint CurrentShield { get; set; }
        public uint MaximumShield { get; set; }
        public uint CurrentAbility { get; set; }
        public uint MaximumAbility { get; set; }

        public uint InventoryZen { get; set; }

        /// <summary>The zen kept in the account's vault.</summary>
        public uint VaultZen { get; set; }

        /// <summary>Whether the hero's personal shop is open for buyers.</summary>
        public bool IsPlayerShopOpen { get; set; }

        /// <summary>The title sent with the last open request.</summary>
        public string PendingPlayerShopTitle { get; set; }

        public bool IsPlayerShopMovePending { get { lock (_lock) return _pendingShopMove != null; } }
        public bool IsPlayerShopPricePending { get { lock (_lock) return _pendingShopPrice != null; } }

        public event Action InventoryChanged;
        public event Action ShopItemsChanged;
        public event Action VaultItemsChanged;

        /// <summary>A move that touched a personal-shop slot was answered: from, to, success.</summary>
        public event Action<byte, byte, bool> PlayerShopMoveResult;

        /// <summary>A shop price was answered: from slot, intended slot, price, success.</summary>
        public event Action<byte, byte, uint, bool> PlayerShopPriceResult;

        public IReadOnlyDictionary<byte, byte[]> GetInventoryItems()
        {
            lock (_lock)
                return new Dictionary<byte, byte[]>(_inventory);
        }

        public void AddOrUpdateInventoryItem(byte slot, byte[] data)
        {
            lock (_lock)
                _inventory[slot] = data;
        }

        public void ClearInventory()
        {
            lock (_lock)
                _inventory.Clear();
        }

        public void RaiseInventoryChanged() => InventoryChanged?.Invoke();

        public void RemoveInventoryItem(byte slot)
        {
            lock (_lock)
                _inventory.Remove(slot);
        }

        /// <summary>The goods of the NPC shop the hero talks to, by shop slot.</summary>
        public IReadOnlyDictionary<byte, byte[]> GetShopItems()
        {
            lock (_lock)
                return new Dictionary<byte, byte[]>(_shopItems);
        }

        public void AddOrUpdateShopItem(byte slot, byte[] data)
        {
            lock (_lock)
                _shopItems[slot] = data;
        }

        public void ClearShopItems()
        {
            lock (_lock)
                _shopItems.Clear();
        }

        public void RaiseShopItemsChanged() => ShopItemsChanged?.Invoke();

        /// <summary>The account's vault, by vault slot.</summary>
        public IReadOnlyDictionary<byte, byte[]> GetVaultItems()
        {
            lock (_lock)
                return new Dictionary<byte, byte[]>(_vaultItems);
        }

        public void AddOrUpdateVaultItem(byte slot, byte[] data)
        {
            lock (_lock)
                _vaultItems[slot] = data;
        }

        public void RemoveVaultItem(byte slot)
        {
            lock (_lock)
                _vaultItems.Remove(slot);
        }

        public void ClearVaultItems()
        {
            lock (_lock)
                _vaultItems.Clear();
        }

        public void RaiseVaultItemsChanged() => VaultItemsChanged?.Invoke();

        /// <summary>Starts a personal-shop move; refused while another move is pending or the source slot is empty.</summary>
        public bool TryBeginPlayerShopMove(byte fromSlot, byte toSlot)
        {
            lock (_lock)
            {
                if (_pendingShopMove != null || !_inventory.ContainsKey(fromSlot))
                    return false;
                _pendingShopMove = (fromSlot, toSlot);
                return true;
            }
        }

        /// <summary>Ends the pending move if it went to <paramref name="toSlot"/>, handing back where it came from.</summary>
        public bool TryFinishPlayerShopMove(byte toSlot, out byte fromSlot)
        {
            lock (_lock)
            {
                fromSlot = _pendingShopMove?.From ?? 0;
                if (_pendingShopMove?.To != toSlot)
                    return false;
                _pendingShopMove = null;
                return true;
            }
        }

        /// <summary>The server answered the pending move to <paramref name="toSlot"/>.</summary>
        public void CompletePlayerShopMove(byte toSlot, bool success)
        {
            if (TryFinishPlayerShopMove(toSlot, out byte fromSlot))
                PlayerShopMoveResult?.Invoke(fromSlot, toSlot, success);
        }

        /// <summary>Starts a price request for the item in <paramref name="fromSlot"/>, meant for <paramref name="toSlot"/>.</summary>
        public bool TryBeginPlayerShopPrice(byte fromSlot, byte toSlot, uint price)
        {
            lock (_lock)
            {
                if (_pendingShopPrice != null || _pendingShopMove != null || IsPlayerShopOpen || !_inventory.ContainsKey(fromSlot))
                    return false;
                _pendingShopPrice = (fromSlot, toSlot, price);
                return true;
            }
        }

        /// <summary>The price request for <paramref name="fromSlot"/> was answered (or could not be sent).</summary>
        public void CompletePlayerShopPrice(byte fromSlot, bool success)
        {
            (byte From, byte To, uint Price) pending;
            lock (_lock)
            {
                if (_pendingShopPrice is not { } value || value.From != fromSlot)
                    return;
                pending = value;
                _pendingShopPrice = null;
            }

            PlayerShopPriceResult?.Invoke(pending.From, pending.To, pending.Price, success);
        }

        public IEnumerable<SkillEntryState> GetSkills()
        {
            lock (_lock)
                return _skills.Values.ToList();
        }

        public void AddOrUpdateSkill(SkillEntryState skill)
        {
            lock (_lock)
                _skills[skill.SkillId] = skill;
        }

        public bool HasActiveBuff(byte effectId, ushort playerId)
        {
            lock (_lock)
                return _buffs.Contains((effectId, playerId));
        }

        public void ActivateBuff(byte effectId, ushort playerId)
        {
            lock (_lock)
                _buffs.Add((effectId, playerId));
        }

        public void DeactivateBuff(byte effectId, ushort playerId)
        {
            lock (_lock)
                _buffs.Remove((effectId, playerId));
        }

        public void ClearSkills()
        {
            lock (_lock)
                _skills.Clear();
        }
    }
}
