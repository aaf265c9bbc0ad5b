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

        public event Action InventoryChanged;
        public event Action SkillsChanged;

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

        public IEnumerable<SkillEntryState> GetSkills()
        {
            lock (_lock)
                return _skills.Values.ToList();
        }

        public void AddOrUpdateSkill(SkillEntryState skill)
        {
            lock (_lock)
                _skills[skill.SkillId] = skill;
            SkillsChanged?.Invoke();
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
