using Client.Main.Core.Utilities;

namespace Client.Main.Core.Client
{
    /// <summary>What the hero may do with a skill, from the skill table and the hero's state.</summary>
    public static class SkillManager
    {
        /// <summary>
        /// Whether the hero has the level, strength, agility, energy and command the skill demands
        /// (a skill the table does not know demands nothing).
        /// </summary>
        public static bool MeetsDemandConditions(ushort skillId)
        {
            var definition = SkillDatabase.GetSkillDefinition(skillId);
            var state = MuGame.Network?.GetCharacterState();
            if (definition == null || state == null)
                return true;

            return state.Level >= definition.RequiredLevel
                && state.TotalStrength >= definition.RequiredStrength
                && state.TotalAgility >= definition.RequiredDexterity
                && state.TotalEnergy >= definition.RequiredEnergy
                && state.TotalLeadership >= definition.RequiredLeadership;
        }
    }
}
