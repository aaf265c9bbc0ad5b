using System;

namespace Client.Main.Core.Client
{
    /// <summary>
    /// Party member details transmitted by the server.
    /// </summary>
    public class PartyMemberInfo
    {
        /// <summary>
        /// Gets or sets the live player object identifier.
        /// </summary>
        public ushort Id { get; set; }

        /// <summary>
        /// Gets or sets the position displayed in the party list.
        /// </summary>
        public byte Index { get; set; }

        /// <summary>
        /// Gets or sets the member name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the server's numeric map id.
        /// </summary>
        public byte MapId { get; set; }

        /// <summary>
        /// Gets or sets the X coordinate on the current map.
        /// </summary>
        public byte PositionX { get; set; }

        /// <summary>
        /// Gets or sets the Y coordinate on the current map.
        /// </summary>
        public byte PositionY { get; set; }

        /// <summary>
        /// Gets or sets the current HP reported by the server.
        /// </summary>
        public uint CurrentHealth { get; set; }

        /// <summary>
        /// Gets or sets the maximum HP reported by the server.
        /// </summary>
        public uint MaximumHealth { get; set; }

        /// <summary>
        /// Gets the normalized HP percentage.
        /// </summary>
        public float HealthPercentage => this.MaximumHealth == 0 ? 0f : (float)this.CurrentHealth / this.MaximumHealth;
    }
}
