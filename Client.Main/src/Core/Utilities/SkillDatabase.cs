using System.Text.Json;
using System.Text.Json.Serialization;
using Client.Data.BMD;

namespace Client.Main.Core.Utilities
{
    /// <summary>How a skill is aimed.</summary>
    public enum SkillType
    {
        TargetSkill,
        AreaSkill,
        SelfSkill,
    }

    /// <summary>
    /// The skill table (Data/skills.json, shipped inside the program): name, costs, range,
    /// requirements, how it is aimed and its sound, by skill number.
    /// </summary>
    public static class SkillDatabase
    {
        private sealed class Row : SkillBMD
        {
            public int Id { get; set; }

            [JsonConverter(typeof(JsonStringEnumConverter))]
            public SkillType Type { get; set; }
        }

        private static readonly Lazy<Dictionary<int, Row>> Skills = new(Load);

        /// <summary>Reads the table now (it is read on first use otherwise).</summary>
        public static Task Initialize()
        {
            _ = Skills.Value;
            return Task.CompletedTask;
        }

        private static Dictionary<int, Row> Load()
        {
            using var stream = typeof(SkillDatabase).Assembly.GetManifestResourceStream("Client.Main.Data.skills.json");
            var rows = JsonSerializer.Deserialize<List<Row>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return rows.ToDictionary(r => r.Id);
        }

        public static SkillBMD GetSkillDefinition(int skillId) => Skills.Value.GetValueOrDefault(skillId);

        public static string GetSkillName(int skillId) => Skills.Value.TryGetValue(skillId, out var row) ? row.Name : $"Skill {skillId}";

        public static int GetSkillManaCost(int skillId) => Skills.Value.GetValueOrDefault(skillId)?.ManaCost ?? 0;

        /// <summary>The reach in tiles.</summary>
        public static float GetSkillRange(int skillId) => Skills.Value.GetValueOrDefault(skillId)?.Distance ?? 0;

        public static SkillType GetSkillType(int skillId) => Skills.Value.GetValueOrDefault(skillId)?.Type ?? SkillType.TargetSkill;
    }
}
