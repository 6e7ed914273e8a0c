/*
 * Checks conversations end to end with several signed-up stores: direct messages and unread
 * counts, group ownership and the twenty-member cap, list order and flags, per-message deletion,
 * and official-account broadcasts. Each change one store makes is seen by another only after that
 * store calls Sync, and calls that return nothing are followed by awaiting Pending.
 */
using System.Net.Http.Json;

namespace SybeTor.Tests;

[Collection("server")]
public sealed class ConversationTests(ServerFixture server)
{
    [Fact]
    public async Task DirectChatCarriesAMessageEachWayAndLoadRoomClearsTheUnreadCount()
    {
        var kim = await server.SignUp("김");
        var lee = await server.SignUp("이");
        var arrived = new List<ChatMessage>();
        // Collects every message the Arrived event reports to lee, so the bodies can be checked
        // after Sync.
        lee.Arrived += arrived.AddRange;
        var room = (await kim.OpenChat(lee.Session!.MeId))!;
        // Opening the same pair again must give the same room, not a new one.
        Assert.Equal(room, await kim.OpenChat(lee.Session.MeId));
        Assert.Null(await kim.SendMessage(room, MessageKind.Text, "안녕"));
        Assert.Null(await kim.SendMessage(room, MessageKind.Image, "", [0xFF, 0xD8, 0xFF]));

        await lee.Sync();
        var conversation = lee.Conversation(room)!;
        Assert.Equal("김", lee.ConversationTitle(conversation));
        // Both messages from kim are unread for lee until the room is loaded.
        Assert.Equal(2, lee.UnreadCount(conversation));
        Assert.Equal(["안녕", ""], arrived.Select(item => item.Body));
        var photo = lee.LastVisibleMessage(room)!;
        Assert.Equal("사진", ChatStore.PreviewText(photo));
        Assert.Equal([0xFF, 0xD8, 0xFF], photo.Photo);

        lee.LoadRoom(room);
        await lee.Pending;
        Assert.Equal(0, lee.UnreadCount(lee.Conversation(room)!));
        Assert.Null(await lee.SendMessage(room, MessageKind.Text, "반가워", replyToId: photo.Id));
        await kim.Sync();
        // Only lee's reply counts as unread for kim; kim's own messages do not.
        Assert.Equal(1, kim.UnreadCount(kim.Conversation(room)!));
        Assert.Equal(photo.Id, kim.LastVisibleMessage(room)!.ReplyToId);
    }

    [Fact]
    public async Task GroupIsMadeRenamedKickedAndInvitedUpToTwenty()
    {
        var owner = await server.SignUp("방장");
        var people = new List<ChatStore>();
        for (var i = 0; i < 20; i++) people.Add(await server.SignUp($"회원{i}"));
        var ids = people.Select(item => item.Session!.MeId).ToList();
        // Twenty others plus the owner make twenty-one, one over the cap, so no group is made and
        // the refusal text lands in Notice.
        Assert.Null(await owner.OpenGroup(ids, "큰 방"));
        Assert.Equal("인원을 확인해 주세요.", owner.Notice);

        var room = (await owner.OpenGroup(ids[..2], ""))!;
        var group = owner.Conversation(room)!;
        // With an empty title the group shows member names in the order given.
        Assert.Equal("회원0, 회원1", owner.ConversationTitle(group));
        Assert.Equal("회원1, 회원0", owner.SuggestedGroupTitle([ids[1], ids[0]]));
        Assert.True(owner.IsOwner(group));
        people[0].Rename(room, "남의 방");
        await people[0].Pending;
        Assert.Equal("방장만 할 수 있습니다.", people[0].Notice);
        owner.Rename(room, "모임");
        owner.Kick(room, ids[1]);
        await owner.Pending;
        Assert.Equal("모임", owner.ConversationTitle(owner.Conversation(room)!));
        await people[1].Sync();
        Assert.Null(people[1].Conversation(room));

        foreach (var id in ids[2..]) owner.Invite(room, id);
        await owner.Pending;
        // Owner, ids[0] and the eighteen invited make exactly twenty active members after the
        // kick.
        Assert.Equal(20, owner.ActiveMembers(owner.Conversation(room)!).Count);
        // Bringing back the kicked member would make twenty-one, so the cap refuses it.
        owner.Invite(room, ids[1]);
        await owner.Pending;
        Assert.Equal("그룹은 20명까지입니다.", owner.Notice);

        people[0].LeaveGroup(room);
        await people[0].Pending;
        Assert.Null(people[0].Conversation(room));
    }

    [Fact]
    public async Task PinMuteHideClearAndLeaveShapeTheList()
    {
        var me = await server.SignUp("나");
        var first = await server.SignUp("가");
        var second = await server.SignUp("다");
        var older = (await me.OpenChat(first.Session!.MeId))!;
        var newer = (await me.OpenChat(second.Session!.MeId))!;
        await first.SendMessage(older, MessageKind.Text, "하나");
        await second.SendMessage(newer, MessageKind.Sticker, "😀");
        await me.Sync();
        // With no pins, the room with the most recent message comes first.
        Assert.Equal([newer, older], me.SortedList().Take(2).Select(item => item.Id));
        Assert.Equal("이모티콘", ChatStore.PreviewText(me.LastVisibleMessage(newer)!));

        me.SetPinned(older, true);
        me.SetMuted(newer, true);
        await me.Pending;
        Assert.Equal([older, newer], me.SortedList().Take(2).Select(item => item.Id));
        var muted = me.Conversation(newer)!;
        // A muted room counts no unread messages but still shows a dot; an unmuted one shows the
        // count and no dot.
        Assert.Equal((0, true), (me.UnreadCount(muted), me.ShowsUnreadDot(muted)));
        var loud = me.Conversation(older)!;
        Assert.Equal((1, false), (me.UnreadCount(loud), me.ShowsUnreadDot(loud)));

        me.HideFromList(newer);
        await me.Pending;
        Assert.DoesNotContain(me.SortedList(), item => item.Id == newer);
        await second.SendMessage(newer, MessageKind.Text, "또");
        await me.Sync();
        // A hidden room comes back once a message newer than the hide arrives.
        Assert.Contains(me.SortedList(), item => item.Id == newer);

        me.ClearMessages(older);
        await me.Pending;
        Assert.Null(me.LastVisibleMessage(older));
        await first.Sync();
        // Clearing empties the room only for the one who cleared it.
        Assert.Equal("하나", first.LastVisibleMessage(older)!.Body);

        // Leaving a direct chat hides and clears it, and opening it again returns the same room
        // id.
        me.LeaveGroup(newer);
        await me.Pending;
        Assert.DoesNotContain(me.SortedList(), item => item.Id == newer);
        Assert.Empty(me.Messages(newer));
        Assert.Equal(newer, await me.OpenChat(second.Session.MeId));
        Assert.Contains(me.SortedList(), item => item.Id == newer);
    }

    [Fact]
    public async Task MessageIsDeletedForMeOrForEveryone()
    {
        var kim = await server.SignUp("김");
        var lee = await server.SignUp("이");
        var room = (await kim.OpenChat(lee.Session!.MeId))!;
        await kim.SendMessage(room, MessageKind.Text, "첫째");
        await kim.SendMessage(room, MessageKind.Text, "둘째");
        await lee.Sync();
        var (first, second) = (lee.Messages(room)[0], lee.Messages(room)[1]);
        // Only the sender may delete a message for everyone.
        Assert.False(lee.CanDeleteForEveryone(first.Id));
        Assert.True(kim.CanDeleteForEveryone(first.Id));

        lee.HideForMe(second.Id);
        await lee.Pending;
        Assert.Equal([first.Id], lee.Messages(room).Select(item => item.Id));
        // Hiding for lee leaves kim's copy of the room untouched.
        Assert.Equal(2, kim.Messages(room).Count);

        kim.DeleteForEveryone(first.Id);
        await kim.Pending;
        Assert.False(kim.CanDeleteForEveryone(first.Id));
        await lee.Sync();
        Assert.Equal("삭제된 메시지입니다.", ChatStore.PreviewText(lee.LastVisibleMessage(room)!));
    }

    [Fact]
    public async Task BroadcastReachesFollowersThatHaveNotOptedOut()
    {
        var reader = await server.SignUp();
        var quiet = await server.SignUp();
        // Right after sign-up the only official in the list is T Talk, with its greeting as the
        // last message.
        var official = reader.SortedList().Single(reader.IsOfficial);
        var ttalk = reader.OtherAccount(official)!;
        Assert.Equal("T Talk에 오신 것을 환영합니다.", reader.LastVisibleMessage(official.Id)!.Body);
        // T Talk takes no messages from users, so sending returns an error and sets Notice.
        Assert.NotNull(await reader.SendMessage(official.Id, MessageKind.Text, "안녕"));
        Assert.Equal("이 계정은 메시지를 받지 않습니다.", reader.Notice);

        var help = await reader.Lookup("ttalk_help");
        Assert.Null(await reader.SendMessage((await reader.OpenChat(help!.Id))!, MessageKind.Text, "문의"));
        // Opening a chat with the help account adds it as a second followed official.
        Assert.Equal(2, reader.FollowedOfficials().Count);

        quiet.SetBroadcastOptOut(ttalk.Id, true);
        await quiet.Pending;
        Assert.True(quiet.IsOptOut(ttalk.Id));
        using var http = new HttpClient { BaseAddress = new Uri(server.Url) };
        (await http.PostAsJsonAsync("stub/broadcast", new { handle = "ttalk", text = "공지" })).EnsureSuccessStatusCode();
        await reader.Sync();
        await quiet.Sync();
        Assert.Equal("공지", reader.LastVisibleMessage(official.Id)!.Body);
        // The opted-out follower still has the greeting as the latest message, so the broadcast
        // skipped it.
        Assert.Equal("T Talk에 오신 것을 환영합니다.", quiet.LastVisibleMessage(quiet.SortedList().Single(quiet.IsOfficial).Id)!.Body);
    }
}
