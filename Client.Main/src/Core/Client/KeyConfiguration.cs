using System;

namespace Client.Main.Core.Client
{
    /// <summary>
    /// Key configuration of a character: skill hotkeys (F1-F10), game options and potion hotkeys.
    /// </summary>
    /// <remarks>
    /// 30 bytes in the wire format:
    /// bytes 0-19: 10 skill hotkeys (2 bytes each, big endian),
    /// byte 20: game options (bit 0: Auto target/attack, bit 1: Whisper sound, bit 2: Slide help window),
    /// bytes 21-23: potion hotkeys for Ctrl + F1..F3 (0xFF = not assigned),
    /// byte 24: which chat log window type is open,
    /// byte 25: potion hotkey for Ctrl + F4 (0xFF = not assigned),
    /// bytes 26-29: potion levels.
    /// </remarks>
    public sealed class KeyConfiguration
    {
        /// <summary>Number of skill hotkeys (F1-F10).</summary>
        public const int SkillHotkeyCount = 10;

        /// <summary>The length of the key configuration in bytes.</summary>
        public const int Length = 30;

        /// <summary>The hotkey value that means 'no skill assigned'.</summary>
        public const ushort EmptySkill = 0xFFFF;

        /// <summary>Game option flag: Auto target/attack.</summary>
        public const byte AutoAttackOn = 0x01;

        /// <summary>Game option flag: Whisper sound.</summary>
        public const byte WhisperSoundOn = 0x02;

        /// <summary>Game option flag: Slide help window.</summary>
        public const byte SlideHelpOff = 0x04;

        /// <summary>Gets the skill hotkeys (F1-F10) (0xFFFF = none).</summary>
        public ushort[] SkillHotkeys { get; } = new ushort[SkillHotkeyCount];

        /// <summary>Gets or sets the game options bitmask (bit 0: Auto target/attack, bit 1: Whisper sound, bit 2: Slide help window).</summary>
        public byte GameOptions { get; set; } = 1;

        /// <summary>Gets the potion hotkeys for Ctrl + F1..Ctrl + F4 (0xFF = not assigned).</summary>
        public byte[] PotionHotkeys { get; } = { 0xFF, 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// Gets the potion levels (bytes 26-29 of the wire format).
        /// </summary>
        public byte[] PotionLevels { get; } = new byte[4];

        /// <summary>Gets or sets which chat log window type is open.</summary>
        public byte ChatLogBox { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyConfiguration"/> class with no hotkeys assigned.
        /// </summary>
        public KeyConfiguration()
        {
            // Unassigned skills are 0xFFFF, so a new instance serializes with every hotkey empty
            // rather than 0.
            System.Array.Fill(this.SkillHotkeys, EmptySkill);
        }

        /// <summary>
        /// Parses a key configuration from raw packet data (30 bytes).
        /// </summary>
        /// <param name="data">The raw data.</param>
        /// <returns>The key configuration, or null if the data is too short.</returns>
        public static KeyConfiguration? Parse(ReadOnlySpan<byte> data)
        {
            // 26 bytes cover everything up to the Ctrl + F4 potion hotkey. The four potion levels
            // are optional.
            if (data.Length < 26)
            {
                return null;
            }

            var result = new KeyConfiguration();
            for (int i = 0; i < SkillHotkeyCount; i++)
            {
                // Big endian: bytes 0x01, 0x2C give 300.
                result.SkillHotkeys[i] = (ushort)((data[i * 2] << 8) | data[i * 2 + 1]);
            }

            result.GameOptions = data[20];
            result.PotionHotkeys[0] = data[21];
            result.PotionHotkeys[1] = data[22];
            result.PotionHotkeys[2] = data[23];
            result.ChatLogBox = data[24];
            result.PotionHotkeys[3] = data[25];
            // Levels missing from an input of 26 to 29 bytes stay 0.
            for (int i = 0; i < result.PotionLevels.Length && 26 + i < data.Length; i++)
            {
                result.PotionLevels[i] = data[26 + i];
            }

            return result;
        }

        /// <summary>
        /// Serializes the key configuration to the 30-byte wire format.
        /// </summary>
        /// <returns>The raw data.</returns>
        public byte[] ToBytes()
        {
            // Always exactly Length bytes, in the same layout Parse reads, so parsing the result
            // gives back the same values.
            byte[] result = new byte[Length];
            for (int i = 0; i < SkillHotkeyCount; i++)
            {
                result[i * 2] = (byte)(this.SkillHotkeys[i] >> 8);
                result[i * 2 + 1] = (byte)(this.SkillHotkeys[i] & 0xFF);
            }

            result[20] = this.GameOptions;
            result[21] = this.PotionHotkeys[0];
            result[22] = this.PotionHotkeys[1];
            result[23] = this.PotionHotkeys[2];
            result[24] = this.ChatLogBox;
            result[25] = this.PotionHotkeys[3];
            for (int i = 0; i < this.PotionLevels.Length; i++)
            {
                result[26 + i] = this.PotionLevels[i];
            }

            return result;
        }

        /// <summary>
        /// Gets a value indicating whether this configuration has any skill hotkey or potion hotkey assigned.
        /// </summary>
        public bool HasAnyAssignment()
        {
            foreach (var skill in this.SkillHotkeys)
            {
                // A skill of 0 counts as empty, just like 0xFFFF.
                if (skill != EmptySkill && skill != 0)
                {
                    return true;
                }
            }

            foreach (var potion in this.PotionHotkeys)
            {
                if (potion != 0xFF)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
