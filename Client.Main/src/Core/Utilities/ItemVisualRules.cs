/*
 * Maps an item's group and index, and sometimes its stored level, to drawing parameters: an
 * adjusted render level, a low-level chrome mode, whether excellent glow is allowed, and chrome,
 * chrome-2 and ancient colours. Every method is a static lookup with no shared state, so the
 * methods can be called in any order. GetChromeColor works in two steps: GetChromeColorIndex picks
 * a palette slot and Palette turns that slot into an RGB vector. Groups 7 through 11 are treated
 * as armour and share one index table in the colour lookups.
 */
namespace Client.Main.Core.Utilities;

using Microsoft.Xna.Framework;

public static class ItemVisualRules
{
    /// <summary>
    /// These are group numbers compared against the group argument. Group 1 has no constant, so it
    /// always falls through to the defaults.
    /// </summary>
    private const int GroupSword = 0;

    private const int GroupMace = 2;

    private const int GroupSpear = 3;

    private const int GroupBow = 4;

    private const int GroupStaff = 5;

    private const int GroupShield = 6;

    private const int GroupWing = 12;

    private const int GroupHelper = 13;

    private const int GroupPotion = 14;

    /// <summary>
    /// Both bounds are exclusive, so only groups 7 through 11 qualify; shield (6) and wing (12) are
    /// left out.
    /// </summary>
    private static bool IsArmorGroup(int group) => group > GroupShield && group < GroupWing;

    /// <summary>
    /// Unlisted groups and indices return the stored level unchanged, so the result differs from
    /// the input only for the listed bow, wing, helper and potion entries.
    /// </summary>
    public static int GetRenderLevel(int group, int index, int level)
    {
        switch (group)
        {
            case GroupBow when index is 7 or 15:
                // A level of zero or below gives 0; any other level maps to twice the level plus
                // one, so level 3 is drawn at 7.
                if (level < 1)
                {
                    return 0;
                }

                return (level * 2) + 1;

            case GroupWing:
                // These wing indices always draw at level 0 whatever their stored level. Index 141
                // is cut out of the 139–143 range so that it reaches the fixed level 8 below.
                if (index <= 6
                    || (index >= 36 && index <= 43)
                    || index is 49 or 50 or 11
                    || (index >= 60 && index <= 129)
                    || (index >= 139 && index <= 143 && index != 141))
                {
                    return 0;
                }

                // These wing indices draw at a fixed level 8, ignoring the stored level.
                if (index is 15 or 30 or 31 or 136 or 137 or 138 or 141)
                {
                    return 8;
                }

                // GroupWing and GroupPotion serve here only as the numbers 12 and 14, so the
                // middle range covers indices 12 through 14. Those, together with 7, 16–19 and
                // 44–47, draw at 9; every other wing index keeps its stored level.
                return index is 7 or >= GroupWing and <= GroupPotion or (>= 16 and <= 19) or (>= 44 and <= 47)
                    ? 9
                    : level;

            case GroupHelper:
                // The GroupHelper arm returns the number 13 as a level, not as a group.
                return index switch
                {
                    3 or 10 => 8,
                    39 or 40 or 41 or 42 => GroupHelper,
                    30 or 50 or 52 or 53 => 0,
                    _ => level
                };

            case GroupPotion:
                // Potion indices 0–6 draw at 7 when the level is positive and at 0 otherwise.
                if (index <= 6)
                {
                    return level > 0 ? 7 : 0;
                }

                // Indices 17–19 halve levels up to 6 with integer division, so level 5 gives 2,
                // and jump to 13 above 6. Indices 41–44 and 64 always draw at 0.
                return index switch
                {
                    12 => 8,
                    13 or 14 or 16 or 22 or 25 or 26 or 31 => 8,
                    (>= 41 and <= 44) or 64 => 0,
                    20 => 9,
                    17 or 18 or 19 => level <= 6 ? level / 2 : GroupHelper,
                    _ => level
                };

            default:
                return level;
        }
    }

    /// <summary>
    /// The mode is 0 by default. Potion 42 gives 1, potion 64 gives 2, and the listed helper
    /// indices give 1.
    /// </summary>
    public static int GetLowLevelChromeMode(int group, int index)
    {
        if (group == GroupPotion && index == 42)
        {
            return 1;
        }

        if (group == GroupPotion && index == 64)
        {
            return 2;
        }

        return group is GroupHelper
               && index is 38 or 43 or 44 or 45 or 50 or 93 or 94 or 116
            ? 1
            : 0;
    }

    /// <summary>
    /// Helper index 30 and the listed wing indices lose the glow; every other group and index
    /// allows it. The wing list here includes 130–135 and leaves out 60–129, so it does not match
    /// the level-0 list in GetRenderLevel.
    /// </summary>
    public static bool AllowsExcellentGlow(int group, int index)
    {
        if (group == GroupHelper && index == 30)
        {
            return false;
        }

        // The trailing == false negates the range test. A wing item is allowed only when its index
        // lies outside every listed range, and the first clause short-circuits to true for all
        // non-wing groups.
        return group != GroupWing || (index <= 6
                                       || (index >= 36 && index <= 43)
                                       || (index >= 130 && index <= 135)
                                       || index is 49 or 50) == false;
    }

    /// <summary>
    /// For example, sword index 20 gives slot 10, which is (0.75, 0.65, 0.5). An unlisted pair
    /// gives slot 0, which Palette draws as its default orange.
    /// </summary>
    public static Vector3 GetChromeColor(int group, int index)
    {
        return Palette(GetChromeColorIndex(group, index));
    }

    /// <summary>
    /// Slot 0 means no specific entry. Several indices share a slot, for example slots 5 and 10
    /// across the weapon groups.
    /// </summary>
    private static int GetChromeColorIndex(int group, int index)
    {
        switch (group)
        {
            case GroupSword:
                return index switch
                {
                    14 => 2, // Wild / Dark Master
                    20 => 10, // Southern Star
                    21 => 5, // Soleil
                    22 => 18, // Azure
                    23 => 23, // Alquamarin
                    24 => 24, // Garnet
                    25 => 27, // Amethyst
                    28 => 8, // Twilight
                    31 => 10, // Thorn
                    32 => 16, // Archon
                    33 => 42, // Vortex
                    34 => 18, // Dragon Rider
                    35 => 45, // Sapphire
                    _ => 0,
                };

            case GroupMace:
                return index switch
                {
                    8 => 9, // Neon Fluorite
                    9 => 10, // Amber Sunstone
                    10 => 12, // Mauve Quartz
                    12 => 16, // Coral Beryl
                    14 => 22, // Ironwood
                    15 => 28, // Shadow Obsidian
                    17 => 40, // Champagne Gold
                    18 => 5, // Honeysuckle
                    _ => 0,
                };

            case GroupSpear:
                return index switch
                {
                    9 => 1, // Lunar Scepter
                    10 => 9, // Mystic Amethyst
                    11 => 20, // Virid Malachite
                    _ => 0,
                };

            case GroupBow:
                return index switch
                {
                    5 or 13 => 5, // Crossbow / Arguto
                    17 or 19 => 9, // Luminite / Celestite
                    18 => 10, // Thunder
                    20 => 16, // Lavion
                    21 => 20, // Virid Perry's
                    22 => 26, // Ebon
                    23 => 35, // Rosewood
                    24 => 36, // Lacquer
                    _ => 0,
                };

            case GroupStaff:
                return index switch
                {
                    5 => 2, // Divine Dew
                    9 => 5, // Azure Serenade
                    11 => 17, // Night Lily
                    12 => 19, // Rosy Dawn
                    13 => 25, // Harvest Moon
                    14 => 24, // Abysmal
                    15 => 15, // Final Beat
                    16 => 1, // Polar Echo
                    17 => 3, // Frostfire Aurora
                    18 => 30, // Ego's Cry
                    19 => 21, // Dreadful Cry
                    20 => 5, // Soul Howl
                    22 => 1, // Twinkle
                    30 => 1, // Celebration
                    31 => 19, // Azure Flame
                    33 => 43, // Realm of Dreams
                    34 => 5, // Needle
                    _ => 0,
                };

            case GroupShield:
                return index switch
                {
                    16 => 6, // Harvest Moon
                    19 => 29, // Ego's Cry
                    20 => 36, // Royal Dragon Soul
                    21 => 30, // Dreadful Cry
                    _ => 0,
                };

            case GroupWing:
                // The index is compared against the value of GroupPotion, so only wing index 14
                // gets slot 2.
                return index == GroupPotion ? 2 : 0;

            case GroupPotion:
                return index is 25 or 26 ? 2 : 0;

            default:
                // Groups that have no case above and lie outside 7–11, such as 1, 13 or anything
                // above 14, get slot 0.
                if (!IsArmorGroup(group))
                {
                    return 0;
                }

                // One table serves all five armour groups, so a given index gets the same colour
                // on every armour piece.
                return index switch
                {
                    1 => 1,
                    9 or 12 => 2,
                    3 => 3,
                    13 => 4,
                    4 or 14 => 5,
                    6 => 6,
                    15 => 7,
                    16 => 10,
                    17 or 19 or 20 => 9,
                    18 => 5,
                    21 or 24 or 59 => 16,
                    22 => 17,
                    23 or 25 => 11,
                    26 => 12,
                    27 => 10,
                    28 => 15,
                    29 => 18,
                    30 => 19,
                    31 => 20,
                    32 => 21,
                    33 => 22,
                    34 => 24,
                    35 => 25,
                    36 => 26,
                    37 => 27,
                    38 => 28,
                    39 => 29,
                    40 => 30,
                    41 => 31,
                    42 => 32,
                    43 => 33,
                    44 => 34,
                    45 => 36,
                    46 => 42,
                    47 => 37,
                    48 => 1,
                    49 => 35,
                    50 => 39,
                    51 => 40,
                    52 => 36,
                    53 => 41,
                    60 => 42,
                    61 => 18,
                    73 => 45,
                    _ => 0,
                };
        }
    }

    /// <summary>
    /// Slots 2 and 3, slots 20 and 26, and slots 22 and 28 share colours. Slot 0, negatives and
    /// anything above 45 fall through to the default orange.
    /// </summary>
    private static Vector3 Palette(int color) => color switch
    {
        1 => new Vector3(1f, 0.2f, 0f), // lava
        2 => new Vector3(0.0f, 0.5f, 1f), // pegasus (blue)
        3 => new Vector3(0.0f, 0.5f, 1f), // black (blue)
        4 => new Vector3(0.0f, 0.8f, 0.4f), // chrono
        5 => new Vector3(1f, 1f, 1f), // white
        6 => new Vector3(0.6f, 0.8f, 0.4f), // white dark
        7 => new Vector3(0.9f, 0.8f, 1f), // purple
        8 => new Vector3(0.8f, 0.8f, 1f), // purple2
        9 => new Vector3(0.5f, 0.5f, 0.8f), // blue
        10 => new Vector3(0.75f, 0.65f, 0.5f), // blue2
        11 => new Vector3(0.35f, 0.35f, 0.6f), // black (greyish blue)
        12 => new Vector3(0.47f, 0.67f, 0.6f), // violet
        13 => new Vector3(0.0f, 0.3f, 0.6f), // navy
        14 => new Vector3(0.65f, 0.65f, 0.55f), // yellow
        15 => new Vector3(0.2f, 0.3f, 0.6f), // blue3
        16 => new Vector3(0.8f, 0.46f, 0.25f), // orange
        17 => new Vector3(0.65f, 0.45f, 0.3f), // red
        18 => new Vector3(0.5f, 0.4f, 0.3f), // brown
        19 => new Vector3(0.37f, 0.37f, 1f), // blue5
        20 => new Vector3(0.3f, 0.7f, 0.3f), // green
        21 => new Vector3(0.5f, 0.4f, 1f), // blue6
        22 => new Vector3(0.45f, 0.45f, 0.23f), // gold
        23 => new Vector3(0.3f, 0.3f, 0.45f), // navy2
        24 => new Vector3(0.6f, 0.5f, 0.2f), // yellow2
        25 => new Vector3(0.6f, 0.6f, 0.6f), // ash
        26 => new Vector3(0.3f, 0.7f, 0.3f), // green black
        27 => new Vector3(0.5f, 0.6f, 0.7f), // white2
        28 => new Vector3(0.45f, 0.45f, 0.23f), // gold2
        29 => new Vector3(0.2f, 0.7f, 0.3f), // green2
        30 => new Vector3(0.7f, 0.3f, 0.3f), // red 2
        31 => new Vector3(0.7f, 0.5f, 0.3f), // orange2
        32 => new Vector3(0.5f, 0.2f, 0.7f), // purple4
        33 => new Vector3(0.8f, 0.4f, 0.6f), // pink
        34 => new Vector3(0.6f, 0.4f, 0.8f), // purple5
        35 => new Vector3(0.7f, 0.4f, 0.4f), // red3
        36 => new Vector3(0.5f, 0.5f, 0.7f), // blue7
        37 => new Vector3(0.7f, 0.5f, 0.7f), // pink 2
        38 => new Vector3(0.2f, 0.4f, 0.7f), // blue8
        39 => new Vector3(0.3f, 0.6f, 0.4f), // green3
        40 => new Vector3(0.7f, 0.2f, 0.2f), // red4
        41 => new Vector3(0.7f, 0.2f, 0.7f), // purple6
        42 => new Vector3(0.8f, 0.4f, 0.0f), // orange3
        43 => new Vector3(0.8f, 0.6f, 0.2f), // yellow3
        44 => new Vector3(0.8f, 0.7f, 0.4f), // gold3
        45 => new Vector3(0.5f, 0.8f, 0.9f), // silver3
        _ => new Vector3(1f, 0.5f, 0f), // orange (default)
    };

    /// <summary>
    /// First picks a selector from 0 to 3, then maps it to a Vector4; only selector 3 sets the
    /// fourth component to 1. Weapon groups lie outside 7–11, so the armour override never replaces
    /// a weapon selector of 2.
    /// </summary>
    public static Vector4 GetChrome2Tint(int group, int index)
    {
        // The pattern "is 5 or 13" binds to index alone, so the first clause reads as bow with
        // index 5 or 13.
        var tint = (group == GroupBow && index is 5 or 13)
                   || (group == GroupSword && index == 14)
                   || (group == GroupStaff && index == 5)
            ? 2
            : 0;
        if (IsArmorGroup(group))
        {
            tint = index switch
            {
                4 or 14 or 15 or 17 or 39 or 40 or 41 or 42 => 1,
                18 or 43 => 2,
                21 or 44 => 3,
                _ => 0,
            };
        }

        return tint switch
        {
            1 => new Vector4(1f, 0.5f, 0f, 0f),
            2 => new Vector4(0.0f, 0.5f, 1f, 0f),
            3 => new Vector4(1f, 1f, 1f, 1f),
            _ => new Vector4(1f, 1f, 1f, 0f),
        };
    }

    /// <summary>
    /// Armour indices 3, 9 and 17 get the warm colour. Every other armour index and every
    /// non-armour item get the same blue, so the index is ignored outside armour groups.
    /// </summary>
    public static Vector3 GetAncientColor(int group, int index)
    {
        if (IsArmorGroup(group))
        {
            return index is 3 or 9 or 17
                ? new Vector3(1.0f, 0.7f, 0.2f)
                : new Vector3(0.1f, 0.6f, 1.0f);
        }

        return new Vector3(0.1f, 0.6f, 1.0f);
    }
}
