namespace Client.Main.Core.Utilities.ItemTooltip;


/// <summary>
/// StrengthenCapability.
/// </summary>
public sealed class StrengthenCapability
{
    /// <summary>
    /// Natural ability section is shown.
    /// </summary>
    public bool SI_isNB;

    /// <summary>
    /// Striking power section is shown.
    /// </summary>
    public bool SI_isSP;

    /// <summary>
    /// Defense section is shown.
    /// </summary>
    public bool SI_isSD;

    /// <summary>
    /// The three parts are always allocated, so GetStrengthenCapability can write into them without
    /// null checks; the matching SI_is* flag, not these objects, decides whether a section is
    /// shown.
    /// </summary>
    public NaturalAbility SI_NB = new NaturalAbility();
    public StrikingPower SI_SP = new StrikingPower();
    public StrengthenDefense SI_SD = new StrengthenDefense();

    /// <summary>
    /// NaturalAbility.
    /// </summary>
    public sealed class NaturalAbility
    {
        /// <summary>
        /// Strength.
        /// </summary>
        public int SI_force;

        /// <summary>
        /// Activity.
        /// </summary>
        public int SI_activity;
    }

    /// <summary>
    /// Striking power.
    /// </summary>
    public sealed class StrikingPower
    {
        /// <summary>
        /// Minimum increase in attack power.
        /// </summary>
        public int SI_minattackpower;

        /// <summary>
        /// Maximum increase in attack power.
        /// </summary>
        public int SI_maxattackpower;

        /// <summary>
        /// Magic strength increases.
        /// </summary>
        public int SI_magicalpower;

        /// <summary>
        /// Attack strength increase rate.
        /// </summary>
        public int SI_attackpowerRate;

        /// <summary>
        /// Skill strength increase.
        /// </summary>
        public int SI_skillattackpower;
    }

    /// <summary>
    /// Strengthen defense.
    /// </summary>
    public sealed class StrengthenDefense
    {
        /// <summary>
        /// Defense increase.
        /// </summary>
        public int SI_defense;

        /// <summary>
        /// AG increases.
        /// </summary>
        public int SI_AG;

        /// <summary>
        /// HP increases.
        /// </summary>
        public int SI_HP;

        /// <summary>
        /// Defensive growth rate.
        /// </summary>
        public int SI_defenseRate;
    }
}
