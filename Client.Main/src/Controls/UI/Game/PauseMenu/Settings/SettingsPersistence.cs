/*
 * Save walks every catalog option, writes toggles and sliders as their values and choices as the
 * label at their current index into one JsonObject, and hands it to MuGame.PersistSettingsSection
 * under the "Options" section. Restore reads that section back and, for each catalog key holding a
 * scalar JSON value, applies it to the matching option only when it differs from the current one.
 * Failures are logged as warnings. Save abandons the whole write on any exception, while Restore
 * catches per key so one bad entry doesn't stop the others.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Client.Main;

namespace Client.Main.Controls.UI.Game.PauseMenu.Settings;

/// <summary>
/// Persists the game options to the settings store
/// (<see cref="MuGame.PersistSettingsSection"/>) as one JSON object,
/// <c>"Options": { "soundMute": .., "renderShadows": .., ... }</c>. Options
/// are keyed by name; toggles and sliders are stored as their values and
/// choices by their label, so adding or reordering options never breaks the
/// saved file.
/// </summary>
internal static class SettingsPersistence
{
    private const string Section = "Options";

    public static void Save()
    {
        // The logger is null when no factory is set, which is why every log call uses the
        // null-conditional operator.
        var logger = MuGame.AppLoggerFactory?.CreateLogger(nameof(SettingsPersistence));
        try
        {
            var root = new JsonObject();
            foreach (var (key, option) in SettingsCatalog.AllOptions())
            {
                switch (option)
                {
                    case SettingToggle toggle:
                        root[key] = toggle.Get();
                        break;
                    case SettingSlider slider:
                        root[key] = slider.Get();
                        break;
                    case SettingChoice choice:
                        {
                            var index = choice.GetIndex();
                            // A choice whose index is out of range, such as -1, gets no key at
                            // all, so Restore leaves that option untouched on the next load.
                            if (index >= 0 && index < choice.Choices.Count)
                            {
                                root[key] = choice.Choices[index];
                            }
                            break;
                        }
                }
            }

            MuGame.PersistSettingsSection(Section, root);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to save settings.");
        }
    }

    public static void Restore()
    {
        var logger = MuGame.AppLoggerFactory?.CreateLogger(nameof(SettingsPersistence));
        // A null section, as when nothing has been saved yet, leaves every option at its current
        // value.
        var root = MuGame.ReadSettingsSection(Section);
        if (root is null)
        {
            return;
        }

        foreach (var (key, option) in SettingsCatalog.AllOptions())
        {
            // Missing keys and non-scalar nodes (objects, arrays, JSON null) are skipped, so an
            // option absent from the file keeps its current value.
            if (root[key] is not JsonValue value)
            {
                continue;
            }

            try
            {
                switch (option)
                {
                    case SettingToggle toggle:
                        // The comparison makes Set run only when the stored value actually
                        // differs.
                        if (value.TryGetValue<bool>(out var flag) && toggle.Get() != flag)
                        {
                            toggle.Set(flag);
                        }
                        break;
                    case SettingSlider slider:
                        // The 0.0001 tolerance absorbs double-to-float round-trip noise, so a
                        // stored 0.75 against a current 0.75f skips Set.
                        if (value.TryGetValue<double>(out var number)
                            && MathF.Abs(slider.Get() - (float)number) > 0.0001f)
                        {
                            // Out-of-range values are clamped before quantizing: with Min 0 and
                            // Max 1, a stored 1.3 becomes 1.
                            slider.Set(slider.Quantize(Math.Clamp((float)number, slider.Min, slider.Max)));
                        }
                        break;
                    case SettingChoice choice:
                        if (value.TryGetValue<string>(out var label))
                        {
                            // An unknown or renamed label yields -1, which leaves the option
                            // unchanged.
                            var index = choice.Choices is null ? -1 : IndexOf(choice.Choices, label);
                            if (index >= 0 && index != choice.GetIndex())
                            {
                                choice.SetIndex(index);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to restore setting {Key}.", key);
            }
        }
    }

    /// <summary>
    /// Linear, case-sensitive ordinal search that returns the first matching index, or -1 when none
    /// matches.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> choices, string label)
    {
        for (var i = 0; i < choices.Count; i++)
        {
            if (string.Equals(choices[i], label, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }
}
