/*
 * Checks that a name typed in the create dialog is first cleaned by SanitizeName and then judged
 * by ValidateName, which returns null for an accepted name.
 */
using Client.Main.Controls.UI.SelectCharacter;

namespace Client.Tests;

public class NameRuleTests
{
    [Theory]
    [InlineData("", "", "Enter a character name.")]
    [InlineData("ab", "ab", "The name needs at least 3 characters.")]
    [InlineData("Te$t-er!", "Teter", null)]
    [InlineData("Abcdefghijk", "Abcdefghij", null)]
    public void TheCreateDialogCleansAndChecksNames(string typed, string kept, string? message)
    {
        // The cases show symbols dropped ("Te$t-er!" keeps "Teter") and an 11-letter name cut to
        // its first 10.
        var name = CharacterClasses.SanitizeName(typed);
        Assert.Equal(kept, name);
        Assert.Equal(message, CharacterClasses.ValidateName(name));
    }
}
