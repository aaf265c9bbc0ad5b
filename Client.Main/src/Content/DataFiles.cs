namespace Client.Main.Content
{
    /// <summary>
    /// Finds the game's files under <see cref="Constants.DataPath"/>. Paths are written with either
    /// slash and in any case, so each part is matched against the folder's entries ignoring case.
    /// </summary>
    public static class DataFiles
    {
        /// <summary>The full path of an existing file, or null.</summary>
        public static string Resolve(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                return null;

            string current = Constants.DataPath;
            if (!Directory.Exists(current))
                return null;

            var parts = relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                string exact = Path.Combine(current, parts[i]);
                if (last ? File.Exists(exact) : Directory.Exists(exact))
                {
                    current = exact;
                    continue;
                }

                var entries = last ? Directory.EnumerateFiles(current) : Directory.EnumerateDirectories(current);
                current = entries.FirstOrDefault(e => string.Equals(Path.GetFileName(e), parts[i], StringComparison.OrdinalIgnoreCase));
                if (current == null)
                    return null;
            }

            return current;
        }

        /// <summary>The first of the path and its other extensions that exists; null when none does.</summary>
        public static string ResolveAny(string relativePath, params string[] extensions)
        {
            return Resolve(relativePath)
                ?? extensions.Select(ext => Resolve(Path.ChangeExtension(relativePath, ext))).FirstOrDefault(p => p != null);
        }
    }
}
