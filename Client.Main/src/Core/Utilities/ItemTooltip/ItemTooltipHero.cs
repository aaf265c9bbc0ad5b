namespace Client.Main.Core.Utilities.ItemTooltip;

using System;
using global::Client.Main.Core.Client;

/// <summary>
/// Character stats used by the item tooltips.
/// </summary>
public sealed class ItemTooltipHero
{
    public int Level;
    public int Strength;
    public int AddStrength;
    public int Dexterity;
    public int AddDexterity;
    public int Vitality;
    public int AddVitality;
    public int Energy;
    public int AddEnergy;
    public int Charisma;
    public int AddCharisma;
    public int Class;
    public long Gold;
    public int LifeMax;
    public int ManaMax;
    public int MasterLevel;

    /// <summary>
    /// Each thread keeps its own current hero.
    /// </summary>
    [ThreadStatic]
    private static ItemTooltipHero? t_current;

    /// <summary>
    /// Gets the acting main character (lazy, 0-defaulted until set).
    /// </summary>
    public static ItemTooltipHero Current => t_current ??= new ItemTooltipHero();

    internal static void SetCurrent(ItemTooltipHero hero) => t_current = hero;

    /// <summary>
    /// Builds the hero snapshot from live character state.
    /// </summary>
    public static ItemTooltipHero From(CharacterState? state)
    {
        // A null state yields a snapshot with every field at zero.
        var hero = new ItemTooltipHero();
        if (state == null)
        {
            return hero;
        }

        hero.Level = state.Level;
        hero.Strength = state.Strength;
        hero.AddStrength = state.AddedStrength;
        hero.Dexterity = state.Agility;
        hero.AddDexterity = state.AddedAgility;
        hero.Vitality = state.Vitality;
        hero.AddVitality = state.AddedVitality;
        hero.Energy = state.Energy;
        hero.AddEnergy = state.AddedEnergy;
        hero.Charisma = state.Leadership;
        hero.AddCharisma = state.AddedLeadership;
        hero.Class = (int)state.Class;
        hero.Gold = state.InventoryZen;
        hero.LifeMax = (int)state.MaximumHealth;
        hero.ManaMax = (int)state.MaximumMana;
        hero.MasterLevel = state.MasterLevel;
        return hero;
    }

    /// <summary>
    /// Gets the base character class: (class &gt;&gt; 2) &amp; 7.
    /// </summary>
    public static int GetBaseClass(int cls)
    {
        // Bits 2 to 4 hold the base class and bits 0 to 1 the tier: cls 14 (binary 1110) has base
        // 3 and tier bits 2.
        return (cls >> 2) & 7;
    }

    /// <summary>
    /// Determines whether the class is the second class of a class line.
    /// </summary>
    public static bool IsSecondClass(int cls)
    {
        return (cls & 3) == 2;
    }

    /// <summary>
    /// Determines whether the class is the third class of a class line.
    /// </summary>
    public static bool IsThirdClass(int cls)
    {
        var clsType = cls & 3;

        var baseClass = GetBaseClass(cls);

        // For base classes 3, 4 and 6, tier bits 1 mark the third class; for cls 13, base 3 with
        // bits 1, this returns true.
        if (baseClass == 4 || baseClass == 3 || baseClass == 6)
        {
            return clsType == 1;
        }

        // All other class lines.
        return clsType == 3;
    }

    /// <summary>
    /// Gets the class step (1st, 2nd, or 3rd).
    /// </summary>
    public static int GetStepClass(int cls)
    {
        if (IsThirdClass(cls))
        {
            return 3;
        }

        if (IsSecondClass(cls))
        {
            return 2;
        }

        // Any tier not identified as third or second, including tier bits 0, counts as first.
        return 1;
    }
}
