namespace Client.Main.Controls.UI.SelectCharacter;

using System.Collections.Generic;
using MUnique.OpenMU.Network.Packets;

/// <summary>Static data and helpers for the character creation screens.</summary>
public static class CharacterClasses
{
    /// <summary>The shortest accepted character name.</summary>
    public const int MinNameLength = 3;

    /// <summary>The longest accepted character name.</summary>
    public const int MaxNameLength = 10;

    /// <summary>Gets the creatable classes with their short descriptions.</summary>
    public static IReadOnlyList<Info> Creatable { get; } =
    [
        new(CharacterClassNumber.DarkWizard, "Dark Wizard", "Masters of destructive magic.\nHigh magic damage, low defense.", "class_wizard", "NewFace01"),
        new(CharacterClassNumber.DarkKnight, "Dark Knight", "Warriors of strength and honor.\nHigh health and physical damage.", "class_knight", "NewFace02"),
        new(CharacterClassNumber.FairyElf, "Fairy Elf", "Agile archers and healers.\nHigh agility, support abilities.", "class_elf", "NewFace03"),
        new(CharacterClassNumber.MagicGladiator, "Magic Gladiator", "Hybrid warriors with magic.\nBalanced melee and magic skills.", "class_gladiator", "NewFace04"),
        new(CharacterClassNumber.DarkLord, "Dark Lord", "Commanders with dark powers.\nSummons pets and commands armies.", "class_lord", "NewFace05"),
        new(CharacterClassNumber.Summoner, "Summoner", "Mystics with curse powers.\nCurses enemies and summons allies.", "class_summoner", "NewFace06"),
        new(CharacterClassNumber.RageFighter, "Rage Fighter", "Hand-to-hand combat masters.\nHighest HP, powerful combos.", "class_fighter", "NewFace07"),
    ];

    /// <summary>Resolves a class number to its preview model, or <see langword="null" /> for an unknown number.</summary>
    /// <param name="value">The class number.</param>
    /// <returns>The preview model name, or <see langword="null" /> when no creatable class carries the number.</returns>
    public static string? PreviewModelFor(CharacterClassNumber value)
    {
        // Only base classes are listed, so a promoted class such as SoulMaster finds no match and
        // gets null here, unlike EmblemFor, which maps it.
        foreach (var item in Creatable)
        {
            if (item.Class == value)
            {
                return item.PreviewModel;
            }
        }

        return null;
    }

    /// <summary>Gets the emblem sprite name (<c>class_wizard</c> ... <c>class_fighter</c>) of a class.</summary>
    /// <param name="value">The class number.</param>
    /// <returns>The emblem's name; falls back to the knight emblem for an unfamiliar number.</returns>
    public static string EmblemFor(CharacterClassNumber value) => value switch
    {
        CharacterClassNumber.DarkWizard or CharacterClassNumber.SoulMaster or CharacterClassNumber.GrandMaster => "class_wizard",
        CharacterClassNumber.DarkKnight or CharacterClassNumber.BladeKnight or CharacterClassNumber.BladeMaster => "class_knight",
        CharacterClassNumber.FairyElf or CharacterClassNumber.HighElf or CharacterClassNumber.MuseElf => "class_elf",
        CharacterClassNumber.MagicGladiator or CharacterClassNumber.DuelMaster => "class_gladiator",
        CharacterClassNumber.DarkLord or CharacterClassNumber.LordEmperor => "class_lord",
        CharacterClassNumber.Summoner or CharacterClassNumber.BloodySummoner or CharacterClassNumber.DimensionMaster => "class_summoner",
        CharacterClassNumber.RageFighter or CharacterClassNumber.FistMaster => "class_fighter",
        _ => "class_knight",
    };

    /// <summary>Drops anything but letters and digits from the typed name.</summary>
    /// <param name="value">The raw field text.</param>
    /// <returns>The kept letters and digits, truncated to <see cref="MaxNameLength" />.</returns>
    public static string SanitizeName(string value)
    {
        // The capacity matches the cap, since the result never grows past it.
        var builder = new System.Text.StringBuilder(MaxNameLength);
        // Null input yields an empty result instead of throwing.
        var raw = value ?? string.Empty;
        for (var index = 0; index < raw.Length; index++)
        {
            var character = raw[index];
            // The cap is checked before the next character is read, so the loop stops once ten are
            // kept and the rest is dropped rather than rejected. For example, "ab-cd efghijklm"
            // gives "abcdefghij".
            if (builder.Length >= MaxNameLength)
            {
                break;
            }

            // Any Unicode letter or digit passes, not just ASCII. Each UTF-16 char is tested
            // alone, so both halves of a surrogate pair fail and are removed.
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// <summary>Judges whether a name is present and between the minimum and maximum length.</summary>
    /// <param name="name">The name field's value.</param>
    /// <returns>The human reason the name is no good, or <see langword="null" /> when it may be submitted.</returns>
    public static string? ValidateName(string name)
    {
        // Null, empty and whitespace-only names all get this message first, before any length
        // message.
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Enter a character name.";
        }

        // Length counts UTF-16 chars, and the name is not trimmed here, so spaces count toward the
        // minimum.
        if (name.Length < MinNameLength)
        {
            return $"The name needs at least {MinNameLength} characters.";
        }

        // Output of SanitizeName never exceeds MaxNameLength, so this only rejects text that did
        // not pass through it.
        if (name.Length > MaxNameLength)
        {
            return $"The name can have at most {MaxNameLength} characters.";
        }

        return null;
    }

    /// <summary>The presentation data of a creatable character class.</summary>
    /// <param name="Class">The class number.</param>
    /// <param name="Name">The display name.</param>
    /// <param name="Description">The two-line description.</param>
    /// <param name="Emblem">The emblem sprite name (<c>class_*</c>).</param>
    /// <param name="PreviewModel">The name of the class's preview model.</param>
    public sealed record Info(
        CharacterClassNumber Class,
        string Name,
        string Description,
        string Emblem,
        string PreviewModel);
}
