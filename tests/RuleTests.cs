/*
 * Checks the rules the jobs depend on. The leaderboard's ordering is tested on its own. Through
 * the same shared server, the tests cover the version gate, lookup after a record in the middle is
 * removed, and the refusals of friendship offers.
 */
using System.Linq;
using Xunit;

/// <summary>
/// The rules the jobs rest on.
/// </summary>
[Collection("Server")]
public class RuleTests
{
    readonly ServerFixture server;

    public RuleTests(ServerFixture server)
    {
        this.server = server;
    }

    [Fact]
    public void LeaderboardMovesARisingPlayerUpAndBelowAnEqualOne()
    {
        Leaderboard leaderboard = new Leaderboard();
        leaderboard.AddRatting(1, 5);
        leaderboard.AddRatting(2, 10);
        leaderboard.AddRatting(3, 7);
        // AddRatting adds to the rating already held. Player 1 goes from 5 to 15 and moves above
        // player 2's 10. Each node prints as ID-rating.
        leaderboard.AddRatting(1, 10);
        Assert.Equal(new[] { "1-15", "2-10", "3-7" }, leaderboard.Select(node => node.ToString()));
        leaderboard.AddRatting(3, 1);
        Assert.Equal(new[] { "1-15", "2-10", "3-8" }, leaderboard.Select(node => node.ToString()));
        leaderboard.AddRatting(3, 2);
        // Player 3 reaches 10 with +2, and player 4 enters at 10. Both a player who rises to a tie
        // and a newcomer with a tied rating are placed below those already there.
        leaderboard.AddRatting(4, 10);
        Assert.Equal(new[] { "1-15", "2-10", "3-10", "4-10" }, leaderboard.Select(node => node.ToString()));
    }

    [Fact]
    public void VersionCheckLetsInConnectionsOutOfOrderAndKeepsOutTheRest()
    {
        long someone = server.Guest().User.ID;
        Client[] clients = { new Client(server.Runner), new Client(server.Runner), new Client(server.Runner), new Client(server.Runner) };
        foreach (Client client in clients)
            client.Request(ReceiveMessageType.CheckVersion, 1);
        foreach (int i in new[] { 3, 0, 2 })
            clients[i].Request(ReceiveMessageType.CheckVersion, 0);

        foreach (int i in new[] { 0, 2, 3 })
            Assert.Equal(someone, clients[i].Request(ReceiveMessageType.GetFriendInfo, someone).Expect(ServerMessageType.GetFriendInfo).Long());
        Assert.Null(clients[1].Request(ReceiveMessageType.GetFriendInfo, someone));
    }

    [Fact]
    public void DatabasesFindEveryRecordAfterOneInTheMiddleIsRemoved()
    {
        long[] users = { server.Guest().User.ID, server.Guest().User.ID, server.Guest().User.ID };
        // RemoveUser shifts the later records down one slot. The binary search in GetUserIndex
        // still finds the first and last users and gives null for the removed one.
        UsersDatabase.RemoveUser(users[1]);
        Assert.Equal((users[0], (UserData)null, users[2]), (UsersDatabase.FindUser(users[0]).ID, UsersDatabase.FindUser(users[1]), UsersDatabase.FindUser(users[2]).ID));

        long[] feedbacks = new long[3];
        for (int i = 0; i < 3; i++)
        {
            // Feedback IDs come in turn from GenerateID, the star is the loop index, and then the
            // middle feedback is removed.
            feedbacks[i] = FeedbacksDatabase.GenerateID;
            FeedbacksDatabase.AddFeedback(new FeedbackData().Init(feedbacks[i], users[0], i, "Feedback " + i));
        }
        FeedbacksDatabase.RemoveFeedback(feedbacks[1]);
        Assert.Equal(("Feedback 0", (FeedbackData)null, "Feedback 2"), (FeedbacksDatabase.FindFeedback(feedbacks[0]).Message, FeedbacksDatabase.FindFeedback(feedbacks[1]), FeedbacksDatabase.FindFeedback(feedbacks[2]).Message));
    }

    [Fact]
    public void FriendshipOfferIsRefusedToOneselfTwiceToAFriendAndPastMaxFriendsCount()
    {
        Client a = server.Guest(), b = server.Guest(), full = server.Guest();
        // An offer to oneself and a repeated offer are both dropped. b gets one notice and holds
        // -a once, and a's list stays empty.
        a.Send(ReceiveMessageType.FriendshipOffer, a.User.ID, a.User.ID);
        a.Send(ReceiveMessageType.FriendshipOffer, a.User.ID, b.User.ID);
        a.Send(ReceiveMessageType.FriendshipOffer, a.User.ID, b.User.ID);
        b.Receive();
        Assert.Null(b.Receive(5));
        Assert.Empty(UsersDatabase.FindUser(a.User.ID).Friends);
        Assert.Equal(new[] { -a.User.ID }, UsersDatabase.FindUser(b.User.ID).Friends);

        b.Request(ReceiveMessageType.FriendshipAccept, b.User.ID, a.User.ID);
        a.Receive().Expect(ServerMessageType.FriendshipAccept);
        // Once they are friends, b's offer back to a is dropped and b's list still holds only a.
        b.Send(ReceiveMessageType.FriendshipOffer, b.User.ID, a.User.ID);
        Assert.Null(a.Receive(5));
        Assert.Equal(new[] { a.User.ID }, UsersDatabase.FindUser(b.User.ID).Friends);

        // full gets MaxFriendsCount made-up pending entries written straight to the file. A
        // further offer is then dropped and adds no -a.
        full.User.Friends.AddRange(Enumerable.Range(1, UserData.MaxFriendsCount).Select(i => -1000000L - i));
        UsersDatabase.UpdateUser(full.User);
        a.Send(ReceiveMessageType.FriendshipOffer, a.User.ID, full.User.ID);
        Assert.Null(full.Receive(5));
        Assert.DoesNotContain(-a.User.ID, UsersDatabase.FindUser(full.User.ID).Friends);
    }
}
