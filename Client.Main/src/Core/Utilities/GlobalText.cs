using System.Globalization;
using System.Text;

using Client.Main.Data;

namespace Client.Main.Core.Utilities;

/// <summary>
/// Localizes runtime strings out of the embedded S6 <c>text_eng.bmd</c> blob.
/// </summary>
public static class GlobalText
{
    private const ushort Signature = 0x5447; // 'G','T'
    private static readonly byte[] XorKey = { 0x00, 0x00, 0x00 }; // placeholder key

    /// <summary>
    /// Load runs once, and concurrent first callers wait for it. A failed or partial load is cached
    /// too, so it is never retried during the process lifetime.
    /// </summary>
    private static readonly Lazy<Dictionary<int, string>> s_texts = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>This key's localized text, or <see cref="string.Empty"/> if missing.</summary>
    public static string Get(int key)
    {
        return s_texts.Value.TryGetValue(key, out var text) ? text : string.Empty;
    }

    /// <summary>Attempts to get this key's localized text.</summary>
    public static bool TryGet(int key, out string text)
    {
        return s_texts.Value.TryGetValue(key, out text!);
    }

    private static Dictionary<int, string> Load()
    {
        var table = new Dictionary<int, string>();
        try
        {
            using var stream = EmbeddedS6Data.Open("text_eng.bmd");
            using var br = new BinaryReader(stream);
            if (br.ReadUInt16() != Signature)
            {
                // An unrecognised header yields an empty table, so every Get returns string.Empty.
                return table;
            }

            var count = br.ReadUInt32();
            for (uint i = 0; i < count; i++)
            {
                var k = (int)br.ReadUInt32();
                var len = (int)br.ReadUInt32();
                var raw = br.ReadBytes(len);
                for (var j = 0; j < raw.Length; j++)
                {
                    // The key repeats cyclically. With a 3-byte key, byte 4 uses key[1].
                    raw[j] ^= XorKey[j % XorKey.Length];
                }

                // Entries are stored NUL-padded. Everything from the first zero byte on is
                // dropped, so "Hi\0\0" becomes "Hi".
                var nul = Array.IndexOf(raw, (byte)0);
                var limit = nul < 0 ? raw.Length : nul;
                // When a key appears twice, the later entry overwrites the earlier one.
                table[k] = Encoding.UTF8.GetString(raw, 0, limit);
            }
        }
        catch (Exception ex)
        {
            // Loader failures should not crash the app.
            Console.WriteLine($"GlobalText: failed to load text_eng.bmd: {ex.Message}");
        }

        // If a read throws partway, the entries read before the failure stay in the table. A
        // stream that ends early stops the loop via EndOfStreamException from ReadUInt32.
        return table;
    }

    /// <summary>
    /// Formats the text printf-style, consuming the arguments in order.
    /// <para>
    /// The following conversion specifiers are supported:
    ///  <list type="bullet">
    /// <item><c>%d, %i</c> - Signed decimal integer</item>
    /// <item><c>%u</c> - Unsigned decimal integer</item>
    /// <item><c>%x, %X</c> - Hexadecimal integer using lowercase or uppercase letters</item>
    /// <item><c>%f, %F</c> - Decimal floating point</item>
    /// <item><c>%c</c> - Single character</item>
    /// <item><c>%s, %S</c> - String of characters</item>
    /// <item><c>%%</c> - Literal '%' character</item>
    /// <item><c>%hd, %ld, %lu, %lx, %lld, %I64u, etc.</c> - Size/length modifiers (ignored for numeric conversion)</item>
    /// </list>
    /// </para>
    /// <para>
    /// Additional formatting features:
    ///  <list type="bullet">
    ///   <item>Left-justification flag: <c>-</c> (e.g. <c>%-10d</c>)</item>
    ///   <item>Zero-padding flag: <c>0</c> (e.g. <c>%05d</c>)</item>
    ///   <item>Prefix alignment: <c>+</c> or space (e.g. <c>%+d</c>, <c>% d</c>)</item>
    ///   <item>Alternate form flag <c>#</c> is accepted and ignored</item>
    ///   <item>Field width (Min field width): fixed numeric width, or dynamic using <c>*</c> (e.g. <c>%10d</c>, <c>%*d</c>)</item>
    ///   <item>Precision specifier for integers, floats and strings: fixed, or dynamic using <c>*</c> (e.g. <c>%.3f</c>, <c>%.5d</c>, <c>%.*s</c>)</item>
    ///   </list>
    /// </para>
    /// <para>Arguments that do not match the format specification expectations are converted:
    /// Numeric types accept booleans, characters, numeric <see cref="string"/> values and other convertible values.
    /// String types accept strings, characters, and any other objects via their string representation.
    /// If an argument is missing, zero-values or empty-strings are used.</para>
    /// </summary>
    public static string Format(string format, params object[] args)
    {
        if (string.IsNullOrEmpty(format))
        {
            return string.Empty;
        }

        // Returns the same instance without allocating when there is nothing to expand.
        if (format.IndexOf('%') < 0)
        {
            return format;
        }

        var builder = new StringBuilder(format.Length + 16);
        var nextArg = 0;

        for (int i = 0; i < format.Length; i++)
        {
            char c = format[i];
            if (c != '%')
            {
                builder.Append(c);
                continue;
            }

            // We found a '%'
            if (i + 1 >= format.Length)
            {
                // A lone trailing '%' is kept literally.
                builder.Append(c);
                break;
            }

            if (format[i + 1] == '%')
            {
                builder.Append('%');
                i++;
                continue;
            }

            // Variable tracking for a specifier
            int p = i + 1;
            bool left = false, zero = false, plus = false, space = false;

            // 1. Flags
            while (p < format.Length)
            {
                char flag = format[p];
                // A '0' only counts as a flag here, before any width digit. In "%05d" it is the
                // flag and 5 is the width, while "%50d" has width 50 and no flag.
                if (flag == '-') left = true;
                else if (flag == '0') zero = true;
                else if (flag == '+') plus = true;
                else if (flag == ' ') space = true;
                else if (flag == '#') { /* alternate form: ignored */ }
                else break;
                p++;
            }

            // 2. Min field width
            int width = 0;
            if (p < format.Length && format[p] == '*')
            {
                // '*' consumes an argument ahead of the value. "%*d" with (5, 42) gives "   42".
                width = ToInt(Next(args, ref nextArg));
                p++;
            }
            else
            {
                while (p < format.Length && char.IsDigit(format[p]))
                {
                    width = width * 10 + (format[p] - '0');
                    p++;
                }
            }

            // 3. Precision
            int prec = -1;
            if (p < format.Length && format[p] == '.')
            {
                p++;
                // A bare '.' means precision 0, so "%.d" zero-pads nothing.
                prec = 0;
                if (p < format.Length && format[p] == '*')
                {
                    prec = ToInt(Next(args, ref nextArg));
                    p++;
                }
                else
                {
                    while (p < format.Length && char.IsDigit(format[p]))
                    {
                        prec = prec * 10 + (format[p] - '0');
                        p++;
                    }
                }
            }

            // 4. Size modifiers
            while (p < format.Length &&
                   (format[p] == 'h' || format[p] == 'l' || format[p] == 'L' || format[p] == 'I' || format[p] == '6' || format[p] == '4' || format[p] == 'z'))
            {
                // Ignore size modifiers like 'h', 'l', 'll', 'I', '64', etc.
                p++;
            }

            // A specifier cut off by the end of the string is emitted literally from its '%'.
            if (p >= format.Length)
            {
                builder.Append(format, i, format.Length - i);
                break;
            }

            char conv = format[p];
            string result;
            bool isNumeric = false;

            switch (conv)
            {
                case 'd':
                case 'i':
                    {
                        long val = ToLong(Next(args, ref nextArg));
                        result = val.ToString(CultureInfo.InvariantCulture);
                        if (prec >= 0)
                        {
                            // "%.5d" of -42 gives "-00042". The sign is added back in front of the
                            // zeros.
                            result = PadDigits(result, prec);
                        }

                        // '+' wins over space when both flags are given.
                        if (val >= 0 && plus) result = "+" + result;
                        else if (val >= 0 && space) result = " " + result;
                        isNumeric = true;
                    }
                    break;
                case 'u':
                    {
                        long val = ToLong(Next(args, ref nextArg));
                        // Negative values wrap to 32 bits, so -1 prints as "4294967295". Values
                        // above uint.MaxValue print in full instead.
                        result = ((uint)val).ToString(CultureInfo.InvariantCulture);
                        if (val > 0xFFFFFFFF)
                        {
                            result = val.ToString(CultureInfo.InvariantCulture);
                        }

                        if (prec >= 0)
                        {
                            result = PadDigits(result, prec);
                        }

                        isNumeric = true;
                    }
                    break;
                case 'x':
                case 'X':
                    {
                        // Only the low 32 bits are printed, so -1 gives "ffffffff". Precision is
                        // not applied here.
                        var val = (uint)ToLong(Next(args, ref nextArg));
                        result = val.ToString(conv == 'x' ? "x" : "X", CultureInfo.InvariantCulture);
                        isNumeric = true;
                    }
                    break;
                case 'f':
                case 'F':
                    {
                        double val = ToDouble(Next(args, ref nextArg));
                        // Without a precision, six decimals are used, so 3.14159265 gives
                        // "3.141593".
                        result = val.ToString("F" + (prec < 0 ? 6 : prec), CultureInfo.InvariantCulture);
                        isNumeric = true;
                    }
                    break;
                case 'c':
                    {
                        var val = Next(args, ref nextArg);
                        // A char argument is used as is. Anything else is taken as a code, so 65
                        // gives 'A'.
                        result = val is char ch ? ch.ToString() : ((char)ToInt(val)).ToString();
                    }
                    break;
                case 's':
                case 'S':
                    {
                        result = Next(args, ref nextArg)?.ToString() ?? string.Empty;
                        if (prec >= 0 && result.Length > prec)
                        {
                            // Precision truncates strings: "%.3s" of "abcdef" gives "abc".
                            result = result[..prec];
                        }
                    }
                    break;
                default:
                    // Unknown conversions are copied verbatim from the '%'. No value argument is
                    // consumed, though '*' arguments already were.
                    result = format.Substring(i, p - i + 1);
                    break;
            }

            // Apply width padding
            if (result.Length < width)
            {
                if (left)
                {
                    // Left justification overrides the zero flag.
                    result = result.PadRight(width);
                }
                else if (zero && isNumeric && prec < 0)
                {
                    var neg = result.StartsWith('-') || result.StartsWith('+');
                    result = neg
                        ? result[0] + result[1..].PadLeft(width - 1, '0')
                        : result.PadLeft(width, '0');
                }
                else
                {
                    result = result.PadLeft(width);
                }
            }

            builder.Append(result);
            // The loop's i++ then steps past the conversion character.
            i = p;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Zero-pads the digit string to at least the specified precision, keeping the sign flush.
    /// </summary>
    /// <param name="digits">The digit string.</param>
    /// <param name="precision">The specified precision.</param>
    /// <returns>The padded digit string.</returns>
    private static string PadDigits(string digits, int precision)
    {
        // Only '-' is handled here, because the '+' or space prefix is added after this call.
        var negative = digits.StartsWith('-');
        var core = negative ? digits[1..] : digits;
        if (core.Length < precision)
        {
            core = core.PadLeft(precision, '0');
        }

        return negative ? "-" + core : core;
    }

    /// <summary>
    /// Retrieves the next argument from the arguments array or returns null if out-of-bounds.
    /// </summary>
    /// <param name="args">The arguments array.</param>
    /// <param name="index">The index reference (incremented automatically).</param>
    /// <returns>The next object or null.</returns>
    private static object Next(object[] args, ref int index)
    {
        // Missing arguments come back as null, which the converters turn into 0 or an empty
        // string.
        return args is null || index >= args.Length ? null : args[index++];
    }

    /// <summary>
    /// Converts an object into its 32-bit signed numeric value.
    /// </summary>
    /// <param name="value">The object.</param>
    /// <returns>The converted number.</returns>
    private static int ToInt(object value)
    {
        return (int)ToLong(value);
    }

    /// <summary>
    /// Converts an object into its 64-bit signed numeric value.
    /// </summary>
    /// <param name="value">The object.</param>
    /// <returns>The converted number.</returns>
    private static long ToLong(object value)
    {
        // Strings are parsed with the invariant culture, and unparsable strings give 0. Booleans
        // give 1 or 0, and chars give their code value.
        return value switch
        {
            null => 0L,
            bool b => b ? 1L : 0L,
            char c => (long)c,
            string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : 0L,
            IConvertible conv => Convert.ToInt64(conv, CultureInfo.InvariantCulture),
            _ => 0L,
        };
    }

    /// <summary>
    /// Converts an object into its double-precision floating point value.
    /// </summary>
    /// <param name="value">The object.</param>
    /// <returns>The converted number.</returns>
    private static double ToDouble(object value)
    {
        // A null argument is not IConvertible and so gives 0.0.
        return value is IConvertible conv ? Convert.ToDouble(conv, CultureInfo.InvariantCulture) : 0.0;
    }

    /// <summary>Indexer wrapper over the loaded text table.</summary>
    public sealed class TextTable
    {
        /// <summary>This key's localized text, or <see cref="string.Empty"/> if missing.</summary>
        public string this[int key] => Get(key);
    }

    /// <summary>Indexer-capable accessor: <c>GlobalText.Table[key]</c>.</summary>
    public static readonly TextTable Table = new();
}
