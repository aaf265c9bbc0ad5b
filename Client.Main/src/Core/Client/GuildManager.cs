/*
 * Keeps client-side guild state: a cache of guild profiles keyed by guild id, a map from player
 * object id to guild id and role, and the own guild's roster and scores. The set of guild ids with
 * a pending request makes ShouldRequestGuild return true once per unknown id until StoreGuild
 * caches that profile or Reset clears the pending set. AssignPlayer and RemovePlayer update the
 * player map and, for the local player, the own guild id and role, raising GuildInfoChanged. The
 * internal Raise methods only forward values to event subscribers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using MUnique.OpenMU.Network.Packets.ServerToClient;
using Microsoft.Extensions.Logging;

namespace Client.Main.Core.Client
{
    /// <summary>
    /// A member entry inside the own guild member list packet.
    /// </summary>
    public sealed class GuildMemberInfo
    {
        public string Name { get; init; } = string.Empty;

        public GuildMemberRole Role { get; init; }

        public byte ServerId { get; init; } = 0xFF;

        /// <summary>
        /// A server id of 0xFF means offline; any other value counts as online.
        /// </summary>
        public bool IsOnline => this.ServerId != 0xFF;
    }

    /// <summary>
    /// Cached client-side guild profile.
    /// </summary>
    public sealed class GuildInfo
    {
        public const int MarkSize = 8;

        public uint Id { get; init; }

        public string Name { get; init; } = string.Empty;

        public string AllianceName { get; init; } = string.Empty;

        public byte Type { get; init; }

        // The mark is stored as an expanded pixel grid:
        // 8x8 entries with each 4-bit color stored in its own byte.
        public byte[] Mark { get; init; } = new byte[MarkSize * MarkSize];

        /// <summary>
        /// Each packed byte holds two colors, high nibble first, so the packed byte 0xA3 expands to
        /// the entries 10 and 3. The loop stops at 64 entries or when the packed data runs out, and
        /// any entries after that stay 0; for example, a 16-byte input fills only the first 32
        /// entries.
        /// </summary>
        public static byte[] UnpackMark(System.ReadOnlySpan<byte> packed)
        {
            byte[] expanded = new byte[MarkSize * MarkSize];
            for (int i = 0; i < expanded.Length && (i / 2) < packed.Length; i++)
            {
                expanded[i] = (byte)((i % 2) == 0
                    ? ((packed[i / 2] >> 4) & 0x0F)
                    : (packed[i / 2] & 0x0F));
            }

            return expanded;
        }

        /// <summary>
        /// The reverse of UnpackMark: it always builds 32 bytes from the first 64 entries and keeps
        /// only the low 4 bits of each, so entries 10 and 3 pack to 0xA3. The mark must have at
        /// least 64 entries, or the indexing throws.
        /// </summary>
        public static byte[] PackMark(System.ReadOnlySpan<byte> mark)
        {
            byte[] packed = new byte[32];
            for (int i = 0; i < packed.Length; i++)
            {
                packed[i] = (byte)(((mark[i * 2] & 0x0F) << 4) | (mark[i * 2 + 1] & 0x0F));
            }

            return packed;
        }
    }

    /// <summary>
    /// Tracks compact guild identities, current guild roster and the local player's guild state.
    /// </summary>
    public sealed class GuildManager
    {
        public const int MaxGuildNameLength = 8;

        private readonly ILogger<GuildManager> _logger;
        private readonly ConcurrentDictionary<uint, GuildInfo> _guilds = new ();
        /// <summary>
        /// Guild ids whose profile has been requested but not yet stored. Only the keys matter, so
        /// the dictionary is used as a concurrent set.
        /// </summary>
        private readonly ConcurrentDictionary<uint, byte> _requestedGuilds = new ();
        /// <summary>
        /// Maps a player object id to its guild id and role, for other players and for the local
        /// player alike.
        /// </summary>
        private readonly ConcurrentDictionary<ushort, (uint GuildId, GuildMemberRole Role)> _players = new ();
        private readonly object _membersLock = new ();
        /// <summary>
        /// Replaced as a whole under _membersLock instead of being edited in place, so GetMembers
        /// can return it without copying.
        /// </summary>
        private List<GuildMemberInfo> _members = new ();

        public GuildManager(ILoggerFactory loggerFactory)
        {
            this._logger = loggerFactory.CreateLogger<GuildManager>();
        }

        public event Action? GuildInfoChanged;

        public event Action? GuildMemberListUpdated;

        public event Action? GuildMasterDialogRequested;

        public event Action? GuildCreationDialogRequested;

        public event Action<ushort, string>? GuildJoinRequestReceived;

        public event Action<byte>? GuildJoinResult;

        public event Action<byte>? GuildKickResult;

        public event Action<bool, byte>? GuildCreationResult;

        public uint OwnGuildId { get; private set; }

        public bool HasGuild => this.OwnGuildId != 0;

        public GuildMemberRole OwnRole { get; private set; } = GuildMemberRole.Undefined;

        public bool IsGuildMaster => this.HasGuild && this.OwnRole == GuildMemberRole.GuildMaster;

        public GuildInfo? OwnGuild => this.HasGuild && this._guilds.TryGetValue(this.OwnGuildId, out var guild) ? guild : null;

        public uint TotalScore { get; private set; }

        public byte CurrentScore { get; private set; }

        public string RivalGuildName { get; private set; } = string.Empty;

        /// <summary>
        /// Returns the current list reference itself. Updates swap in a new list, so a list a
        /// caller already holds does not change afterwards.
        /// </summary>
        public IReadOnlyList<GuildMemberInfo> GetMembers()
        {
            lock (this._membersLock)
            {
                return this._members;
            }
        }

        public bool TryGetGuild(uint guildId, out GuildInfo? guild) => this._guilds.TryGetValue(guildId, out guild);

        /// <summary>
        /// Adds or replaces the cached profile and clears its pending mark, so the id is never
        /// requested again while cached. GuildInfoChanged fires only when the stored id equals
        /// OwnGuildId.
        /// </summary>
        public void StoreGuild(GuildInfo guild)
        {
            this._guilds[guild.Id] = guild;
            this._requestedGuilds.TryRemove(guild.Id, out _);
            this._logger.LogDebug("Guild cached: {Id} '{Name}'", guild.Id, guild.Name);

            if (guild.Id == this.OwnGuildId)
            {
                this.GuildInfoChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns true only for a nonzero id that is neither cached nor already pending. It marks
        /// the id pending in the same atomic step, so concurrent callers asking about the same id
        /// get true just once.
        /// </summary>
        public bool ShouldRequestGuild(uint guildId)
        {
            return guildId != 0
                && !this._guilds.ContainsKey(guildId)
                && this._requestedGuilds.TryAdd(guildId, 0);
        }

        /// <summary>
        /// Records the assignment for any player. For the local player it also sets the own guild
        /// and role, raising GuildInfoChanged only when either one changed. Assigning guild id 0 to
        /// self makes HasGuild false but leaves the roster and scores in place.
        /// </summary>
        public void AssignPlayer(ushort playerId, uint guildId, GuildMemberRole role, bool isSelf)
        {
            this._players[playerId] = (guildId, role);

            if (!isSelf)
            {
                return;
            }

            if (this.OwnGuildId != guildId || this.OwnRole != role)
            {
                this.OwnGuildId = guildId;
                this.OwnRole = role;
                this.GuildInfoChanged?.Invoke();
            }
        }

        public void RemovePlayer(ushort playerId, bool isSelf)
        {
            this._players.TryRemove(playerId, out _);
            if (isSelf)
            {
                this.ClearOwnGuild();
            }
        }

        /// <summary>
        /// Copies the keys into an array first, so removing entries does not disturb the
        /// enumeration. Passing keepPlayerId keeps that one entry.
        /// </summary>
        public void ClearPlayers(ushort? keepPlayerId = null)
        {
            foreach (var playerId in this._players.Keys.ToArray())
            {
                if (!keepPlayerId.HasValue || playerId != keepPlayerId.Value)
                {
                    this._players.TryRemove(playerId, out _);
                }
            }
        }

        /// <summary>
        /// Returns true whenever the player has an assignment, even if the guild profile is not
        /// cached yet. In that case guild stays null and only role is filled in.
        /// </summary>
        public bool TryGetPlayerGuild(ushort playerId, out GuildInfo? guild, out GuildMemberRole role)
        {
            guild = null;
            role = GuildMemberRole.Undefined;
            if (this._players.IsEmpty || !this._players.TryGetValue(playerId, out var assignment))
            {
                return false;
            }

            role = assignment.Role;
            this._guilds.TryGetValue(assignment.GuildId, out guild);
            return true;
        }

        public uint GetPlayerGuildId(ushort playerId) =>
            this._players.TryGetValue(playerId, out var assignment) ? assignment.GuildId : 0;

        /// <summary>
        /// Returns an empty string both for players with no assignment and for players whose guild
        /// profile is not cached yet.
        /// </summary>
        public string GetPlayerGuildName(ushort playerId) =>
            this.TryGetPlayerGuild(playerId, out var guild, out _) && guild is not null ? guild.Name : string.Empty;

        public string GetGuildName(uint guildId) => guildId != 0 && this._guilds.TryGetValue(guildId, out var guild) ? guild.Name : string.Empty;

        /// <summary>
        /// When isInGuild is false the roster becomes empty, whatever members contains. Otherwise
        /// members are ordered by higher role rank first, then online before offline, then by name
        /// ignoring case. For example, an offline guild master comes before an online battle
        /// master.
        /// </summary>
        public void UpdateMemberList(bool isInGuild, uint totalScore, byte currentScore, string? rivalGuildName, IEnumerable<GuildMemberInfo> members)
        {
            var orderedMembers = isInGuild
                ? members.OrderByDescending(m => RoleRank(m.Role)).ThenByDescending(m => m.IsOnline).ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<GuildMemberInfo>();

            lock (this._membersLock)
            {
                this._members = orderedMembers;
            }

            this.TotalScore = totalScore;
            this.CurrentScore = currentScore;
            this.RivalGuildName = rivalGuildName ?? string.Empty;
            this.GuildMemberListUpdated?.Invoke();
        }

        /// <summary>
        /// Resets the own guild fields, roster and scores but keeps the guild profile cache.
        /// GuildMemberListUpdated always fires, while GuildInfoChanged fires only if a guild was
        /// set before.
        /// </summary>
        public void ClearOwnGuild()
        {
            var hadGuild = this.OwnGuildId != 0;
            this.OwnGuildId = 0;
            this.OwnRole = GuildMemberRole.Undefined;
            lock (this._membersLock)
            {
                this._members = new List<GuildMemberInfo>();
            }

            this.TotalScore = 0;
            this.CurrentScore = 0;
            this.RivalGuildName = string.Empty;

            if (hadGuild)
            {
                this.GuildInfoChanged?.Invoke();
            }

            this.GuildMemberListUpdated?.Invoke();
        }

        /// <summary>
        /// Clears the player map and pending requests, but cached profiles stay, so guilds already
        /// known need no new request.
        /// </summary>
        public void Reset()
        {
            this._players.Clear();
            this._requestedGuilds.Clear();
            this.ClearOwnGuild();
        }

        internal void RaiseGuildMasterDialog() => this.GuildMasterDialogRequested?.Invoke();

        internal void RaiseGuildJoinRequest(ushort requesterId, string requesterName) =>
            this.GuildJoinRequestReceived?.Invoke(requesterId, requesterName);

        internal void RaiseGuildJoinResult(byte result) => this.GuildJoinResult?.Invoke(result);

        internal void RaiseGuildKickResult(byte result) => this.GuildKickResult?.Invoke(result);

        internal void RaiseGuildCreationResult(bool success, byte error) =>
            this.GuildCreationResult?.Invoke(success, error);

        internal void RaiseGuildCreationDialog() => this.GuildCreationDialogRequested?.Invoke();

        /// <summary>
        /// Rank used to sort the roster; Member, Undefined and any other role all rank 0.
        /// </summary>
        public static int RoleRank(GuildMemberRole role) => role switch
        {
            GuildMemberRole.GuildMaster => 3,
            GuildMemberRole.AssistantGuildMaster => 2,
            GuildMemberRole.BattleMaster => 1,
            _ => 0,
        };

        /// <summary>
        /// Display label for a role; any role not listed yields an empty string.
        /// </summary>
        public static string GetRoleName(GuildMemberRole role) => role switch
        {
            GuildMemberRole.GuildMaster => "Guild Master",
            GuildMemberRole.AssistantGuildMaster => "Assistant G.M.",
            GuildMemberRole.BattleMaster => "Battle Master",
            GuildMemberRole.Member => "Guild Member",
            _ => string.Empty,
        };
    }
}
