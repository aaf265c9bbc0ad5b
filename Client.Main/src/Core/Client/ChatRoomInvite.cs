namespace Client.Main.Core.Client
{
    /// <summary>
    /// Describes a chat room invitation received from another user.
    /// </summary>
    /// <param name="Host">The chat server host to connect to.</param>
    /// <param name="RoomId">The chat room id.</param>
    /// <param name="Token">The request token / security code of the room.</param>
    /// <param name="FriendName">The name of the inviting user.</param>
    public sealed record ChatRoomInvite(string Host, ushort RoomId, uint Token, string FriendName);
}
