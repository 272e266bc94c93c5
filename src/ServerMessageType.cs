/// <summary>
/// The server's reply: the first byte of its message.
/// </summary>
public enum ServerMessageType : byte
{
    CheckVersion,
    Login,
    FailedRequest,
    GetFreeCoin,
    GetFriendInfo,
    FriendshipOffer,
    FriendshipAccept,
    RemoveFriend,
    UpdateUser,
    GetUserInfo,
    GetLeaderboard,
    FindUserByName
}
