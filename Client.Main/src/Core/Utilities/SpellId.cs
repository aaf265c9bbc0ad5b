/*
 * Plain named constants for skill numbers. Code that receives a skill number compares it with
 * these names instead of raw values. Some numbers also appear as arrow volley kinds: 24 is
 * FireStrike, 46 GhostPhantom and 52 SweepSoulcatcher, so a lookup by number meets both uses.
 */
namespace Client.Main.Core.Utilities
{
    /// <summary>
    /// Skill numbers the skill visuals are registered under (the numbers the server sends in its
    /// skill packets). The arrow volleys follow ArrowProjectileSpawner.GetVolleyKind: 24 triple
    /// shot, 46 deep impact, 52 penetration, 235 multi-shot.
    /// </summary>
    public static class SpellId
    {
        public const ushort AquaBeam = 12;
        public const ushort Cometfall = 13;
        public const ushort FireStrike = 24;
        public const ushort StarStrike = 25;
        public const ushort DarkScream = 38;
        public const ushort DeathStab = 43;
        public const ushort GhostPhantom = 46;
        public const ushort SweepSoulcatcher = 52;
        public const ushort MagicForceEnhance = 60;
        public const ushort Destructio = 61;
        public const ushort DeatholyFear = 62;
        public const ushort IceArrowExplosion = 64;
        public const ushort ManaSkill = 66;
        public const ushort CancelingMagic = 72;
        public const ushort Sapling = 80;
        public const ushort TripleSword = 81;
        public const ushort PhoenixShotDarkhorse = 82;
        public const ushort AncientWeaponRepair = 83;
        public const ushort HellBurstDarkhorse = 84;
        public const ushort ChainLightning = 215;
        public const ushort LightningShockWincKm = 216;
        public const ushort Berserker = 218;
        public const ushort Blind = 220;
        public const ushort MultiShot = 235;
        public const ushort ChaoticDiseier = 238;
        public const ushort LordChargeCrescent = 240;
        public const ushort BeastUppercut = 261;
        public const ushort ChainDrive = 262;
        public const ushort DarkSide = 263;
        /// <summary>
        /// The list is not in strictly ascending order (270 comes before 269), so nothing should
        /// rely on its order.
        /// </summary>
        public const ushort Combo = 270;
        public const ushort Charge = 269;
    }
}
