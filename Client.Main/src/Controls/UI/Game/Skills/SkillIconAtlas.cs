using Client.Data.BMD;
using Microsoft.Xna.Framework;

namespace Client.Main.Controls.UI.Game.Skills;

/// <summary>Where a skill's icon lies: the sheet under the data folder and the cell on it.</summary>
public readonly record struct SkillIcon(string TexturePath, Rectangle? SourceRectangle);

/// <summary>
/// The skill icon sheets (art, under the data folder): cells of 20×28 pixels, 25 a row and 10 rows a
/// sheet, in skill-number order; skill n lies on sheet n / 250 at cell n % 250.
/// </summary>
public static class SkillIconAtlas
{
    public const int IconWidth = 20;
    public const int IconHeight = 28;
    private const int Columns = 25;
    private const int CellsPerSheet = Columns * 10;

    private static readonly string[] Sheets =
    [
        "Interface/Skills/skill_icons_0.png",
        "Interface/Skills/skill_icons_1.png",
        "Interface/Skills/skill_icons_2.png",
    ];

    /// <summary>Every sheet an icon can come from.</summary>
    public static IEnumerable<string> AllTexturePaths => Sheets;

    /// <summary>The icon of a skill of the skill table; false for a skill the table does not know.</summary>
    public static bool TryResolve(ushort skillId, SkillBMD definition, out SkillIcon icon)
    {
        int sheet = skillId / CellsPerSheet, cell = skillId % CellsPerSheet;
        if (definition == null || sheet >= Sheets.Length)
        {
            icon = default;
            return false;
        }

        icon = new SkillIcon(Sheets[sheet], new Rectangle(cell % Columns * IconWidth, cell / Columns * IconHeight, IconWidth, IconHeight));
        return true;
    }
}
