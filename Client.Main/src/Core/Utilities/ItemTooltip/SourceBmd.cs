/*
 * Loads embedded data files as byte arrays and decodes them with a repeating three-byte XOR key
 * and zero-terminated UTF-8 strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Client.Main.Data;

namespace Client.Main.Core.Utilities.ItemTooltip;

/// <summary>
/// File IO helpers for ItemTooltip (SourceBmd).
/// </summary>
internal static class SourceBmd
{
    private static readonly byte[] BuxCode = [0xFC, 0xCF, 0xAB];

    /// <summary>
    /// XOR undoes itself, so converting the same range twice restores it; bytes past the buffer end
    /// are skipped.
    /// </summary>
    public static void BuxConvert(byte[] buffer, int offset, int size)
    {
        for (int i = 0; i < size && offset + i < buffer.Length; i++)
            buffer[offset + i] ^= BuxCode[i % 3];
    }

    /// <summary>
    /// Any failure while opening or copying is logged and returns an empty array, which callers'
    /// length checks reject.
    /// </summary>
    public static byte[] ReadAll(string fileName)
    {
        try
        {
            using Stream fs = EmbeddedS6Data.Open(fileName);
            using var ms = new MemoryStream();
            fs.CopyTo(ms);
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ItemTooltip: failed to load {fileName}: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// Stops at the first zero byte, at size bytes, or at the buffer end.
    /// </summary>
    public static string Utf8Z(byte[] buffer, int offset, int size)
    {
        int len = 0;
        while (len < size && offset + len < buffer.Length && buffer[offset + len] != 0)
            len++;
        return Encoding.UTF8.GetString(buffer, offset, len);
    }
}
