namespace Client.Main.Graphics
{
    /// <summary>
    /// One shared index list for quads drawn as two triangles each (0-1-2, 0-2-3 per four
    /// vertices), grown to the largest count asked for. Indices are 16-bit and read unsigned, so
    /// 16,384 quads are addressable; quads past that wrap around onto the first vertices.
    /// </summary>
    public static class QuadIndexCache
    {
        private static short[] _indices = Array.Empty<short>();

        /// <summary>Indices for at least <paramref name="quadCount"/> quads.</summary>
        public static short[] Get(int quadCount)
        {
            var current = _indices;
            if (current.Length >= quadCount * 6)
                return current;

            lock (typeof(QuadIndexCache))
            {
                if (_indices.Length >= quadCount * 6)
                    return _indices;

                var indices = new short[quadCount * 6];
                for (int quad = 0; quad < quadCount; quad++)
                {
                    int vertex = quad * 4, at = quad * 6;
                    indices[at] = unchecked((short)vertex);
                    indices[at + 1] = unchecked((short)(vertex + 1));
                    indices[at + 2] = unchecked((short)(vertex + 2));
                    indices[at + 3] = unchecked((short)vertex);
                    indices[at + 4] = unchecked((short)(vertex + 2));
                    indices[at + 5] = unchecked((short)(vertex + 3));
                }

                return _indices = indices;
            }
        }
    }
}
