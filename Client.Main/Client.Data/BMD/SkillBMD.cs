namespace Client.Data.BMD
{
    /// <summary>One row of the skill table.</summary>
    public class SkillBMD
    {
        public string Name { get; set; }
        public int Damage { get; set; }
        public int ManaCost { get; set; }
        public int AbilityGaugeCost { get; set; }
        public int Distance { get; set; }
        public int Delay { get; set; }
        public int RequiredLevel { get; set; }
        public int RequiredStrength { get; set; }
        public int RequiredDexterity { get; set; }
        public int RequiredEnergy { get; set; }
        public int RequiredLeadership { get; set; }
        public string Sound { get; set; }
    }

    /// <summary>Per-skill data the effects read, from the skill table.</summary>
    public static class SkillDefinitions
    {
        /// <summary>The sound the skill's cast plays; null when it has none.</summary>
        public static string GetSkillSound(int skillId)
            => global::Client.Main.Core.Utilities.SkillDatabase.GetSkillDefinition(skillId)?.Sound;
    }
}
