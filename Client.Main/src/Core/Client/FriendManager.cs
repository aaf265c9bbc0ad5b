using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Client.Main.Core.Client
{
    /// <summary>
    /// A friend entry as reported by the server.
    /// </summary>
    public sealed class FriendEntry
    {
        /// <summary>The server ID value that means 'friend is offline'.</summary>
        public const byte OfflineServerId = 0xFF;

        /// <summary>The character name of the friend.</summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>The server ID the friend is connected to, or <see cref="OfflineServerId"/> if offline.</summary>
        public byte ServerId { get; set; } = OfflineServerId;

        /// <summary>Whether the friend is currently online on any server.</summary>
        public bool IsOnline => this.ServerId != OfflineServerId;
    }

    /// <summary>
    /// A letter (mail) entry.
    /// </summary>
    public sealed class LetterEntry
    {
        /// <summary>The letter index on the server.</summary>
        public ushort Index { get; set; }

        /// <summary>The character name of the sender.</summary>
        public string Sender { get; init; } = string.Empty;

        /// <summary>The date/time of arrival.</summary>
        public string Timestamp { get; init; } = string.Empty;

        /// <summary>The subject/title of the letter.</summary>
        public string Subject { get; init; } = string.Empty;

        /// <summary>Whether the letter has been read.</summary>
        public bool IsRead { get; set; }

        /// <summary>The letter message, or null if the full text has not been requested yet.</summary>
        public string? Message { get; set; }
    }

    /// <summary>
    /// Holds the instant messenger state: the friend list and the letter box.
    /// </summary>
    public sealed class FriendManager
    {
        /// <summary>Maximum length of a friend/character name in the messenger.</summary>
        public const int MaxNameLength = 10;

        /// <summary>Maximum length of a letter subject.</summary>
        public const int MaxSubjectLength = 32;

        /// <summary>Maximum length of a letter message.</summary>
        public const int MaxLetterLength = 1000;

        private readonly ILogger<FriendManager> _logger;
        /// <summary>
        /// Guards both lists. The public methods take it for every read and write, and they raise
        /// events only after releasing it, so handlers never run while the lock is held.
        /// </summary>
        private readonly object _lock = new ();
        private readonly List<FriendEntry> _friends = new ();
        private readonly List<LetterEntry> _letters = new ();

        /// <summary>
        /// Initializes a new instance of the <see cref="FriendManager"/> class.
        /// </summary>
        /// <param name="loggerFactory">The logger factory.</param>
        public FriendManager(ILoggerFactory loggerFactory)
        {
            this._logger = loggerFactory.CreateLogger<FriendManager>();
        }

        /// <summary>Raised when the friend list changed.</summary>
        public event System.Action? FriendListChanged;

        /// <summary>Raised when the letter list changed (received, opened, removed).</summary>
        public event System.Action? LettersChanged;

        /// <summary>Raised when the full text of a letter was received.</summary>
        public event System.Action<LetterEntry>? LetterOpened;

        /// <summary>Raised when a new (unread) letter arrived unsolicited.</summary>
        public event System.Action<LetterEntry>? NewLetterReceived;

        /// <summary>Raised when a letter send result is received.</summary>
        public event System.Action<byte>? LetterSendResult;

        /// <summary>Raised when another player requested to become your friend.</summary>
        public event System.Action<string>? FriendRequestReceived;

        /// <summary>Raised when a chat room (of another user/chat server) should be opened.</summary>
        public event System.Action<ChatRoomInvite>? ChatRoomOpened;

        /// <summary>Raised when a friend went online, for notification purposes.</summary>
        public event System.Action<string>? FriendCameOnline;

        /// <summary>Raised when the result of a chat invitation is received (success flag and request id).</summary>
        public event System.Action<bool, uint>? ChatInvitationResult;

        /// <summary>Gets a value indicating whether the friend list was loaded from the server.</summary>
        public bool IsInitialized { get; private set; }

        /// <summary>Gets the maximum number of letters the server allows.</summary>
        public int MaxLetters { get; private set; } = 50;

        /// <summary>Gets a value indicating whether the own player is advertised as online to the friends.</summary>
        public bool IsOnline { get; private set; } = true;

        /// <summary>
        /// Gets a snapshot of the friend list.
        /// </summary>
        /// <returns>The friends, online friends first.</returns>
        public IReadOnlyList<FriendEntry> GetFriends()
        {
            lock (this._lock)
            {
                // Returns a copy, so callers can enumerate it while the list is re-sorted or
                // changed. The order is the one kept by SortFriends.
                return this._friends.ToList();
            }
        }

        /// <summary>
        /// Gets a snapshot of the letter list.
        /// </summary>
        public IReadOnlyList<LetterEntry> GetLetters()
        {
            lock (this._lock)
            {
                return this._letters.ToList();
            }
        }

        /// <summary>Gets the number of unread letters.</summary>
        public int UnreadLetterCount
        {
            get
            {
                lock (this._lock)
                {
                    // Counts under the lock, so the value matches one consistent state of the
                    // list.
                    return this._letters.Count(l => !l.IsRead);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the given name is a friend.
        /// </summary>
        public bool IsFriend(string name)
        {
            lock (this._lock)
            {
                // Names are compared ignoring case everywhere in this class, so 'Abc' and 'ABC'
                // are the same friend.
                return this._friends.Exists(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Initializes the friend list and the maximum letter count.
        /// </summary>
        public void Initialize(IEnumerable<FriendEntry> friends, int maxLetters)
        {
            lock (this._lock)
            {
                this._friends.Clear();
                this._friends.AddRange(friends);
                this.SortFriends();
                // Letters are not taken from the input here; they are added one by one through
                // AddLetter.
                this._letters.Clear();
                // A count of zero or less keeps the previous maximum, which starts at 50.
                this.MaxLetters = maxLetters > 0 ? maxLetters : this.MaxLetters;
                this.IsInitialized = true;
                this.IsOnline = true;
            }

            this._logger.LogDebug("Messenger initialized: {Count} friends, {Max} letters max.", this._friends.Count, this.MaxLetters);
            this.FriendListChanged?.Invoke();
            this.LettersChanged?.Invoke();
        }

        /// <summary>
        /// Adds a single friend or updates its server ID.
        /// </summary>
        public void AddOrUpdateFriend(string name, byte serverId)
        {
            // Blank names are ignored and raise no event.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            lock (this._lock)
            {
                // An existing entry is updated instead of a new one being added, so a name appears
                // at most once.
                var friend = this._friends.Find(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));
                if (friend is null)
                {
                    this._friends.Add(new FriendEntry { Name = name, ServerId = serverId });
                }
                else
                {
                    friend.ServerId = serverId;
                }

                // Re-sort after every change, because the online state decides the position.
                this.SortFriends();
            }

            this.FriendListChanged?.Invoke();
        }

        /// <summary>
        /// Updates the online state of a friend.
        /// </summary>
        /// <param name="name">The character name of the friend.</param>
        /// <param name="serverId">The server ID the friend is connected to, or 0xFF if offline.</param>
        public void UpdateFriendServer(string name, byte serverId)
        {
            bool changed = false;
            bool cameOnline = false;
            lock (this._lock)
            {
                // Names not in the list are ignored. No entry is created for them and no event is
                // raised.
                var friend = this._friends.Find(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));
                // An unchanged server ID raises nothing.
                if (friend is not null && friend.ServerId != serverId)
                {
                    // a friend that was offline and now has a server ID: came online
                    cameOnline = !friend.IsOnline && serverId != FriendEntry.OfflineServerId;
                    // Assign only after cameOnline was computed, because IsOnline still reads the
                    // old server ID there.
                    friend.ServerId = serverId;
                    this.SortFriends();
                    changed = true;
                }
            }

            if (changed)
            {
                this.FriendListChanged?.Invoke();
            }

            if (cameOnline)
            {
                this.FriendCameOnline?.Invoke(name);
            }
        }

        /// <summary>
        /// Removes a friend from the local list (after the server deleted it).
        /// </summary>
        public void RemoveFriend(string name)
        {
            int removed;
            lock (this._lock)
            {
                removed = this._friends.RemoveAll(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));
            }

            if (removed > 0)
            {
                this.FriendListChanged?.Invoke();
            }
        }

        /// <summary>
        /// Marks the own server state.
        /// </summary>
        public void SetOwnOnlineState(bool online)
        {
            // The friend-list event is raised even when the value did not change.
            this.IsOnline = online;
            this.FriendListChanged?.Invoke();
        }

        /// <summary>
        /// Online friends come first, then names ignoring case. For example, offline 'Ann', online
        /// 'Zed' and online 'bob' sort as 'bob', 'Zed', 'Ann'.
        /// </summary>
        private void SortFriends() =>
            this._friends.Sort((a, b) => a.IsOnline != b.IsOnline
                ? (a.IsOnline ? -1 : 1)
                : string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Adds a letter to the list, replacing one with the same index; the list is kept sorted by descending index.
        /// </summary>
        /// <param name="letter">The letter entry.</param>
        /// <param name="isNew">True if the letter was received unsolicited (new incoming letter).</param>
        public void AddLetter(LetterEntry letter, bool isNew)
        {
            lock (this._lock)
            {
                // Removing any letter with the same index first makes this a replace, so each
                // index appears at most once.
                this._letters.RemoveAll(l => l.Index == letter.Index);
                this._letters.Add(letter);
                // Highest index first.
                this._letters.Sort((a, b) => b.Index.CompareTo(a.Index));
            }

            this.LettersChanged?.Invoke();
            // NewLetterReceived follows LettersChanged, so its handlers already see the letter in
            // the list.
            if (isNew)
            {
                this.NewLetterReceived?.Invoke(letter);
            }
        }

        /// <summary>
        /// Sets the full text of a letter (letter text packet, response to request).
        /// </summary>
        /// <param name="index">The letter index.</param>
        /// <param name="message">The letter text.</param>
        public void SetLetterText(ushort index, string message)
        {
            LetterEntry? letter;
            lock (this._lock)
            {
                letter = this._letters.Find(l => l.Index == index);
                if (letter is not null)
                {
                    letter.Message = message;
                    // Receiving the text counts as reading the letter.
                    letter.IsRead = true;
                }
            }

            // Text for an index not in the list is only logged; no event is raised.
            if (letter is null)
            {
                this._logger.LogDebug("Letter text for unknown index {Index}.", index);
                return;
            }

            this.LettersChanged?.Invoke();
            this.LetterOpened?.Invoke(letter);
        }

        /// <summary>
        /// Removes a letter (after the server deleted it). Indexes of newer letters shift down by one.
        /// </summary>
        public void RemoveLetter(ushort index)
        {
            int removed;
            lock (this._lock)
            {
                removed = this._letters.RemoveAll(l => l.Index == index);
                // Indexes are shifted only when a letter was actually removed. An unknown index
                // changes nothing.
                if (removed > 0)
                {
                    // letter indexes of the newer letters are shifted down by one
                    foreach (var letter in this._letters)
                    {
                        // With indexes 5, 4, 3, 2, removing 3 leaves 5, 4, 2, which become 4, 3,
                        // 2. The descending order is unchanged, so no re-sort is needed.
                        if (letter.Index > index)
                        {
                            letter.Index--;
                        }
                    }
                }
            }

            if (removed > 0)
            {
                this.LettersChanged?.Invoke();
            }
        }

        /// <summary>
        /// Raises the letter-send result event.
        /// </summary>
        public void RaiseLetterSendResult(byte result)
        {
            this.LetterSendResult?.Invoke(result);
        }

        /// <summary>
        /// Raises the friend-request event.
        /// </summary>
        public void RaiseFriendRequest(string requester)
        {
            this.FriendRequestReceived?.Invoke(requester);
        }

        /// <summary>
        /// Raises the chat-room event.
        /// </summary>
        public void RaiseChatRoomOpened(ChatRoomInvite invite)
        {
            this.ChatRoomOpened?.Invoke(invite);
        }

        /// <summary>
        /// Raises the chat-invitation-result event.
        /// </summary>
        public void RaiseChatInvitationResult(bool success, uint requestId)
        {
            this.ChatInvitationResult?.Invoke(success, requestId);
        }

        /// <summary>
        /// Resets all state (e.g. when leaving the world).
        /// </summary>
        public void Reset()
        {
            lock (this._lock)
            {
                // MaxLetters is kept, while IsOnline goes back to true as after Initialize.
                this._friends.Clear();
                this._letters.Clear();
                this.IsInitialized = false;
                this.IsOnline = true;
            }

            this.FriendListChanged?.Invoke();
            this.LettersChanged?.Invoke();
        }
    }
}
