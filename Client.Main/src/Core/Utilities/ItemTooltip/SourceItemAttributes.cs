/*
 * Turns an item's base attribute record into its final stats, requirements, option list and
 * maximum durability. SetItemAttributes copies the base values onto the item, and each Calc step
 * then adds level, excellent and ancient bonuses onto those copies in place, so the copy must come
 * first. Special options are rebuilt in a fixed order: wing options, skill, luck, option level,
 * then excellent options. Item kinds are recognised only by numeric type ranges, and stored values
 * are truncated to 8 or 16 bits through B or W.
 */
using System;

namespace Client.Main.Core.Utilities.ItemTooltip;

public static class SourceItemAttributes
{
    /// <summary>
    /// Ignores the item and reads the current hero's level; excellent options divide it by 20, so
    /// level 400 gives 20.
    /// </summary>
    public static int HeroLevel(SourceItem ip) => ItemTooltipHero.Current.Level;

    /// <summary>
    /// Types 1032–1039, 1041 and 1042; CalcMagicPower withholds the level*2 bonus from these.
    /// </summary>
    public static bool IsCepterItem(int iType)
    {
        return (iType >= 1032 && iType <= 1039) || (iType == 1041) || (iType == 1042);
    }

    /// <summary>
    /// Differs from IsWingItem: it includes 19, 2066, 2570 and 1037, but not 6144–6146 or 6185.
    /// </summary>
    public static bool IsWing(SourceItem ip)
    {
        return (ip.Type >= 6147 && ip.Type <= 6150) || (ip.Type >= 6180 && ip.Type <= 6184) ||
               (ip.Type >= 6186 && ip.Type <= 6187) || ip.Type == 19 || ip.Type == 2066 || ip.Type == 2570 ||
               ip.Type == 1037 || ip.Type == 6686 || (ip.Type >= 6274 && ip.Type <= 6278) ||
               (ip.Type >= 6193 && ip.Type <= 6194) || ip.Type == 6279;
    }

    public static bool IsWingItem(SourceItem ip)
    {
        switch (ip.Type)
        {
            case 6144:
            case 6145:
            case 6146:
            case 6147:
            case 6148:
            case 6149:
            case 6150:
            case 6180:
            case 6181:
            case 6182:
            case 6183:
            case 6184:
            case 6185:
            case 6186:
            case 6187:
            case 6193:
            case 6194:
            case 6274:
            case 6275:
            case 6276:
            case 6277:
            case 6278:
            case 6279:
            case 6686:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// True only for indexes 3584–6144 where (index + type) % 512 falls in 62–72; e.g. 4158 gives
    /// 62 and is lucky, while 6144 gives 0 and is not.
    /// </summary>
    public static bool Check_LuckyItem(int _nIndex, int _nType = 0)
    {
        int n = (_nIndex + _nType) % 512;
        if (_nIndex < 3584 || _nIndex > 6144)
            return false;
        return n is > 61 and < 73;
    }

    private static int GetDropLevel(SourceItemAttribute p) => p.Level + 30;

    /// <summary>
    /// Fixed excellent bonus for three types; 0 makes the Calc steps use the level-scaled formula
    /// instead.
    /// </summary>
    private static int GetExcellentAddValue(SourceItem ip)
    {
        if (ip.Type == 1030) return 15;
        if (ip.Type == 2054) return 30;
        if (ip.Type == 2567) return 25;
        return 0;
    }

    /// <summary>
    /// W and B keep only the low 16 or 8 bits, so overflow wraps instead of saturating: W(65540) is
    /// 4 and B(260) is 4.
    /// </summary>
    private static int W(int v) => (ushort)v;

    private static int B(int v) => (byte)v;

    /// <summary>
    /// Adds onto the base already copied into ip.DamageMin. With base 20, p.Level 40, excellent
    /// flags and item level 11: 20 + (500/40 + 5 = 17) + 27 + (11 - 6 = 5) = 69.
    /// </summary>
    private static void CalcDamageMin(SourceItem ip, SourceItemAttribute p, int excelAddValue)
    {
        if (p.DamageMin <= 0) return;
        // The p.Level check avoids dividing by zero in the formula.
        if (ip.ExcellentFlags > 0 && p.Level != 0)
        {
            if (excelAddValue != 0)
                ip.DamageMin = W(ip.DamageMin + excelAddValue);
            else
                ip.DamageMin = W(ip.DamageMin + (p.DamageMin * 25 / p.Level) + 5);
        }

        if (ip.AncientDiscriminator > 0)
            ip.DamageMin = W(ip.DamageMin + 5 + GetDropLevel(p) / 40);
        ip.DamageMin = W(ip.DamageMin + Math.Min(9, ip.Level) * 3);
        // Each level above 9 adds level - 6 on top of the 27 from the first nine levels; e.g.
        // level 10 adds 4 more.
        if (ip.Level - 9 > 0)
            ip.DamageMin = W(ip.DamageMin + ip.Level - 6);
    }

    /// <summary>
    /// Same steps as CalcDamageMin, applied to DamageMax.
    /// </summary>
    private static void CalcDamageMax(SourceItem ip, SourceItemAttribute p, int excelAddValue)
    {
        if (p.DamageMax <= 0) return;
        if (ip.ExcellentFlags > 0 && p.Level != 0)
        {
            if (excelAddValue != 0)
                ip.DamageMax = W(ip.DamageMax + excelAddValue);
            else
                ip.DamageMax = W(ip.DamageMax + (p.DamageMax * 25 / p.Level) + 5);
        }

        if (ip.AncientDiscriminator > 0)
            ip.DamageMax = W(ip.DamageMax + 5 + GetDropLevel(p) / 40);
        ip.DamageMax = W(ip.DamageMax + Math.Min(9, ip.Level) * 3);
        if (ip.Level - 9 > 0)
            ip.DamageMax = W(ip.DamageMax + ip.Level - 6);
    }

    /// <summary>
    /// Like the damage steps, but the ancient bonus is 2 + drop level / 60 and the total is halved
    /// afterwards; only non-sceptres then add level*2. Base 30 at level 9 on a non-sceptre: 30 + 27
    /// = 57, halved to 28, plus 18 = 46.
    /// </summary>
    private static void CalcMagicPower(SourceItem ip, SourceItemAttribute p, int excelAddValue)
    {
        if (p.MagicPower <= 0) return;
        if (ip.ExcellentFlags > 0 && p.Level != 0)
        {
            if (excelAddValue != 0)
                ip.MagicPower = B(ip.MagicPower + excelAddValue);
            else
                ip.MagicPower = B(ip.MagicPower + (p.MagicPower * 25 / p.Level) + 5);
        }

        if (ip.AncientDiscriminator > 0)
            ip.MagicPower = B(ip.MagicPower + 2 + GetDropLevel(p) / 60);
        ip.MagicPower = B(ip.MagicPower + Math.Min(9, ip.Level) * 3);
        if (ip.Level - 9 > 0)
            ip.MagicPower = B(ip.MagicPower + ip.Level - 6);
        ip.MagicPower /= 2;
        if (!IsCepterItem(ip.Type))
            ip.MagicPower = B(ip.MagicPower + (ip.Level * 2));
    }

    /// <summary>
    /// Has no fixed excellent add and no ancient bonus, and returns only when the base is exactly
    /// zero.
    /// </summary>
    private static void CalcSuccessfulBlocking(SourceItem ip, SourceItemAttribute p)
    {
        if (p.SuccessfulBlocking == 0) return;
        if (ip.ExcellentFlags > 0 && p.Level != 0)
            ip.SuccessfulBlocking = B(ip.SuccessfulBlocking + (p.SuccessfulBlocking * 25 / p.Level) + 5);
        ip.SuccessfulBlocking = B(ip.SuccessfulBlocking + Math.Min(9, ip.Level) * 3);
        if (ip.Level - 9 > 0)
            ip.SuccessfulBlocking = B(ip.SuccessfulBlocking + ip.Level - 6);
    }

    /// <summary>
    /// Magic defense grows only with level; type 6686 replaces both base and current defense with
    /// 15 before the rest runs.
    /// </summary>
    private static void CalcDefense(SourceItem ip, SourceItemAttribute p)
    {
        if (p.MagicDefense > 0)
        {
            ip.MagicDefense = W(ip.MagicDefense + Math.Min(9, ip.Level) * 3);
            if (ip.Level - 9 > 0)
                ip.MagicDefense = W(ip.MagicDefense + ip.Level - 6);
        }

        int baseDef = p.Defense;
        if (ip.Type == 6686)
        {
            baseDef = 15;
            ip.Defense = 15;
        }

        if (baseDef == 0) return;

        bool anc = ip.AncientDiscriminator > 0;
        bool opt = ip.ExcellentFlags > 0;
        int dL = GetDropLevel(p);

        // Types 3072–3583 gain only +1 per level and return before the level table. With defense
        // 10 at level 5, ancient and p.Level 40: 15 + (300/70 = 4) + 2 = 21.
        if (ip.Type is >= 3072 and < 3584)
        {
            ip.Defense = W(ip.Defense + ip.Level);
            if (anc)
                ip.Defense = W(ip.Defense + ((ip.Defense * 20 / dL) + 2));
            return;
        }
        else
        {
            // With base 20 and p.Level 40, the excellent bonus is 6 + 4 + 8 = 18; the ancient
            // bonus that follows uses the already raised ip.Defense.
            if (opt && p.Level > 0)
                ip.Defense = W(ip.Defense + (baseDef * 12 / p.Level) + 4 + (p.Level / 5));
            if (anc)
                ip.Defense = W(ip.Defense + baseDef + ((ip.Defense * 3 / dL) + 2 + (dL / 30)));
        }

        // Sets the per-level multiplier for the first nine levels: 2 for 6147–6150, 6186, 6686 and
        // 6193; 4 for 6180–6184, 6187 and 6194; 3 otherwise. The ×4 group also gets level - 5,
        // rather than level - 6, above level 9.
        if ((ip.Type is >= 6147 and <= 6150) || ip.Type == 6186)
            ip.Defense = W(ip.Defense + Math.Min(9, ip.Level) * 2);
        else if (ip.Type == 6686 || ip.Type == 6193)
            ip.Defense = W(ip.Defense + Math.Min(9, ip.Level) * 2);
        else if ((ip.Type >= 6180 && ip.Type <= 6184) || ip.Type == 6187 || ip.Type == 6194)
            ip.Defense = W(ip.Defense + Math.Min(9, ip.Level) * 4);
        else
            ip.Defense = W(ip.Defense + Math.Min(9, ip.Level) * 3);

        if ((ip.Type >= 6180 && ip.Type <= 6184) || ip.Type == 6187 || ip.Type == 6194)
        {
            if (ip.Level - 9 > 0)
                ip.Defense = W(ip.Defense + ip.Level - 5);
        }
        else if (ip.Level - 9 > 0)
            ip.Defense = W(ip.Defense + ip.Level - 6);
    }

    private static void CalcRequirements(SourceItem ip, SourceItemAttribute p)
    {
        bool opt = ip.ExcellentFlags > 0;
        bool anc = ip.AncientDiscriminator > 0;
        // Excellent outranks ancient: xValue is p.Level + 25 if excellent, else + 30 if ancient,
        // else p.Level.
        int xValue = p.Level;
        if (opt) xValue = p.Level + 25;
        else if (anc) xValue = p.Level + 30;

        int nLevelIndex = 4;
        if ((ip.Type >= 6147 && ip.Type <= 6150) || ip.Type == 6186)
            nLevelIndex = 5;

        // Type 6151 matches both branches, and the first wins, so it keeps the base level. The
        // second branch adds 4 per item level, or 5 for 6147–6150 and 6186. A zero base
        // requirement gives 0.
        if (p.RequireLevel != 0 && ((ip.Type >= 0 && ip.Type < 6144) ||
                                    ip.Type == 6693 || (ip.Type >= 6151 && ip.Type <= 6184) ||
                                    (ip.Type >= 6187 && ip.Type < 6656 && ip.Type != 6193)))
            ip.RequireLevel = p.RequireLevel;
        else if (p.RequireLevel != 0 && ((ip.Type >= 6144 && ip.Type <= 6151) ||
                                         ip.Type is >= 6185 and <= 6186 or 6193 or >= 6656))
            ip.RequireLevel = W(p.RequireLevel + ip.Level * nLevelIndex);
        else
            ip.RequireLevel = 0;

        // With base strength 80, excellent flags, p.Level 40 and level 9: 20 + 80 * (65 + 27) * 3
        // / 100 = 240.
        ip.RequireStrength = p.RequireStrength != 0 ? W(20 + p.RequireStrength * (xValue + (ip.Level * 3)) * 3 / 100) : 0;
        ip.RequireDexterity = p.RequireDexterity != 0 ? W(20 + p.RequireDexterity * (xValue + (ip.Level * 3)) * 3 / 100) : 0;
        ip.RequireVitality = p.RequireVitality != 0 ? W(20 + p.RequireVitality * (xValue + (ip.Level * 3)) * 3 / 100) : 0;

        if (p.RequireEnergy != 0)
        {
            // Energy uses a factor of 4 instead of 3; 2581–2589 count the item level once instead
            // of three times, and 7680–8191 scale only the required level.
            if (ip.Type is >= 2581 and <= 2589)
                ip.RequireEnergy = W(20 + p.RequireEnergy * (xValue + ip.Level) * 3 / 100);
            else if (p.RequireLevel > 0 && ip.Type is >= 7680 and < 8192)
                ip.RequireEnergy = W(20 + p.RequireEnergy * p.RequireLevel * 4 / 100);
            else
                ip.RequireEnergy = W(20 + p.RequireEnergy * (xValue + ip.Level * 3) * 4 / 100);
        }
        else
            ip.RequireEnergy = 0;

        ip.RequireCharisma = p.RequireCharisma != 0 ? W(20 + p.RequireCharisma * (xValue + (ip.Level * 3)) * 3 / 100) : 0;

        // Type 6155 takes its energy from this table by level; any level above 7 gives 0.
        if (ip.Type == 6155)
        {
            ip.RequireEnergy = ip.Level switch
            {
                0 => 30,
                1 => 60,
                2 => 90,
                3 => 130,
                4 => 170,
                5 => 210,
                6 => 300,
                7 => 500,
                _ => 0
            };
        }

        // A nonzero base charisma sets the final value here: 185 + 15 per point for 6661 (3 gives
        // 230), otherwise the base itself.
        if (p.RequireCharisma != 0)
        {
            if (ip.Type == 6661)
                ip.RequireCharisma = W(185 + p.RequireCharisma * 15);
            else
                ip.RequireCharisma = p.RequireCharisma;
        }

        if (ip.Type == 6666)
            ip.RequireLevel = ip.Level <= 2 ? 20 : 50;
        // These types and lucky items are treated as non-excellent for the +20 level increase
        // below.
        if ((ip.Type >= 3613 && ip.Type <= 3617) || (ip.Type >= 4125 && ip.Type <= 4129) ||
            (ip.Type >= 4637 && ip.Type <= 4641) || (ip.Type >= 5149 && ip.Type <= 5153) ||
            (ip.Type >= 5661 && ip.Type <= 5665) || ip.Type == 22 || ip.Type == 23 || ip.Type == 2572 || ip.Type == 2069 ||
            ip.Type == 1038 || 2579 == ip.Type || 3627 == ip.Type ||
            4139 == ip.Type || 4651 == ip.Type || 5163 == ip.Type ||
            5675 == ip.Type || Check_LuckyItem(ip.Type))
            opt = false;

        // Wing items and 6693 never get the increase; the cast truncates to 16 bits, like W.
        if (opt && ip.RequireLevel > 0 && !IsWingItem(ip) && ip.Type != 6693)
            ip.RequireLevel = (ushort)(ip.RequireLevel + 20);
    }

    /// <summary>
    /// Each ExcellentFlags bit adds one option for the matching wing group, and other types add
    /// nothing. Level-scaled values grow by 5 per level, e.g. level 3 gives 65.
    /// </summary>
    private static void CalcWingOptions(SourceItem ip)
    {
        int e = ip.ExcellentFlags;
        if ((ip.Type >= 6147 && ip.Type <= 6150) || ip.Type == 6186)
        {
            if ((e & 1) != 0) ip.AddSpecial(101, 50 + (ip.Level * 5));
            if ((e >> 1 & 1) != 0) ip.AddSpecial(102, 50 + (ip.Level * 5));
            if ((e >> 2 & 1) != 0) ip.AddSpecial(103, 3);
            if ((e >> 3 & 1) != 0) ip.AddSpecial(104, 50);
            if ((e >> 4 & 1) != 0) ip.AddSpecial(98, 5);
        }
        else if (ip.Type == 6686 || ip.Type == 6193)
        {
            if ((e & 1) != 0) ip.AddSpecial(101, 50 + (ip.Level * 5));
            if ((e >> 1 & 1) != 0) ip.AddSpecial(102, 50 + (ip.Level * 5));
            if ((e >> 2 & 1) != 0) ip.AddSpecial(103, 3);
            // Bit 3 is ignored for 6193.
            if ((e >> 3 & 1) != 0 && ip.Type != 6193) ip.AddSpecial(170, 10 + (ip.Level * 5));
        }
        else if ((ip.Type >= 6180 && ip.Type <= 6184) || ip.Type == 6187 || ip.Type == 6194)
        {
            if ((e & 1) != 0) ip.AddSpecial(103, 5);
            if ((e >> 1 & 1) != 0) ip.AddSpecial(106, 5);
            if ((e >> 2 & 1) != 0) ip.AddSpecial(107, 5);
            if ((e >> 3 & 1) != 0) ip.AddSpecial(108, 5);
        }
    }

    /// <summary>
    /// Maps excellent bits to option codes for two type ranges; bits are tested from 5 down to 0,
    /// which sets the order of the entries.
    /// </summary>
    private static void CalcExcellentOptions(SourceItem ip)
    {
        int e = ip.ExcellentFlags;
        if ((ip.Type is >= 3072 and < 6144) ||
            ip.Type is >= 6664 and <= 6665 or >= 6677 and <= 6680)
        {
            if ((e >> 5 & 1) != 0) ip.AddSpecial(87);
            if ((e >> 4 & 1) != 0) ip.AddSpecial(88);
            if ((e >> 3 & 1) != 0) ip.AddSpecial(89);
            if ((e >> 2 & 1) != 0) ip.AddSpecial(90);
            if ((e >> 1 & 1) != 0) ip.AddSpecial(91);
            if ((e & 1) != 0) ip.AddSpecial(92);
        }

        if ((ip.Type is >= 0 and < 3072) ||
            ip.Type is >= 6668 and <= 6669 or >= 6681 and <= 6684)
        {
            if ((e >> 5 & 1) != 0)
                ip.AddSpecial(93);
            // 2560–3071 and 6668, 6681 and 6683 use the second code pair for bits 4 and 3; bit 4's
            // value is hero level / 20.
            if ((ip.Type is >= 2560 and < 3072) ||
                ip.Type is 6668 or 6681 or 6683)
            {
                if ((e >> 4 & 1) != 0)
                    ip.AddSpecial(96, HeroLevel(ip) / 20);
                if ((e >> 3 & 1) != 0)
                    ip.AddSpecial(97, 2);
            }
            else
            {
                if ((e >> 4 & 1) != 0)
                    ip.AddSpecial(94, HeroLevel(ip) / 20);
                if ((e >> 3 & 1) != 0)
                    ip.AddSpecial(95, 2);
            }

            if ((e >> 2 & 1) != 0) ip.AddSpecial(98, 7);
            if ((e >> 1 & 1) != 0) ip.AddSpecial(99);
            if ((e & 1) != 0) ip.AddSpecial(100);
        }

        // 6676 adds three fixed entries only at level 0 or 3, and 6763 always adds three, whatever
        // its flags.
        if (ip.Type == 6676)
        {
            int lv = ip.Level;
            if (lv == 0 || lv == 3)
            {
                ip.AddSpecial(97, 10);
                ip.AddSpecial(95, 10);
                ip.AddSpecial(98, 10);
            }
        }

        if (ip.Type == 6763)
        {
            ip.AddSpecial(97, 15);
            ip.AddSpecial(95, 15);
            ip.AddSpecial(98, 10);
        }
    }

    /// <summary>
    /// Every derived field is reassigned from p or recomputed, so calling this again gives a fresh
    /// result instead of stacking bonuses.
    /// </summary>
    public static void SetItemAttributes(SourceItem ip, SourceItemAttribute p)
    {
        ip.Attribute = p;
        // Read before the Calc steps, which add onto the base copies made next.
        int addEx = GetExcellentAddValue(ip);
        ip.TwoHand = p.TwoHand;
        ip.WeaponSpeed = B(p.WeaponSpeed);
        ip.DamageMin = W(p.DamageMin);
        ip.DamageMax = W(p.DamageMax);
        ip.SuccessfulBlocking = B(p.SuccessfulBlocking);
        ip.Defense = W(p.Defense);
        ip.MagicDefense = W(p.MagicDefense);
        ip.WalkSpeed = W(p.WalkSpeed);
        ip.MagicPower = B(p.MagicPower);

        CalcDamageMin(ip, p, addEx);
        CalcDamageMax(ip, p, addEx);
        CalcMagicPower(ip, p, addEx);
        CalcSuccessfulBlocking(ip, p);
        CalcDefense(ip, p);
        CalcRequirements(ip, p);

        // Resets the option count before any AddSpecial in this call.
        ip.SpecialNum = 0;
        CalcWingOptions(ip);
        if (ip.HasSkill && p.m_wSkillIndex != 0)
            ip.AddSpecial(p.m_wSkillIndex);
        if (ip.HasLuck)
        {
            // The four luck groups do not overlap, so at most one luck entry is added; 2055 and
            // 2063 get none.
            if (ip.Type is >= 0 and < 6144 and not 2055 and not 2063)
                ip.AddSpecial(85);
            if (ip.Type is >= 6144 and <= 6150 or >= 6185 and <= 6186)
                ip.AddSpecial(85);
            if (ip.Type == 6686 || ip.Type == 6193)
                ip.AddSpecial(85);
            if ((ip.Type >= 6180 && ip.Type <= 6184) || ip.Type == 6187 || ip.Type == 6194)
                ip.AddSpecial(85);
        }

        int op = ip.OptionLevel;
        int e = ip.ExcellentFlags;
        if (op != 0)
        {
            // For 6659 the option level is a set of bits; for other types it is a multiplier.
            if (ip.Type == 6659)
            {
                if ((op & 1) != 0) ip.AddSpecial(105, 5);
                if ((op >> 1 & 1) != 0) ip.AddSpecial(104, 50);
                if ((op >> 2 & 1) != 0) ip.AddSpecial(98, 5);
            }
            else
            {
                if (ip.Type is >= 0 and < 2560 and not 2055 and not 2063)
                {
                    // Option level 3 gives 12 and raises strength by 15; this runs after
                    // CalcRequirements, so it stacks on the computed value.
                    ip.AddSpecial(80, op * 4);
                    ip.RequireStrength = W(ip.RequireStrength + (op * 5));
                }

                if (ip.Type is >= 2560 and < 3072)
                {
                    if (ip.Type is >= 2581 and <= 2589)
                        ip.AddSpecial(82, op * 4);
                    else
                        ip.AddSpecial(81, op * 4);
                    ip.RequireStrength = W(ip.RequireStrength + (op * 5));
                }

                if (ip.Type is >= 3072 and < 3584)
                {
                    ip.AddSpecial(83, op * 5);
                    ip.RequireStrength = W(ip.RequireStrength + (op * 5));
                }

                if (ip.Type is >= 3584 and < 6144)
                {
                    ip.AddSpecial(84, op * 4);
                    ip.RequireStrength = W(ip.RequireStrength + (op * 5));
                }

                if (ip.Type is >= 6664 and < 7168 and not 6686)
                {
                    if (ip.Type == 6680)
                        ip.AddSpecial(202, op);
                    else if (ip.Type == 6684)
                        ip.AddSpecial(203, op);
                    else
                        ip.AddSpecial(86, op);
                }

                // Bits 5 and 4 of ExcellentFlags choose which option a wing's option level feeds;
                // for 6180–6184, 6187 and 6194, bit 4 is tested first.
                bool isTier1 = ((e >> 5 & 1) != 0);
                bool isTier2 = ((e >> 4 & 1) != 0);
                if (ip.Type == 6144)
                    ip.AddSpecial(86, op);
                else if (ip.Type == 6145 || ip.Type == 6185)
                    ip.AddSpecial(81, op * 4);
                else if (ip.Type == 6146)
                    ip.AddSpecial(80, op * 4);
                else if (ip.Type == 6147)
                {
                    if (isTier1) ip.AddSpecial(86, op);
                    else ip.AddSpecial(80, op * 4);
                }
                else if (ip.Type == 6148)
                {
                    if (isTier1) ip.AddSpecial(81, op * 4);
                    else ip.AddSpecial(86, op);
                }
                else if (ip.Type == 6149)
                {
                    if (isTier1) ip.AddSpecial(80, op * 4);
                    else ip.AddSpecial(86, op);
                }
                else if (ip.Type == 6150)
                {
                    if (isTier1) ip.AddSpecial(80, op * 4);
                    else ip.AddSpecial(81, op * 4);
                }
                else if (ip.Type == 6686)
                    ip.AddSpecial(80, op * 4);
                else if (ip.Type == 6193)
                {
                    if (isTier1) ip.AddSpecial(80, op * 4);
                    else ip.AddSpecial(86, op);
                }
                else if (ip.Type == 6186)
                    ip.AddSpecial(isTier1 ? 81 : 82, op * 4);
                else if (ip.Type == 6180 || ip.Type == 6182 || ip.Type == 6184 || ip.Type == 6194)
                {
                    if (isTier2) ip.AddSpecial(80, op * 4);
                    else if (isTier1) ip.AddSpecial(84, op * 4);
                    else ip.AddSpecial(86, op);
                }
                else if (ip.Type == 6181)
                {
                    if (isTier2) ip.AddSpecial(81, op * 4);
                    else if (isTier1) ip.AddSpecial(84, op * 4);
                    else ip.AddSpecial(86, op);
                }
                else if (ip.Type == 6183)
                {
                    if (isTier2) ip.AddSpecial(80, op * 4);
                    else if (isTier1) ip.AddSpecial(81, op * 4);
                    else ip.AddSpecial(86, op);
                }
                else if (ip.Type == 6187)
                {
                    if (isTier2) ip.AddSpecial(81, op * 4);
                    else if (isTier1) ip.AddSpecial(82, op * 4);
                    else ip.AddSpecial(86, op);
                }
            }
        }

        CalcExcellentOptions(ip);
    }

    /// <summary>
    /// Level is passed separately from ip.Level. Each step adds +1 for steps 0–3 and +2 for steps
    /// 4–8, then 3, 4, 5 and 6; later steps add 7 and 8, capped at 255. Level 11 adds 4 + 10 + 3 +
    /// 4 = 21.
    /// </summary>
    public static int CalcMaxDurability(SourceItem ip, SourceItemAttribute p, int Level)
    {
        int d = p.Durability;
        if (ip.Type is >= 2560 and < 3072)
            d = p.MagicDur;

        for (int i = 0; i < Level; i++)
        {
            // Types 6707 and above get no level growth.
            if (ip.Type >= 6707)
                break;
            if (i >= 14)
                d = d + 8 >= 255 ? 255 : d + 8;
            else if (i >= 13)
                d = d + 7 >= 255 ? 255 : d + 7;
            else if (i >= 12) d += 6;
            else if (i >= 11) d += 5;
            else if (i >= 10) d += 4;
            else if (i >= 9) d += 3;
            else if (i >= 4) d += 2;
            else d += 1;
        }

        if (ip.Type is 6660 or 6661)
            d = 255;
        // Ancient adds 20; otherwise excellent adds 15, except for the IsWing types other than
        // 6274–6279. Either bonus can push the value past 255.
        if (ip.AncientDiscriminator > 0)
            d += 20;
        else if (ip.ExcellentFlags > 0 &&
                 ip.Type is not (>= 6147 and <= 6150) and not 19 and not 2066 and not 2570 and not 6686 and
                 not (>= 6180 and <= 6184) and not (>= 6186 and <= 6187) and not 1037 and not (>= 6193 and <= 6194))
            d += 15;
        // Lucky items always end at 255.
        if (Check_LuckyItem(ip.Type, 0))
            d = 255;
        return (ushort)d;
    }
}
