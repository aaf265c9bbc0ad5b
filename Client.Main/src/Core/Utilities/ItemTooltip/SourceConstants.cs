/*
 * Integer constants that the item tooltip code compares against: size limits, class numbers, text
 * colour codes, item group numbers, attribute and skill numbers, charm bounds, specific item
 * numbers and set option numbers. The class is static and holds only const fields, so each value
 * is compiled into every assembly that uses it, and changing one means rebuilding those users.
 * Item numbers break down as group × MAX_ITEM_INDEX plus a position within the group, so group and
 * item constants must stay consistent. Several names share a value, and such names cannot both be
 * case labels in one switch.
 */
namespace Client.Main.Core.Utilities.ItemTooltip;

/// <summary>
/// Constants and enums required for ItemTooltip calculations.
/// Ported from SourceMain Protocol.h, struct.h.
/// </summary>
public static class SourceConstants
{
    // Max counts from Protocol.h
    public const int MAX_ITEM_INDEX = 512;
    /// <summary>
    /// The ITEM_GROUP_ constants below use every value from 0 to 15, so any group number below this
    /// bound names a group.
    /// </summary>
    public const int MAX_ITEM_TYPE = 16;
    /// <summary>
    /// Every item number in this class lies from 0 to 8191; the largest,
    /// ITEM_SCROLL_OF_SOUL_BARRIER, is 7695.
    /// </summary>
    public const int MAX_ITEM = MAX_ITEM_INDEX * MAX_ITEM_TYPE; // 8192
    /// <summary>
    /// This equals the count of CLASS_ constants, which run from 0 to 6, so a class number can
    /// index an array of this length.
    /// </summary>
    public const int MAX_CLASS = 7;
    /// <summary>
    /// Shares the value 7 with MAX_CLASS but is a separate constant, so changing one leaves the
    /// other as it is.
    /// </summary>
    public const int MAX_RESISTANCE = 7;

    // Player classes from Protocol.h LOCATION_CLASS
    public const int CLASS_WIZARD = 0;
    public const int CLASS_KNIGHT = 1;
    public const int CLASS_ELF = 2;
    public const int CLASS_DARK = 3;
    public const int CLASS_DARK_LORD = 4;
    public const int CLASS_SUMMONER = 5;
    /// <summary>
    /// The highest class number, which is MAX_CLASS minus one.
    /// </summary>
    public const int CLASS_RAGEFIGHTER = 6;

    // Text colors from struct.h ITEM_TEXT_COLOR
    public const int TEXT_COLOR_WHITE = 0;
    /// <summary>
    /// Colour codes run from 0 to 13 with no gaps, fourteen values in all.
    /// </summary>
    public const int TEXT_COLOR_BLUE = 1;
    public const int TEXT_COLOR_RED = 2;
    public const int TEXT_COLOR_YELLOW = 3;
    public const int TEXT_COLOR_GREEN = 4;
    public const int TEXT_COLOR_DARKRED = 5;
    public const int TEXT_COLOR_PURPLE = 6;
    public const int TEXT_COLOR_DARKBLUE = 7;
    public const int TEXT_COLOR_DARKYELLOW = 8;
    public const int TEXT_COLOR_GREEN_BLUE = 9;
    public const int TEXT_COLOR_GRAY = 10;
    public const int TEXT_COLOR_REDPURPLE = 11;
    public const int TEXT_COLOR_VIOLET = 12;
    /// <summary>
    /// The highest colour code, so a new colour would take 14.
    /// </summary>
    public const int TEXT_COLOR_ORANGE = 13;

    // Item kinds from struct.h & Protocol.h
    public const int ITEM_GROUP_SWORD = 0;
    public const int ITEM_GROUP_AXE = 1;
    public const int ITEM_GROUP_MACE = 2;
    public const int ITEM_GROUP_SPEAR = 3;
    public const int ITEM_GROUP_BOW = 4;
    public const int ITEM_GROUP_STAFF = 5;
    public const int ITEM_GROUP_SHIELD = 6;
    public const int ITEM_GROUP_HELM = 7;
    public const int ITEM_GROUP_ARMOR = 8;
    public const int ITEM_GROUP_PANTS = 9;
    public const int ITEM_GROUP_GLOVES = 10;
    public const int ITEM_GROUP_BOOTS = 11;
    /// <summary>
    /// Group 12 spans item numbers 6144 to 6655. The orbs and the packed jewels and stones below
    /// also fall in this range.
    /// </summary>
    public const int ITEM_GROUP_WING = 12;
    /// <summary>
    /// Group 13 starts at 6656, the value shared by ITEM_HELPER, ITEM_GUARDIAN_ANGEL and
    /// ITEM_TYPE_CHARM_MIXWING.
    /// </summary>
    public const int ITEM_GROUP_HELPER = 13;
    /// <summary>
    /// Group 14 spans 7168 to 7679. ITEM_JEWEL_OF_BLESS (7181) falls here, while
    /// ITEM_JEWEL_OF_CHAOS (6159) falls in group 12.
    /// </summary>
    public const int ITEM_GROUP_POTION = 14;
    /// <summary>
    /// The last group spans 7680 to 8191, which holds the scrolls numbered 7681 to 7695 below.
    /// </summary>
    public const int ITEM_GROUP_ETC = 15;

    // Attribute IDs from Enums.cs / struct.h ITEM_ATTRIBUTE
    public const int AT_DAMAGE_ABSORB = 105;
    /// <summary>
    /// Attribute constants are ordered by name, not by value, so check that a number is still free
    /// before adding one.
    /// </summary>
    public const int AT_DAMAGE_REFLECTION = 106;
    public const int AT_DECREASE_DAMAGE = 89;
    public const int AT_EXCELLENT_DAMAGE = 93;
    /// <summary>
    /// A different value from AT_IMPROVE_MAX_AG (203) despite the similar name, so the two are not
    /// interchangeable.
    /// </summary>
    public const int AT_IMPROVE_AG_MAX = 104;
    public const int AT_IMPROVE_ATTACK_SPEED = 98;
    public const int AT_IMPROVE_BLOCKING = 83;
    public const int AT_IMPROVE_BLOCKING_PERCENT = 91;
    public const int AT_IMPROVE_CURSE = 82;
    public const int AT_IMPROVE_DAMAGE = 80;
    public const int AT_IMPROVE_DAMAGE_LEVEL = 94;
    public const int AT_IMPROVE_DAMAGE_PERCENT = 95;
    public const int AT_IMPROVE_DEFENSE = 84;
    /// <summary>
    /// The plain attributes use every value from 80 to 108, and then 110, which is this one. A
    /// range check that ends at 108 leaves out this value and also 202 and 203.
    /// </summary>
    public const int AT_IMPROVE_EVADE = 110;
    public const int AT_IMPROVE_GAIN_GOLD = 92;
    public const int AT_IMPROVE_GAIN_LIFE = 99;
    public const int AT_IMPROVE_GAIN_MANA = 100;
    public const int AT_IMPROVE_HP_MAX = 101;
    public const int AT_IMPROVE_LIFE = 87;
    public const int AT_IMPROVE_MAGIC = 81;
    public const int AT_IMPROVE_MAGIC_LEVEL = 96;
    public const int AT_IMPROVE_MAGIC_PERCENT = 97;
    public const int AT_IMPROVE_MANA = 88;
    public const int AT_IMPROVE_MAX_AG = 203;
    /// <summary>
    /// Like AT_IMPROVE_MAX_AG, this sits far above the 80–110 block. It is separate from
    /// AT_IMPROVE_MP_MAX (102), which has a similar name.
    /// </summary>
    public const int AT_IMPROVE_MAX_MANA = 202;
    public const int AT_IMPROVE_MP_MAX = 102;
    public const int AT_LIFE_REGENERATION = 86;
    public const int AT_LUCK = 85;
    public const int AT_ONE_PERCENT_DAMAGE = 103;
    public const int AT_RECOVER_FULL_LIFE = 107;
    public const int AT_RECOVER_FULL_MANA = 108;
    public const int AT_REFLECTION_DAMAGE = 90;
    /// <summary>
    /// The set-option attributes fill 166 to 201 with no gaps, 36 values, so one range check on
    /// those two ends catches every AT_SET_OPTION_ constant.
    /// </summary>
    public const int AT_SET_OPTION_DISABLE_DEFENCE = 187;
    public const int AT_SET_OPTION_DOUBLE_DAMAGE = 186;
    public const int AT_SET_OPTION_EARTH_MASTERY = 199;
    public const int AT_SET_OPTION_FIRE_MASTERY = 198;
    public const int AT_SET_OPTION_ICE_MASTERY = 195;
    public const int AT_SET_OPTION_IMPROVE_ADD_AG = 180;
    public const int AT_SET_OPTION_IMPROVE_ATTACKING_PERCENT = 175;
    /// <summary>
    /// The suffix runs against the value: _ATTACK_1 is 191 and _ATTACK_2 is 190, while _DEFENCE_3
    /// and _DEFENCE_4 rise as 192 and 193.
    /// </summary>
    public const int AT_SET_OPTION_IMPROVE_ATTACK_1 = 191;
    public const int AT_SET_OPTION_IMPROVE_ATTACK_2 = 190;
    public const int AT_SET_OPTION_IMPROVE_ATTACK_MAX = 172;
    public const int AT_SET_OPTION_IMPROVE_ATTACK_MIN = 171;
    public const int AT_SET_OPTION_IMPROVE_CHARISMA = 170;
    public const int AT_SET_OPTION_IMPROVE_CRITICAL_DAMAGE = 182;
    public const int AT_SET_OPTION_IMPROVE_CRITICAL_DAMAGE_PERCENT = 181;
    public const int AT_SET_OPTION_IMPROVE_DAMAGE = 174;
    public const int AT_SET_OPTION_IMPROVE_DEFENCE = 176;
    public const int AT_SET_OPTION_IMPROVE_DEFENCE_3 = 192;
    public const int AT_SET_OPTION_IMPROVE_DEFENCE_4 = 193;
    public const int AT_SET_OPTION_IMPROVE_DEXTERITY = 167;
    public const int AT_SET_OPTION_IMPROVE_ENERGY = 168;
    public const int AT_SET_OPTION_IMPROVE_EXCELLENT_DAMAGE = 184;
    public const int AT_SET_OPTION_IMPROVE_EXCELLENT_DAMAGE_PERCENT = 183;
    public const int AT_SET_OPTION_IMPROVE_MAGIC = 194;
    public const int AT_SET_OPTION_IMPROVE_MAGIC_POWER = 173;
    public const int AT_SET_OPTION_IMPROVE_MAX_AG = 179;
    public const int AT_SET_OPTION_IMPROVE_MAX_LIFE = 177;
    public const int AT_SET_OPTION_IMPROVE_MAX_MANA = 178;
    public const int AT_SET_OPTION_IMPROVE_SHIELD_DEFENCE = 188;
    public const int AT_SET_OPTION_IMPROVE_SKILL_ATTACK = 185;
    /// <summary>
    /// The lowest set-option attribute. Values 166 to 169 follow the same order as
    /// SET_OPTION_STRENGTH to SET_OPTION_VITALITY (1 to 4), so each stat attribute equals 165 plus
    /// its set option number; for dexterity, 165 + 2 = 167.
    /// </summary>
    public const int AT_SET_OPTION_IMPROVE_STRENGTH = 166;
    public const int AT_SET_OPTION_IMPROVE_VITALITY = 169;
    public const int AT_SET_OPTION_POSION_MASTERY = 196;
    /// <summary>
    /// The seven mastery values run from 195 (ice) to 201 (water).
    /// </summary>
    public const int AT_SET_OPTION_THUNDER_MASTERY = 197;
    public const int AT_SET_OPTION_TWO_HAND_SWORD_IMPROVE_DAMAGE = 189;
    public const int AT_SET_OPTION_WATER_MASTERY = 201;
    public const int AT_SET_OPTION_WIND_MASTERY = 200;
    /// <summary>
    /// Skill numbers are not contiguous and go as high as 515, which does not fit in a byte, so
    /// keep them in a wider type.
    /// </summary>
    public const int AT_SKILL_ASHAKE_UP = 515;
    public const int AT_SKILL_BLAST_CROSSBOW4 = 54;
    public const int AT_SKILL_BLAST_FREEZE = 39;
    public const int AT_SKILL_BLAST_HELL = 40;
    public const int AT_SKILL_BLAST_POISON = 38;
    /// <summary>
    /// A different value from AT_IMPROVE_BLOCKING (83).
    /// </summary>
    public const int AT_SKILL_BLOCKING = 18;
    public const int AT_SKILL_CROSSBOW = 24;
    public const int AT_SKILL_DARK_HORSE = 62;
    public const int AT_SKILL_FORCE = 60;
    public const int AT_SKILL_FORCE_WAVE = 66;
    public const int AT_SKILL_ICE_BLADE = 56;
    public const int AT_SKILL_MANY_ARROW_UP = 490;
    public const int AT_SKILL_MULTI_SHOT = 235;
    public const int AT_SKILL_PLASMA_STORM_FENRIR = 76;
    public const int AT_SKILL_POWER_SLASH_UP = 505;
    public const int AT_SKILL_RECOVER = 234;
    public const int AT_SKILL_RIDER = 49;
    public const int AT_SKILL_STAMP = 261;
    public const int AT_SKILL_SUMMON_EXPLOSION = 223;
    public const int AT_SKILL_SUMMON_POLLUTION = 225;
    public const int AT_SKILL_SUMMON_REQUIEM = 224;
    /// <summary>
    /// SWORD1 to SWORD5 are consecutive from 19 to 23, so SWORDn = AT_SKILL_SWORD1 + n − 1; for
    /// example, SWORD4 = 19 + 3 = 22.
    /// </summary>
    public const int AT_SKILL_SWORD1 = 19;
    public const int AT_SKILL_SWORD2 = 20;
    public const int AT_SKILL_SWORD3 = 21;
    public const int AT_SKILL_SWORD4 = 22;
    public const int AT_SKILL_SWORD5 = 23;
    public const int AT_SKILL_THRUST = 260;
    /// <summary>
    /// Equal to EWS_KNIGHT_1_CHARM and to AT_IMPROVE_BLOCKING (both 83), so no two of these can be
    /// case labels in the same switch.
    /// </summary>
    public const int EWS_BEGIN = 83;
    public const int EWS_DARKKNIGHT_2_CHARM = 92;
    public const int EWS_DARKLORD_1_CHARM = 87;
    public const int EWS_ELF_1_CHARM = 85;
    public const int EWS_ELF_2_CHARM = 90;
    /// <summary>
    /// One above the highest charm value, EWS_DARKKNIGHT_2_CHARM (92). The half-open test EWS_BEGIN
    /// &lt;= x &lt; EWS_END covers all ten charm values from 83 to 92.
    /// </summary>
    public const int EWS_END = 93;
    /// <summary>
    /// The _1_CHARM names take 83 to 87 and the _2_CHARM names take 88 to 92. For knight, magician,
    /// elf and summoner, the second charm is the first plus 5; for elf, 85 + 5 = 90.
    /// </summary>
    public const int EWS_KNIGHT_1_CHARM = 83;
    public const int EWS_KNIGHT_2_CHARM = 88;
    public const int EWS_MAGICIAN_1_CHARM = 84;
    public const int EWS_MAGICIAN_2_CHARM = 89;
    public const int EWS_SUMMONER_1_CHARM = 86;
    public const int EWS_SUMMONER_2_CHARM = 91;

    // Specific Item Indexes from struct.h
    public const int ITEM_ABSOLUTE_SCEPTER = 1041;
    /// <summary>
    /// 7177 = 14 × 512 + 9, so this is position 9 in ITEM_GROUP_POTION's range.
    /// </summary>
    public const int ITEM_ALE = 7177;
    public const int ITEM_ANTIDOTE = 7176;
    /// <summary>
    /// The base of group 8, equal to 8 × 512. An armor item is this base plus its position; for
    /// example, ITEM_AURA_ARMOR is 4096 + 43 = 4139.
    /// </summary>
    public const int ITEM_ARMOR = 4096;
    public const int ITEM_ARMOR_OF_GUARDSMAN = 6685;
    /// <summary>
    /// This is position 15 in the bow group (2048–2559); ITEM_BOLT is position 7.
    /// </summary>
    public const int ITEM_ARROWS = 2063;
    public const int ITEM_AURA_ARMOR = 4139;
    /// <summary>
    /// Pieces of one armor set share a position across groups 7 to 11. Every aura piece is position
    /// 43, so the helm is 3584 + 43 = 3627 and the boots are 5632 + 43 = 5675.
    /// </summary>
    public const int ITEM_AURA_BOOTS = 5675;
    public const int ITEM_AURA_GLOVES = 5163;
    public const int ITEM_AURA_HELM = 3627;
    public const int ITEM_AURA_PANTS = 4651;
    public const int ITEM_BATTLE_SCEPTER = 1032;
    public const int ITEM_BLESS_OF_GUARDIAN = 6689;
    public const int ITEM_BLOOD_BONE = 6673;
    public const int ITEM_BLUE_CHOCOLATE_BOX = 7202;
    public const int ITEM_BLUE_RIBBON_BOX = 6178;
    public const int ITEM_BOLT = 2055;
    /// <summary>
    /// Group 0 starts at 0, so a sword item's number equals its position.
    /// </summary>
    public const int ITEM_BONE_BLADE = 22;
    public const int ITEM_BOOK_OF_SAHAMUTT = 2581;
    public const int ITEM_BOOTS = 5632;
    public const int ITEM_BOW = 2048;
    public const int ITEM_BOX_OF_LUCK = 7179;
    public const int ITEM_BRAVE_ARMOR = 4142;
    public const int ITEM_BRAVE_BOOTS = 5678;
    public const int ITEM_BRAVE_GLOVES = 5166;
    public const int ITEM_BRAVE_HELM = 3630;
    public const int ITEM_BRAVE_PANTS = 4654;
    public const int ITEM_BROKEN_HORN = 6692;
    public const int ITEM_BROKEN_SWORD_DARK_STONE = 7192;
    public const int ITEM_CAPE_OF_EMPEROR = 6184;
    public const int ITEM_CAPE_OF_FIGHTER = 6193;
    public const int ITEM_CAPE_OF_LORD = 6686;
    public const int ITEM_CAPE_OF_OVERRULE = 6194;
    public const int ITEM_CHAOS_DRAGON_AXE = 1030;
    public const int ITEM_CHAOS_LIGHTNING_STAFF = 2567;
    public const int ITEM_CHAOS_NATURE_BOW = 2054;
    public const int ITEM_CHERRY_BLOSSOM_FLOWER_PETAL = 7255;
    public const int ITEM_CHERRY_BLOSSOM_PLAYBOX = 7252;
    public const int ITEM_CHERRY_BLOSSOM_RICE_CAKE = 7254;
    public const int ITEM_CHERRY_BLOSSOM_WINE = 7253;
    public const int ITEM_CHRISTMAS_STAR = 7219;
    public const int ITEM_CHRISTMAS_TRANSFORMATION_RING = 6697;
    public const int ITEM_CLAW_OF_BEAST = 6690;
    public const int ITEM_COMPLETE_SECROMICON = 7277;
    /// <summary>
    /// 3089 = 3072 + 17, which puts it in the shield group.
    /// </summary>
    public const int ITEM_CRIMSONGLORY = 3089;
    public const int ITEM_DARK_HORSE_ITEM = 6660;
    public const int ITEM_DARK_RAVEN_ITEM = 6661;
    public const int ITEM_DARK_REIGN_BLADE = 21;
    public const int ITEM_DEADLY_STAFF = 2590;
    public const int ITEM_DEMON = 6720;
    public const int ITEM_DESTORY_ARMOR = 4143;
    public const int ITEM_DESTORY_BOOTS = 5679;
    public const int ITEM_DESTORY_GLOVES = 5167;
    public const int ITEM_DESTORY_PANTS = 4655;
    public const int ITEM_DEVILS_EYE = 7185;
    public const int ITEM_DEVILS_INVITATION = 7187;
    public const int ITEM_DEVILS_KEY = 7186;
    public const int ITEM_DIVINE_CB_OF_ARCHANGEL = 2066;
    public const int ITEM_DIVINE_SCEPTER_OF_ARCHANGEL = 1037;
    public const int ITEM_DIVINE_STAFF_OF_ARCHANGEL = 2570;
    public const int ITEM_DIVINE_SWORD_OF_ARCHANGEL = 19;
    public const int ITEM_DRAGON_KNIGHT_ARMOR = 4125;
    public const int ITEM_DRAGON_KNIGHT_BOOTS = 5661;
    public const int ITEM_DRAGON_KNIGHT_GLOVES = 5149;
    public const int ITEM_DRAGON_KNIGHT_HELM = 3613;
    public const int ITEM_DRAGON_KNIGHT_PANTS = 4637;
    public const int ITEM_ELITE_TRANSFER_SKELETON_RING = 6695;
    public const int ITEM_ETC = 7680;
    public const int ITEM_EXPLOSION_BLADE = 23;
    public const int ITEM_EYE_OF_ABYSSAL = 7236;
    public const int ITEM_FAITH_ARMOR = 4146;
    public const int ITEM_FAITH_BOOTS = 5682;
    public const int ITEM_FAITH_GLOVES = 5170;
    public const int ITEM_FAITH_HELM = 3634;
    public const int ITEM_FAITH_PANTS = 4658;
    public const int ITEM_FEATHER_OF_CONDOR = 6709;
    public const int ITEM_FEATHER_OF_DARK_PHOENIX = 7235;
    public const int ITEM_FIFTH_SECROMICON_FRAGMENT = 7275;
    public const int ITEM_FIRECRACKER = 7231;
    public const int ITEM_FIRST_SECROMICON_FRAGMENT = 7271;
    public const int ITEM_FLAMBERGE = 26;
    public const int ITEM_FLAME_OF_CONDOR = 6708;
    public const int ITEM_FLAME_OF_DEATH_BEAM_KNIGHT = 7233;
    public const int ITEM_FOURTH_SECROMICON_FRAGMENT = 7274;
    public const int ITEM_FRAGMENT_OF_HORN = 6691;
    public const int ITEM_FROST_BARRIER = 3091;
    public const int ITEM_FROST_MACE = 1040;
    public const int ITEM_FRUITS = 6671;
    public const int ITEM_GAIONS_ORDER = 7270;
    public const int ITEM_GAME_MASTER_TRANSFORMATION_RING = 6698;
    public const int ITEM_GEMSTONE = 7209;
    public const int ITEM_GLOVES = 5120;
    public const int ITEM_GM_GIFT = 7220;
    public const int ITEM_GOLDEN_CHERRY_BLOSSOM_BRANCH = 7258;
    public const int ITEM_GRAND_VIPER_STAFF = 2572;
    public const int ITEM_GREEN_RIBBON_BOX = 6177;
    public const int ITEM_GUARDIAN_ANGEL = 6656;
    public const int ITEM_GUARDIAN_SHILED = 3092;
    public const int ITEM_HADES_ARMOR = 4148;
    public const int ITEM_HADES_BOOTS = 5684;
    public const int ITEM_HADES_GLOVES = 5172;
    public const int ITEM_HADES_HELM = 3636;
    public const int ITEM_HADES_PANTS = 4660;
    public const int ITEM_HELM = 3584;
    /// <summary>
    /// Same value as ITEM_GUARDIAN_ANGEL and ITEM_TYPE_CHARM_MIXWING, which is position 0 of group
    /// 13. All three names compare equal and clash as switch labels.
    /// </summary>
    public const int ITEM_HELPER = 6656;
    public const int ITEM_HIGHER_REFINE_STONE = 7212;
    public const int ITEM_HORN_OF_DINORANT = 6659;
    public const int ITEM_HORN_OF_FENRIR = 6693;
    public const int ITEM_HORN_OF_HELL_MAINE = 7234;
    public const int ITEM_ILLUSION_SORCERER_COVENANT = 6706;
    public const int ITEM_IMP = 6657;
    public const int ITEM_IMPERIAL_STAFF = 2591;
    public const int ITEM_IMPERIAL_SWORD = 28;
    public const int ITEM_INVISIBILITY_CLOAK = 6674;
    public const int ITEM_JACK_OLANTERN_BLESSINGS = 7214;
    public const int ITEM_JACK_OLANTERN_CRY = 7216;
    public const int ITEM_JACK_OLANTERN_DRINK = 7218;
    public const int ITEM_JACK_OLANTERN_FOOD = 7217;
    public const int ITEM_JACK_OLANTERN_TRANSFORMATION_RING = 6696;
    public const int ITEM_JACK_OLANTERN_WRATH = 7215;
    public const int ITEM_JEWEL_OF_BLESS = 7181;
    /// <summary>
    /// This is position 15 of group 12, unlike most jewels here, which sit in group 14.
    /// </summary>
    public const int ITEM_JEWEL_OF_CHAOS = 6159;
    public const int ITEM_JEWEL_OF_CREATION = 7190;
    public const int ITEM_JEWEL_OF_GUARDIAN = 7199;
    public const int ITEM_JEWEL_OF_HARMONY = 7210;
    public const int ITEM_JEWEL_OF_LIFE = 7184;
    public const int ITEM_JEWEL_OF_SOUL = 7182;
    public const int ITEM_LARGE_COMPLEX_POTION = 7208;
    public const int ITEM_LIFE_STONE_ITEM = 6667;
    public const int ITEM_LOCHS_FEATHER = 6670;
    public const int ITEM_LOST_MAP = 7196;
    public const int ITEM_LOWER_REFINE_STONE = 7211;
    public const int ITEM_MOONSTONE_PENDANT = 6694;
    public const int ITEM_OLD_SCROLL = 6705;
    public const int ITEM_ORB_OF_SUMMONING = 6155;
    public const int ITEM_ORB_OF_TWISTING_SLASH = 6151;
    public const int ITEM_PACKED_GEMSTONE = 6283;
    public const int ITEM_PACKED_HIGHER_REFINE_STONE = 6287;
    /// <summary>
    /// The packed jewels and stones, 6174 to 6287, all fall in group 12.
    /// </summary>
    public const int ITEM_PACKED_JEWEL_OF_BLESS = 6174;
    public const int ITEM_PACKED_JEWEL_OF_CHAOS = 6285;
    public const int ITEM_PACKED_JEWEL_OF_CREATION = 6281;
    public const int ITEM_PACKED_JEWEL_OF_GUARDIAN = 6282;
    public const int ITEM_PACKED_JEWEL_OF_HARMONY = 6284;
    public const int ITEM_PACKED_JEWEL_OF_LIFE = 6280;
    public const int ITEM_PACKED_JEWEL_OF_SOUL = 6175;
    public const int ITEM_PACKED_LOWER_REFINE_STONE = 6286;
    public const int ITEM_PAEWANG_ARMOR = 4147;
    public const int ITEM_PAEWANG_GLOVES = 5171;
    /// <summary>
    /// Position 51 of the helm group. ITEM_PHAEWANG_BOOTS (5683 = 5632 + 51) uses the same
    /// position.
    /// </summary>
    public const int ITEM_PAEWANG_MASK = 3635;
    public const int ITEM_PAEWANG_PANTS = 4659;
    public const int ITEM_PANDA_TRANSFORMATION_RING = 6732;
    public const int ITEM_PANTS = 4608;
    public const int ITEM_PENDANT_OF_ABILITY = 6684;
    public const int ITEM_PENDANT_OF_FIRE = 6669;
    public const int ITEM_PENDANT_OF_ICE = 6681;
    public const int ITEM_PENDANT_OF_LIGHTING = 6668;
    public const int ITEM_PENDANT_OF_WATER = 6683;
    public const int ITEM_PET_PANDA = 6736;
    public const int ITEM_PET_RUDOLF = 6723;
    public const int ITEM_PET_SKELETON = 6779;
    public const int ITEM_PET_UNICORN = 6762;
    public const int ITEM_PHAEWANG_BOOTS = 5683;
    public const int ITEM_PHANTOM_ARMOR = 4144;
    public const int ITEM_PHANTOM_BOOTS = 5680;
    public const int ITEM_PHANTOM_GLOVES = 5168;
    public const int ITEM_PHANTOM_PANTS = 4656;
    public const int ITEM_PINK_CHOCOLATE_BOX = 7200;
    public const int ITEM_POTION = 7168;
    public const int ITEM_PUMPKIN_OF_LUCK = 7213;
    public const int ITEM_RED_CHOCOLATE_BOX = 7201;
    public const int ITEM_RED_RIBBON_BOX = 6176;
    public const int ITEM_RING_OF_FIRE = 6677;
    public const int ITEM_RING_OF_ICE = 6664;
    public const int ITEM_RING_OF_MAGIC = 6680;
    public const int ITEM_RING_OF_POISON = 6665;
    public const int ITEM_RUNE_BLADE = 31;
    public const int ITEM_SALAMANDER_SHIELD = 3090;
    public const int ITEM_SCROLL_OF_ARCHANGEL = 6672;
    public const int ITEM_SCROLL_OF_BLOOD = 6707;
    public const int ITEM_SCROLL_OF_EMPEROR_RING_OF_HONOR = 7191;
    public const int ITEM_SCROLL_OF_FIRE_SCREAM = 6179;
    /// <summary>
    /// 7681 = 7680 + 1, the first of the group 15 scrolls up to 7695.
    /// </summary>
    public const int ITEM_SCROLL_OF_METEORITE = 7681;
    public const int ITEM_SCROLL_OF_SOUL_BARRIER = 7695;
    public const int ITEM_SCROLL_OF_TELEPORT = 7685;
    public const int ITEM_SCROLL_OF_TELEPORT_ALLY = 7694;
    public const int ITEM_SECOND_SECROMICON_FRAGMENT = 7272;
    public const int ITEM_SEED_EARTH = 6209;
    public const int ITEM_SEED_FIRE = 6204;
    public const int ITEM_SEED_SPHERE_EARTH_5 = 6273;
    public const int ITEM_SEED_SPHERE_FIRE_1 = 6244;
    public const int ITEM_SERAPHIM_ARMOR = 4145;
    public const int ITEM_SERAPHIM_BOOTS = 5681;
    public const int ITEM_SERAPHIM_GLOVES = 5169;
    public const int ITEM_SERAPHIM_HELM = 3633;
    public const int ITEM_SERAPHIM_PANTS = 4657;
    public const int ITEM_SHIELD = 3072;
    public const int ITEM_SHINING_SCEPTER = 1039;
    public const int ITEM_SIEGE_POTION = 7175;
    public const int ITEM_SIXTH_SECROMICON_FRAGMENT = 7276;
    public const int ITEM_SKELETON_TRANSFORMATION_RING = 6778;
    public const int ITEM_SMALL_SHIELD_POTION = 7203;
    public const int ITEM_SNOWMAN_TRANSFORMATION_RING = 6724;
    public const int ITEM_SOLEIL_SCEPTER = 1038;
    public const int ITEM_SOUL_SHARD_OF_WIZARD = 7194;
    public const int ITEM_SPHERE_5 = 6218;
    public const int ITEM_SPHERE_MONO = 6214;
    public const int ITEM_SPIRIT = 6687;
    public const int ITEM_SPIRIT_OF_GUARDIAN = 6721;
    public const int ITEM_SPLINTER_OF_ARMOR = 6688;
    public const int ITEM_STAFF = 2560;
    public const int ITEM_STINGER_BOW = 2071;
    public const int ITEM_STORM_BLITZ_STICK = 2579;
    public const int ITEM_STRYKER_SCEPTER = 1042;
    public const int ITEM_SUNLIGHT_ARMOR = 4129;
    public const int ITEM_SUNLIGHT_BOOTS = 5665;
    public const int ITEM_SUNLIGHT_GLOVES = 5153;
    public const int ITEM_SUNLIGHT_MASK = 3617;
    public const int ITEM_SUNLIGHT_PANTS = 4641;
    public const int ITEM_SUSPICIOUS_SCRAP_OF_PAPER = 7269;
    /// <summary>
    /// The base of group 0; ITEM_BONE_BLADE (22), for example, is position 22.
    /// </summary>
    public const int ITEM_SWORD = 0;
    public const int ITEM_SWORD_BREAKER = 27;
    public const int ITEM_SWORD_DANCER = 25;
    public const int ITEM_SYLPH_WIND_BOW = 2069;
    public const int ITEM_SYMBOL_OF_KUNDUN = 7197;
    public const int ITEM_THIRD_SECROMICON_FRAGMENT = 7273;
    public const int ITEM_TITAN_ARMOR = 4141;
    public const int ITEM_TITAN_BOOTS = 5677;
    public const int ITEM_TITAN_GLOVES = 5165;
    public const int ITEM_TITAN_HELM = 3629;
    public const int ITEM_TITAN_PANTS = 4653;
    public const int ITEM_TOWN_PORTAL_SCROLL = 7178;
    public const int ITEM_TRANSFORMATION_RING = 6666;
    public const int ITEM_TYPE_CHARM_MIXWING = 6656;
    public const int ITEM_WEAPON_OF_ARCHANGEL = 6675;
    /// <summary>
    /// The base of group 12. The WINGS_OF_ items are positions 1 to 6 (6145 to 6150), and the
    /// WING_OF_ items are positions 36 to 43 (6180 to 6187).
    /// </summary>
    public const int ITEM_WING = 6144;
    public const int ITEM_WINGS_OF_DARKNESS = 6150;
    public const int ITEM_WINGS_OF_DESPAIR = 6186;
    public const int ITEM_WINGS_OF_DRAGON = 6149;
    public const int ITEM_WINGS_OF_HEAVEN = 6145;
    public const int ITEM_WINGS_OF_SATAN = 6146;
    public const int ITEM_WINGS_OF_SOUL = 6148;
    public const int ITEM_WINGS_OF_SPIRITS = 6147;
    public const int ITEM_WING_OF_CURSE = 6185;
    public const int ITEM_WING_OF_DIMENSION = 6187;
    public const int ITEM_WING_OF_ETERNAL = 6181;
    public const int ITEM_WING_OF_ILLUSION = 6182;
    public const int ITEM_WING_OF_RUIN = 6183;
    public const int ITEM_WING_OF_STORM = 6180;
    public const int ITEM_WIZARDS_RING = 6676;

    // Set Option identifiers from struct.h
    public const int SET_OPTION_DEXTERITY = 2;
    public const int SET_OPTION_ENERGY = 3;
    /// <summary>
    /// Strength is 1 even though it is listed after dexterity. The four values run from 1 to 4, and
    /// 0 matches none of them.
    /// </summary>
    public const int SET_OPTION_STRENGTH = 1;
    public const int SET_OPTION_VITALITY = 4;

    /// <summary>
    /// 7193 = 7168 + 25, which puts it in the potion group.
    /// </summary>
    public const int ITEM_TEAR_OF_ELF = 7193;
    public const int ITEM_LARGE_SHIELD_POTION = 7205;
    /// <summary>
    /// The shield potions run small 7203, medium 7204 and large 7205, and the complex potions run
    /// 7206 to 7208 in the same order, so each size is a fixed offset from the small one.
    /// </summary>
    public const int ITEM_MEDIUM_SHIELD_POTION = 7204;
    public const int ITEM_SMALL_COMPLEX_POTION = 7206;
    public const int ITEM_MEDIUM_COMPLEX_POTION = 7207;
    /// <summary>
    /// Positions 3 and 6 of the potion group.
    /// </summary>
    public const int ITEM_LARGE_HEALING_POTION = 7171;
    public const int ITEM_LARGE_MANA_POTION = 7174;
    /// <summary>
    /// A skill attribute placed among the item numbers. Its value lies between AT_SKILL_MULTI_SHOT
    /// (235) and AT_SKILL_STAMP (261).
    /// </summary>
    public const int AT_SKILL_GAOTIC = 238;
    /// <summary>
    /// 6163 = 6144 + 19, which puts it in group 12 with the other orbs at 6151 and 6155.
    /// </summary>
    public const int ITEM_ORB_OF_DEATH_STAB = 6163;
}
