namespace Client.Main.Controls
{
    /// <summary>The map number and the name a world class is shown with (loading screen, warp list).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WorldInfoAttribute : Attribute
    {
        public WorldInfoAttribute(short mapId, string displayName)
        {
            MapId = mapId;
            DisplayName = displayName;
        }

        public short MapId { get; }
        public string DisplayName { get; }
    }
}
