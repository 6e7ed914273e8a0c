/*
 * Checks friend requests, blocking, invite links and reports against the one server that
 * ServerFixture starts for the "server" collection. Each test signs up fresh accounts whose
 * handles come from a shared counter, so tests never reuse an account. Calls such as
 * RequestFriend, AcceptFriend and Block return at once, and the test awaits Pending before
 * checking their result. The other account sees the change only after its own Sync.
 */
namespace SybeTor.Tests;

[Collection("server")]
public sealed class FriendTests(ServerFixture server)
{
    [Fact]
    public async Task FriendRequestFoundByHandleIsAcceptedByTheOther()
    {
        var kim = await server.SignUp("김");
        var lee = await server.SignUp("이");
        // Lookup takes a handle prefixed with "@" and gives null when no account has that handle.
        var found = await kim.Lookup("@" + lee.Me!.Handle);
        Assert.Equal(lee.Session!.MeId, found!.Id);
        Assert.Null(await kim.Lookup("@nobody_here"));

        kim.RequestFriend(found.Id);
        await kim.Pending;
        Assert.Equal(FriendState.Outgoing, kim.FriendStateOf(found.Id));
        // The incoming request reaches the other account only through this Sync.
        await lee.Sync();
        Assert.Equal("김", Assert.Single(lee.IncomingRequests()).DisplayName);

        lee.AcceptFriend(kim.Session!.MeId);
        await lee.Pending;
        await kim.Sync();
        Assert.Equal("이", Assert.Single(kim.FriendAccounts()).DisplayName);
        Assert.Equal(FriendState.Accepted, lee.FriendStateOf(kim.Session.MeId));
        Assert.Empty(lee.IncomingRequests());
    }

    [Fact]
    public async Task BlockStopsRequestsAndMessagesUntilLifted()
    {
        var kim = await server.SignUp("김");
        var lee = await server.SignUp("이");
        var kimId = kim.Session!.MeId;
        var leeId = lee.Session!.MeId;
        // The chat is opened before the block so that the later send goes to an existing room.
        var room = await kim.OpenChat(leeId);
        kim.Block(leeId);
        await kim.Pending;
        Assert.True(kim.IsBlocked(leeId));
        Assert.Equal("이", Assert.Single(kim.BlockedAccounts()).DisplayName);

        lee.RequestFriend(kimId);
        await lee.Pending;
        // A refused request sets Notice and leaves no friend state behind.
        Assert.Equal("친구 요청을 보낼 수 없습니다.", lee.Notice);
        Assert.Null(lee.FriendStateOf(kimId));
        // While the block holds, sending into the room gives a non-null result.
        Assert.NotNull(await lee.SendMessage(room!, MessageKind.Text, "안녕"));

        kim.Unblock(leeId);
        await kim.Pending;
        lee.RequestFriend(kimId);
        await lee.Pending;
        // Once the block is lifted, the same request that was refused before now succeeds.
        Assert.Equal(FriendState.Outgoing, lee.FriendStateOf(kimId));
    }

    [Fact]
    public async Task InviteLinkMakesFriendsAndOpensTheChatUntilRotated()
    {
        var kim = await server.SignUp("김");
        var lee = await server.SignUp("이");
        var park = await server.SignUp("박");
        var link = await kim.InviteUrl();
        // Asking twice gives the same link until RotateInvite is called.
        Assert.Equal(link, await kim.InviteUrl());

        await lee.FollowInvite(link!);
        // FollowInvite sets InviteFollow, which identifies the conversation that was opened with
        // the inviter.
        var room = lee.Conversation(lee.InviteFollow!);
        Assert.Equal("김", lee.ConversationTitle(room!));
        Assert.Equal("김", Assert.Single(lee.FriendAccounts()).DisplayName);
        lee.ClearInviteFollow();
        Assert.Null(lee.InviteFollow);

        var rotated = await kim.RotateInvite();
        Assert.StartsWith("ttalk://invite/", rotated);
        Assert.NotEqual(link, rotated);
        // Once the link is rotated, the old link fails: InviteFollow stays null and Notice
        // explains why.
        await park.FollowInvite(link!);
        Assert.Null(park.InviteFollow);
        Assert.Equal("초대 링크가 만료되었습니다.", park.Notice);
    }

    [Fact]
    public async Task ReportIsKeptByTheService()
    {
        var kim = await server.SignUp();
        var lee = await server.SignUp();
        var leeId = lee.Session!.MeId;
        // A null result means the report was accepted.
        Assert.Null(await kim.SubmitReport(leeId, null, "기타", "광고를 보냅니다"));
        // Reports is shared by every test on the server, so this looks for a matching line instead
        // of a single entry.
        Assert.Contains(ChatServer.Server.Reports, line => line.Contains(leeId) && line.Contains("광고를 보냅니다"));
    }
}
