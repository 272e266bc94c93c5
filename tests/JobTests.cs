/*
 * Drives the running server end to end, with one scenario per test. Each test takes clients from
 * the shared ServerFixture, sends requests and checks both the replies and what the databases then
 * hold. Guest() yields a logged-in guest whose User the test can read and edit. Request returns a
 * Reply or null. Send returns nothing, and a null Receive(5) is asserted wherever the server must
 * stay silent. A Reply is read field by field in the order the server wrote it, so each Expect is
 * followed by Byte, Int, Long, String or User calls that match that message's layout. The tests
 * share one server and its database files, so they make fresh guests and random logins, and put
 * changed global state back in finally.
 */
using System;
using System.Reflection;
using Xunit;

/// <summary>
/// One test a job of ../shared/jobs.md, through the running server over UDP.
/// </summary>
[Collection("Server")]
public class JobTests
{
    readonly ServerFixture server;

    /// <summary>
    /// xUnit gives every class in the "Server" collection the same ServerFixture and runs those
    /// classes one at a time, so these tests and the rule tests share one server and its files.
    /// </summary>
    public JobTests(ServerFixture server)
    {
        this.server = server;
    }

    [Fact]
    public void StartAndStopKeepsUsersFeedbackAndLeaderboards()
    {
        Client client = server.Guest();
        client.Send(ReceiveMessageType.SendFeedback, 4, "Kept");
        client.User.Stats.KillCount = 3;
        // The server answers neither message. The null Receive(5) checks that before the test
        // reads the databases directly.
        client.Send(ReceiveMessageType.UpdateUser, client.User.Serialize());
        Assert.Null(client.Receive(5));
        long feedbacks = FeedbacksDatabase.Count;

        // Closing and reopening the databases, as a restart would, means the asserts below can
        // only pass on what reached the files.
        server.Databases.Destroy();
        server.Databases.Awake();

        Assert.Equal(client.User.Nickname, UsersDatabase.FindUser(client.User.ID).Nickname);
        Assert.Equal(feedbacks, FeedbacksDatabase.Count);
        // The feedback is the last record, at index count - 1, because the count was read after it
        // was sent.
        Assert.Equal("Kept", FeedbacksDatabase.GetFeedback((int)feedbacks - 1).Message);
        // A KillCount of 3 in the update shows up as a rating of 3 on the all-time and daily
        // boards.
        Assert.Equal(3, LeaderboardsDatabase.AllTimeLeaderboard.GetRatting(client.User.ID));
        Assert.Equal(3, LeaderboardsDatabase.DailyLeaderboard.GetRatting(client.User.ID));
    }

    [Fact]
    public void VersionCheckLetsInOnlyTheServersVersion()
    {
        long someone = server.Guest().User.ID;
        // A bare client that has not passed CheckVersion. The next asserts show that its requests
        // go unanswered until it sends the server's version.
        Client client = new Client(server.Runner);
        // Version 7 is refused with a 0 byte and the client stays locked out. Version 0, the value
        // the finally below restores, is accepted with 1.
        Assert.Equal(0, client.Request(ReceiveMessageType.CheckVersion, 7).Expect(ServerMessageType.CheckVersion).Byte());
        Assert.Null(client.Request(ReceiveMessageType.GetFriendInfo, someone));
        Assert.Equal(1, client.Request(ReceiveMessageType.CheckVersion, 0).Expect(ServerMessageType.CheckVersion).Byte());
        Assert.Equal(someone, client.Request(ReceiveMessageType.GetFriendInfo, someone).Expect(ServerMessageType.GetFriendInfo).Long());

        // ChangeVersion moves the server off 0. The private _version field is read by reflection
        // so that the new value can be sent.
        FieldInfo version = typeof(Server).GetField("_version", BindingFlags.Instance | BindingFlags.NonPublic);
        server.Server.ChangeVersion();
        try
        {
            // After the change, a client sending 0 is refused and one sending the current value is
            // accepted.
            Assert.Equal(0, new Client(server.Runner).Request(ReceiveMessageType.CheckVersion, 0).Expect(ServerMessageType.CheckVersion).Byte());
            Assert.Equal(1, new Client(server.Runner).Request(ReceiveMessageType.CheckVersion, version.GetValue(server.Server)).Expect(ServerMessageType.CheckVersion).Byte());
        }
        finally
        {
            // Restored in finally, even if an assert failed, so that later tests whose clients
            // send 0 are not locked out.
            version.SetValue(server.Server, 0);
        }
    }

    [Fact]
    public void GuestLoginCreatesAGuestInTheClientsCountry()
    {
        // The asserts fix a guest's shape: provider Guest, login "guest", a password of "p_" plus
        // 20 letters or digits, a nickname of "Guest_" plus 8, and country NL in this test setup.
        UserData guest = server.Guest().User;
        Assert.Equal(ProviderType.Guest, guest.Provider);
        Assert.Equal("guest", guest.Login);
        Assert.Matches("^p_[0-9A-Za-z]{20}$", guest.Password);
        Assert.Matches("^Guest_[0-9A-Za-z]{8}$", guest.Nickname);
        Assert.Equal(CountryCode.NL, guest.CountryCode);
        // The generated password is the one stored, which is what an Auto login later checks.
        Assert.Equal(guest.Password, UsersDatabase.FindUser(guest.ID).Password);

        string url = Environment.GetEnvironmentVariable("IPWHOIS_URL");
        // IPWHOIS_URL is pointed at a service the fixture starts, and under it a new guest must
        // get CountryCode.Unknown. The old value is put back in finally.
        Environment.SetEnvironmentVariable("IPWHOIS_URL", server.StartIpwhois());
        try
        {
            Assert.Equal(CountryCode.Unknown, server.Guest().User.CountryCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable("IPWHOIS_URL", url);
        }
    }

    [Fact]
    public void AutoLoginNeedsTheRightPassword()
    {
        Client guest = server.Guest();
        guest.Disconnect();
        // The guest has disconnected, and a fresh connection logs in as it by ID and password with
        // provider Auto.
        Client client = server.Connect();
        // A wrong password gives FailedRequest, whose single byte is FailedMessage.WrongPassword.
        Assert.Equal(FailedMessage.WrongPassword, (FailedMessage)client.Request(ReceiveMessageType.Login, ProviderType.Auto, guest.User.ID, "wrong").Expect(ServerMessageType.FailedRequest).Byte());
        Assert.Equal(guest.User.Nickname, client.Request(ReceiveMessageType.Login, ProviderType.Auto, guest.User.ID, guest.User.Password).Expect(ServerMessageType.Login).User().Nickname);
        // The same user can log in again on another connection while the first is still connected.
        Assert.Equal(guest.User.ID, server.Connect().Request(ReceiveMessageType.Login, ProviderType.Auto, guest.User.ID, guest.User.Password).Expect(ServerMessageType.Login).User().ID);
    }

    [Fact]
    public void RegisterTurnsTheGuestIntoALoginUserOnce()
    {
        // A random suffix keeps the login unused, since the users file persists between runs and
        // CheckLogin refuses a taken login.
        string login = "reg" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Client client = server.Guest();
        // Register sends the guest's own ID, a nickname, a login and a password. The reply keeps
        // the guest's ID and changes its provider to Login.
        UserData user = client.Request(ReceiveMessageType.Login, ProviderType.Register, client.User.ID, "Hero", login, "secret").Expect(ServerMessageType.Login).User();
        Assert.Equal((client.User.ID, ProviderType.Login, "Hero", login, "secret"), (user.ID, user.Provider, user.Nickname, user.Login, user.Password));
        Assert.Equal(login, UsersDatabase.FindUser(user.ID).Login);

        Client other = server.Guest();
        // A second guest registering a login that is already taken gets RepeatedLogin.
        Assert.Equal(FailedMessage.RepeatedLogin, (FailedMessage)other.Request(ReceiveMessageType.Login, ProviderType.Register, other.User.ID, "Copy", login, "x").Expect(ServerMessageType.FailedRequest).Byte());
        // Registering under another user's ID, here client's rather than other's, gets no answer
        // at all, not even a failure.
        other.Send(ReceiveMessageType.Login, ProviderType.Register, client.User.ID, "Copy", login + "x", "x");
        Assert.Null(other.Receive(5));
        // A 31-character nickname is kept as its first 30.
        Assert.Equal(new string('Я', 30), other.Request(ReceiveMessageType.Login, ProviderType.Register, other.User.ID, new string('Я', 31), login + "y", "x").Expect(ServerMessageType.Login).User().Nickname);
    }

    [Fact]
    public void LoginFromAGuestRemovesTheGuest()
    {
        string login = "log" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Client owner = server.Guest();
        owner.Request(ReceiveMessageType.Login, ProviderType.Register, owner.User.ID, "Owner", login, "pass");
        // The login now belongs to a user who is not connected.
        owner.Disconnect();

        Client client = server.Guest();
        // A KillCount of 1 puts the guest on the leaderboards, so the board check below can show
        // that it was taken off again.
        client.User.Stats.KillCount = 1;
        client.Send(ReceiveMessageType.UpdateUser, client.User.Serialize());
        // A login by name with a wrong password gives WrongLogin, where the Auto login gives
        // WrongPassword.
        Assert.Equal(FailedMessage.WrongLogin, (FailedMessage)client.Request(ReceiveMessageType.Login, ProviderType.Login, login, "wrong").Expect(ServerMessageType.FailedRequest).Byte());
        // Logging in as the owner from a guest connection returns the owner's ID and deletes the
        // guest's record.
        Assert.Equal(owner.User.ID, client.Request(ReceiveMessageType.Login, ProviderType.Login, login, "pass").Expect(ServerMessageType.Login).User().ID);
        Assert.Null(UsersDatabase.FindUser(client.User.ID));

        Reply board = client.Request(ReceiveMessageType.GetLeaderboard, LeaderboardType.AllTime).Expect(ServerMessageType.GetLeaderboard);
        board.Byte();
        // This Long skips eight bytes, which hold the asker's rank and rating; the leaderboard
        // test reads them as two ints. The int after them is the count of entries.
        board.Long();
        for (int count = board.Int(); count > 0; count--)
        {
            // Each entry is an ID, a rating, a nickname and a country byte, and none of them may
            // be the removed guest.
            Assert.NotEqual(client.User.ID, board.Long());
            board.Int();
            board.String();
            board.Byte();
        }
    }

    [Theory]
    [InlineData(ProviderType.Facebook, "fb")]
    [InlineData(ProviderType.Google, "google")]
    public void SocialLoginTakesTheGuestFirstAndBringsTheUserBackLater(ProviderType provider, string prefix)
    {
        // A fresh social ID for each run. The stored login is the provider prefix, "fb" or
        // "google", followed by this ID.
        string id = Guid.NewGuid().ToString("N").Substring(0, 12);
        Client first = server.Guest();
        // The first social login from a guest keeps the guest's ID and takes on the social login
        // and the nickname sent.
        UserData user = first.Request(ReceiveMessageType.Login, provider, id, "Social").Expect(ServerMessageType.Login).User();
        Assert.Equal((first.User.ID, provider, prefix + id, "Social"), (user.ID, user.Provider, user.Login, user.Nickname));
        first.Disconnect();

        Client later = server.Guest();
        // The same social ID sent from another guest brings back the first user, and that guest's
        // record is deleted.
        Assert.Equal(first.User.ID, later.Request(ReceiveMessageType.Login, provider, id, "Other").Expect(ServerMessageType.Login).User().ID);
        Assert.Null(UsersDatabase.FindUser(later.User.ID));
    }

    [Fact]
    public void FreeCoinsAtMostOnceAnHour()
    {
        Client client = server.Guest();
        Client other = server.Guest();
        // Asking for another user's coins from a different connection gets no reply.
        other.Send(ReceiveMessageType.GetFreeCoin, client.User.ID);
        Assert.Null(other.Receive(5));
        // The first request gives 10 coins. The second, made at once, still shows 10, and the
        // stored user holds 10, so the coins were added once.
        Assert.Equal(10, client.Request(ReceiveMessageType.GetFreeCoin, client.User.ID).Expect(ServerMessageType.GetFreeCoin).User().Coin);
        Assert.Equal(10, client.Request(ReceiveMessageType.GetFreeCoin, client.User.ID).Expect(ServerMessageType.GetFreeCoin).User().Coin);
        Assert.Equal(10, UsersDatabase.FindUser(client.User.ID).Coin);
    }

    [Fact]
    public void FriendInfoAndUserInfoShowTheSceneAfterChangeServer()
    {
        Client friend = server.Guest();
        // ChangeServer gets no reply. It records the scene name that friend info and user info
        // then report.
        friend.Send(ReceiveMessageType.ChangeServer, "Arena");
        Client client = server.Guest();

        Reply info = client.Request(ReceiveMessageType.GetFriendInfo, friend.User.ID).Expect(ServerMessageType.GetFriendInfo);
        // Friend info carries the ID, the nickname, an int (0 here), an online byte (1), the scene
        // name and the country byte.
        Assert.Equal((friend.User.ID, friend.User.Nickname, 0, 1, "Arena", CountryCode.NL), (info.Long(), info.String(), info.Int(), info.Byte(), info.String(), (CountryCode)info.Byte()));

        Reply userInfo = client.Request(ReceiveMessageType.GetUserInfo, friend.User.ID).Expect(ServerMessageType.GetUserInfo);
        Assert.Equal((1, "Arena"), (userInfo.Byte(), userInfo.String()));
        UserData user = userInfo.User();
        // User info sends login and password as empty strings, while the stored user keeps its
        // password.
        Assert.Equal((friend.User.Nickname, "", ""), (user.Nickname, user.Login, user.Password));
        Assert.Equal(friend.User.Password, UsersDatabase.FindUser(friend.User.ID).Password);
    }

    [Fact]
    public void FriendshipOfferAcceptRejectAndRemove()
    {
        Client a = server.Guest(), b = server.Guest(), c = server.Guest();
        // c is neither side of this offer, so it is ignored and b gets nothing.
        c.Send(ReceiveMessageType.FriendshipOffer, a.User.ID, b.User.ID);
        Assert.Null(b.Receive(5));
        a.Send(ReceiveMessageType.FriendshipOffer, a.User.ID, b.User.ID);
        Assert.Equal(a.User.ID, b.Receive().Expect(ServerMessageType.FriendshipOffer).Long());
        // A pending offer is stored in the receiver's friends list as the sender's ID negated.
        Assert.Equal(new[] { -a.User.ID }, UsersDatabase.FindUser(b.User.ID).Friends);
        c.Send(ReceiveMessageType.FriendshipAccept, b.User.ID, a.User.ID);
        Assert.Null(a.Receive(5));

        // Only b, who received the offer, can accept it. Both sides are told, -a becomes a in b's
        // list, and b is added to a's list.
        b.Send(ReceiveMessageType.FriendshipAccept, b.User.ID, a.User.ID);
        Assert.Equal(b.User.ID, a.Receive().Expect(ServerMessageType.FriendshipAccept).Long());
        Assert.Equal(a.User.ID, b.Receive().Expect(ServerMessageType.FriendshipAccept).Long());
        Assert.Equal(new[] { b.User.ID }, UsersDatabase.FindUser(a.User.ID).Friends);
        Assert.Equal(new[] { a.User.ID }, UsersDatabase.FindUser(b.User.ID).Friends);

        c.Send(ReceiveMessageType.FriendshipOffer, c.User.ID, a.User.ID);
        a.Receive().Expect(ServerMessageType.FriendshipOffer);
        // Only a, who received c's offer, can reject it. b's attempt leaves -c in a's list; a's
        // attempt removes it. Neither gets a reply.
        b.Send(ReceiveMessageType.FriendshipReject, a.User.ID, c.User.ID);
        Assert.Null(a.Receive(5));
        Assert.Contains(-c.User.ID, UsersDatabase.FindUser(a.User.ID).Friends);
        a.Send(ReceiveMessageType.FriendshipReject, a.User.ID, c.User.ID);
        Assert.Null(a.Receive(5));
        Assert.Equal(new[] { b.User.ID }, UsersDatabase.FindUser(a.User.ID).Friends);

        // A removal sent by a third party is ignored. When a sends it, both sides get RemoveFriend
        // with the other's ID, and both lists become empty.
        c.Send(ReceiveMessageType.RemoveFriend, a.User.ID, b.User.ID);
        Assert.Null(a.Receive(5));
        a.Send(ReceiveMessageType.RemoveFriend, a.User.ID, b.User.ID);
        Assert.Equal(b.User.ID, a.Receive().Expect(ServerMessageType.RemoveFriend).Long());
        Assert.Equal(a.User.ID, b.Receive().Expect(ServerMessageType.RemoveFriend).Long());
        Assert.Empty(UsersDatabase.FindUser(a.User.ID).Friends);
        Assert.Empty(UsersDatabase.FindUser(b.User.ID).Friends);
    }

    [Fact]
    public void FriendsAreToldOfLoginAndDisconnect()
    {
        Client a = server.Guest(), b = server.Guest();
        a.Send(ReceiveMessageType.FriendshipOffer, a.User.ID, b.User.ID);
        b.Request(ReceiveMessageType.FriendshipAccept, b.User.ID, a.User.ID);
        // These two Receive calls take the accept notices, so that the next Receive sees the
        // status update.
        a.Receive();
        b.Receive();

        b.Disconnect();
        // b's disconnect sends a an unasked GetFriendInfo whose online byte is 0. After b logs in
        // on a new connection, the byte is 1.
        Reply offline = a.Receive().Expect(ServerMessageType.GetFriendInfo);
        Assert.Equal((b.User.ID, b.User.Nickname, 0, 0), (offline.Long(), offline.String(), offline.Int(), offline.Byte()));

        server.Connect().Send(ReceiveMessageType.Login, ProviderType.Auto, b.User.ID, b.User.Password);
        Reply online = a.Receive().Expect(ServerMessageType.GetFriendInfo);
        Assert.Equal((b.User.ID, b.User.Nickname, 0, 1), (online.Long(), online.String(), online.Int(), online.Byte()));
    }

    [Fact]
    public void UpdateUserStoresTheUserAndRaisesTheLeaderboards()
    {
        Client client = server.Guest();
        client.User.Level = 4;
        client.User.Stats.KillCount = 6;
        client.Send(ReceiveMessageType.UpdateUser, client.User.Serialize());
        client.User.Stats.KillCount = 8;
        // Two updates in a row: the stored user and every board end with the later KillCount of 8,
        // not a sum.
        client.Send(ReceiveMessageType.UpdateUser, client.User.Serialize());
        Assert.Null(client.Receive(5));
        client.User.Level = 9;
        Client other = server.Guest();
        // An update for client's user sent from another connection is ignored, so level 9 is never
        // stored and the level stays 4.
        other.Send(ReceiveMessageType.UpdateUser, client.User.Serialize());
        Assert.Null(other.Receive(5));

        Assert.Equal(4, UsersDatabase.FindUser(client.User.ID).Level);
        foreach (Leaderboard leaderboard in new[] { LeaderboardsDatabase.DailyLeaderboard, LeaderboardsDatabase.WeeklyLeaderboard, LeaderboardsDatabase.SeasonlyLeaderboard, LeaderboardsDatabase.AllTimeLeaderboard })
            Assert.Equal(8, leaderboard.GetRatting(client.User.ID));
    }

    [Fact]
    public void LeaderboardIsBestFirstWithTheAskersRank()
    {
        Client a = server.Guest(), b = server.Guest();
        // a's second update, 300000, replaces its 100000 and passes b's 150000, so a ranks first.
        foreach ((Client client, int kills) in new[] { (a, 100000), (b, 150000), (a, 300000) })
        {
            client.User.Stats.KillCount = kills;
            client.Send(ReceiveMessageType.UpdateUser, client.User.Serialize());
        }
        Assert.Null(a.Receive(5));

        // The checks run twice, the second time after the databases are closed and reopened, so
        // the boards must come back from disk in the same order.
        for (int restart = 0; restart < 2; restart++)
        {
            foreach (LeaderboardType type in Enum.GetValues(typeof(LeaderboardType)))
            {
                Reply reply = b.Request(ReceiveMessageType.GetLeaderboard, type).Expect(ServerMessageType.GetLeaderboard);
                // The reply starts with the type byte, the asker's rank (b is second) and its
                // rating, then an entry count between 2 and 50.
                Assert.Equal((type, 2, 150000), ((LeaderboardType)reply.Byte(), reply.Int(), reply.Int()));
                Assert.InRange(reply.Int(), 2, 50);
                Assert.Equal((a.User.ID, 300000, a.User.Nickname, CountryCode.NL), (reply.Long(), reply.Int(), reply.String(), (CountryCode)reply.Byte()));
                Assert.Equal((b.User.ID, 150000), (reply.Long(), reply.Int()));
            }
            server.Databases.Destroy();
            server.Databases.Awake();
        }
    }

    [Fact]
    public void FeedbackIsStoredWithTheUserAndDate()
    {
        Client client = server.Guest();
        // Bytes 8-16 of the feedbacks file hold the next feedback ID, read here to learn the ID
        // this feedback will get.
        long id = BitConverter.ToInt64(FeedbacksDatabase.Read(8, 8), 0);
        client.Send(ReceiveMessageType.SendFeedback, 5, "Great game");
        Assert.Null(client.Receive(5));

        FeedbackData feedback = FeedbacksDatabase.FindFeedback(id);
        // Only the date part is compared, because the stored time of day cannot be known in
        // advance.
        Assert.Equal((client.User.ID, 5, "Great game", DateTime.Now.Date), (feedback.UserID, feedback.Star, feedback.Message, feedback.Date.Date));
        Assert.Equal(client.User.Nickname, feedback.User.Nickname);

        client.Send(ReceiveMessageType.SendFeedback, 1, "a" + new string('я', 130));
        Assert.Null(client.Receive(5));
        // A 131-character message is stored as its first 126 characters.
        Assert.Equal("a" + new string('я', 125), FeedbacksDatabase.FindFeedback(id + 1).Message);
    }

    [Fact]
    public void FindUserByNameFindsOthersWithoutLoginAndPassword()
    {
        string name = "Zed" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Client found = server.Guest(), asker = server.Guest();
        found.Request(ReceiveMessageType.Login, ProviderType.Register, found.User.ID, name + "x", name, "pw");
        asker.Request(ReceiveMessageType.Login, ProviderType.Register, asker.User.ID, name + "y", name + "y", "pw");

        // The search text is lowercased to show that the match ignores case. The asker's nickname
        // also holds the text but is left out, so one user comes back, with login and password
        // blanked.
        Reply reply = asker.Request(ReceiveMessageType.FindUserByName, name.ToLower()).Expect(ServerMessageType.FindUserByName);
        Assert.Equal(1, reply.Int());
        UserData user = reply.User();
        Assert.Equal((found.User.ID, "", ""), (user.ID, user.Login, user.Password));
    }

    [Fact]
    public void SendUpdateUserPushesTheUserToItsClient()
    {
        Client client = server.Guest();
        client.User.Coin = 77;
        // Called directly rather than by a request, it pushes the given user, with coin 77, to
        // that user's connected client.
        Server.SendUpdateUser(client.User);
        Assert.Equal(77, client.Receive().Expect(ServerMessageType.UpdateUser).User().Coin);
    }
}
