using System.Reflection;

namespace Client.Main.Data
{
    /// <summary>
    /// The game tables shipped inside the library (Data/S6/*.bmd, embedded as
    /// Client.Main.Data.S6.&lt;file name&gt;), opened by file name.
    /// </summary>
    public static class EmbeddedS6Data
    {
        private static readonly Assembly Assembly = typeof(EmbeddedS6Data).Assembly;

        /// <summary>The table's bytes; throws FileNotFoundException when no such table ships.</summary>
        public static Stream Open(string fileName)
        {
            var resource = Assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
            return (resource == null ? null : Assembly.GetManifestResourceStream(resource))
                ?? throw new FileNotFoundException($"No embedded table {fileName}", fileName);
        }
    }
}
