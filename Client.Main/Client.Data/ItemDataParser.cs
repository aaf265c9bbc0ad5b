namespace Client.Data
{
    /// <summary>What the bytes of an item say beyond its kind, level and durability.</summary>
    public readonly record struct ExtendedItemData(
        int Length,
        int OptionType,
        int ExcellentFlags,
        bool HasAncient,
        int AncientDiscriminator,
        int AncientBonusOption,
        bool HasHarmony,
        int HarmonyOption,
        bool HasGuardian,
        int SocketCount,
        int SocketBonusOption);

    /// <summary>
    /// Reads the 12 bytes of an item:
    /// [0] group &lt;&lt; 4 | number &gt;&gt; 8, [1] number low byte, [2] level (low nibble), [3] durability,
    /// [4] options: bit 0 skill, bit 1 luck, bits 2–4 option level, bit 5 ancient,
    /// [5] excellent option bits (bits 0–5),
    /// [6] ancient: low nibble the set discriminator (0 none, 1 or 2), high nibble the bonus option,
    /// [7] harmony: high nibble the option, low nibble its level,
    /// [8] bit 7 the 380 option (the guardian option, HasGuardian), bit 6 the guardian mark (not
    ///     read here), bits 3–5 the socket bonus option (0 none), bits 0–2 the socket count,
    /// [9..11] one byte per socket: seed + 50 × (sphere level − 1), 254 for an empty socket.
    /// Missing trailing bytes read as 0, so shorter items (5 or 6 bytes) simply have no extras.
    /// </summary>
    public static class ItemDataParser
    {
        public const int ItemSize = 12;
        private const int SocketStart = 9;
        private const int MaxSockets = ItemSize - SocketStart;

        /// <summary>
        /// False only for data too short to name an item (under 2 bytes). Length is the bytes the
        /// item uses: up to its last socket, so the sockets are the last SocketCount bytes.
        /// </summary>
        public static bool TryParseExtendedItemData(byte[] data, out ExtendedItemData result)
        {
            result = default;
            if (data == null || data.Length < 2)
                return false;

            int At(int index) => index < data.Length ? data[index] : 0;

            int options = At(4);
            int ancient = At(6);
            int harmony = At(7);
            int extra = At(8);
            // Sockets that the data does not hold are not counted.
            int socketCount = Math.Min(Math.Min(extra & 7, MaxSockets), Math.Max(0, data.Length - SocketStart));
            int length = socketCount > 0 ? SocketStart + socketCount : Math.Min(data.Length, ItemSize);
            result = new ExtendedItemData(
                Length: length,
                OptionType: 0,
                ExcellentFlags: At(5) & 0x3F,
                HasAncient: (options & 0x20) != 0,
                AncientDiscriminator: ancient & 0x0F,
                AncientBonusOption: ancient >> 4,
                HasHarmony: (harmony >> 4) != 0,
                HarmonyOption: harmony,
                HasGuardian: (extra & 0x80) != 0,
                SocketCount: socketCount,
                SocketBonusOption: (extra >> 3) & 7);
            return true;
        }
    }
}
