namespace Client.Main.Core.Utilities;

/// <summary>Class numbers as the server's master-skill packets key them.</summary>
public static class ServerMasterSkills
{
    /// <summary>
    /// Folds a class number (bits 2–4 the class line, bits 0–1 its step) onto the master class of
    /// its line: 3, 7, 11, 13, 17, 23 or 25. The gladiator, lord and fighter lines master at step
    /// bits 1, the others at 3; so Dark Knight 4 and Blade Knight 6 both give 7.
    /// </summary>
    public static byte ToMasterClass(byte characterClass)
    {
        int line = (characterClass >> 2) & 7;
        return (byte)(line * 4 + (line is 3 or 4 or 6 ? 1 : 3));
    }
}
