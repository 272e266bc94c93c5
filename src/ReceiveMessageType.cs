/// <summary>
/// A client's request: the first byte of its message.
/// </summary>
public enum ReceiveMessageType : byte
{
    CheckVersion,
    Login,
    GetFreeCoin,
    GetFriendInfo,
    FriendshipOffer,
    FriendshipAccept,
    FriendshipReject,
    RemoveFriend,
    UpdateUser,
    GetUserInfo,
    GetLeaderboard,
    ChangeServer,
    SendFeedback,
    FindUserByName
}
