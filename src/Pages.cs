/*
 * Builds the app's secondary screens as plain WinUI element trees: conversation info, a user
 * profile, the user's own profile, settings, password change, block list, account deletion and
 * invite link. Each public method reads the current state from a ChatStore once, lays the controls
 * into a panel from Page, and wraps the panel with Ui.Scroll. Button handlers call store methods
 * or the navigation callbacks the caller passes in, such as back, openUser or openRoom. Most
 * labels and toggle states reflect the store at build time, so a screen shows new state only when
 * it is built again.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SybeTor;

internal static class Pages
{
    /// <summary>
    /// Returns a single centered, muted heading shown when no conversation is selected.
    /// </summary>
    public static UIElement Placeholder()
    {
        var text = Ui.Text("대화를 선택하세요.", 20, true);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Foreground = Ui.Muted;
        return text;
    }

    public static UIElement Info(
        ChatStore store,
        string conversationId,
        Action back,
        Action<string> openUser,
        Action leave,
        XamlRoot root)
    {
        // An unknown id still yields a page with a working back button and title, but none of the
        // conversation controls.
        var conversation = store.Conversation(conversationId);
        var panel = Page("대화 정보", back);
        if (conversation is null) return Ui.Scroll(panel);
        panel.Children.Add(Ui.Text(store.ConversationTitle(conversation), 22));
        if (store.IsOfficial(conversation)) panel.Children.Add(Ui.Caption("공식"));
        var other = store.OtherAccount(conversation);
        // The property pattern matches only a non-null official account that refuses user
        // messages, so a null OtherAccount adds no caption.
        if (other is { Kind: AccountKind.Official, AcceptsUserMessages: false })
            panel.Children.Add(Ui.Caption("이 서비스는 메시지를 받지 않습니다."));

        // Renaming is offered only to the owner of a group; the text box starts with the stored
        // title and is sent as-is when the button is clicked.
        if (conversation.Kind == ConversationKind.Group && store.IsOwner(conversation))
        {
            var title = Ui.Box("방 이름", "");
            title.Text = conversation.Title;
            var rename = Ui.Quiet("이름 저장");
            rename.Click += (_, _) => store.Rename(conversationId, title.Text);
            panel.Children.Add(title);
            panel.Children.Add(rename);
        }

        var pin = Ui.Quiet(conversation.Pinned ? "고정 해제" : "고정");
        // The new value is the inverse of Pinned as read from the conversation object captured
        // when the page was built.
        pin.Click += (_, _) => store.SetPinned(conversationId, !conversation.Pinned);
        var mute = Ui.Quiet(conversation.Muted ? "알림 켜기" : "알림 끄기");
        mute.Click += (_, _) => store.SetMuted(conversationId, !conversation.Muted);
        panel.Children.Add(pin);
        panel.Children.Add(mute);

        panel.Children.Add(Ui.Text("참여자", 16));
        foreach (var member in store.ActiveMembers(conversation))
        {
            var account = store.Account(member.UserId);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var name = Ui.Quiet(account?.DisplayName ?? "알 수 없음");
            // Each row's handlers capture this per-iteration copy, so every button acts on its own
            // member's id.
            string userId = member.UserId;
            name.Click += (_, _) => openUser(userId);
            row.Children.Add(name);
            if (account?.Kind == AccountKind.Official) row.Children.Add(Ui.Caption("공식"));
            // A kick button appears only for the group owner and never on the signed-in user's own
            // row; with no session, MeId is null and no row is excluded.
            if (store.IsOwner(conversation) && conversation.Kind == ConversationKind.Group && userId != store.Session?.MeId)
            {
                var kick = Ui.Quiet("내보내기");
                kick.Click += (_, _) => store.Kick(conversationId, userId);
                row.Children.Add(kick);
            }
            panel.Children.Add(row);
        }

        // Invite buttons appear only while the group has fewer than 20 active members; for
        // example, 19 members shows them and 20 hides them.
        if (conversation.Kind == ConversationKind.Group && store.IsOwner(conversation)
            && store.ActiveMembers(conversation).Count < 20)
        {
            // The set of current member ids filters friends, so only friends not already in the
            // group get an invite button.
            var members = store.ActiveMembers(conversation).Select(item => item.UserId).ToHashSet();
            foreach (var account in store.FriendAccounts().Where(item => !members.Contains(item.Id)))
            {
                var invite = Ui.Quiet($"{account.DisplayName} 초대");
                string id = account.Id;
                invite.Click += (_, _) => store.Invite(conversationId, id);
                panel.Children.Add(invite);
            }
        }

        // Leaving is offered for any group and for one-to-one chats with non-official accounts, so
        // a one-to-one official conversation has no leave button.
        if (conversation.Kind == ConversationKind.Group || !store.IsOfficial(conversation))
        {
            var leaveButton = Ui.Quiet("나가기");
            leaveButton.Foreground = Ui.Danger;
            leaveButton.Click += async (_, _) =>
            {
                // When root is null, the dialog is skipped and leave runs at once; a declined
                // dialog returns before leave.
                if (root is not null && !await Dialogs.Confirm(root, "대화방에서 나갈까요?", "나가기")) return;
                leave();
            };
            panel.Children.Add(leaveButton);
        }

        var clear = Ui.Quiet("대화 내용 지우기");
        clear.Click += (_, _) => store.ClearMessages(conversationId);
        panel.Children.Add(clear);

        var officialOther = store.OtherAccount(conversation);
        if (officialOther?.Kind == AccountKind.Official)
        {
            // The switch starts from the stored opt-out state for that official account, and each
            // toggle sends the new IsOn value.
            var opt = new ToggleSwitch
            {
                Header = "공지 받지 않기",
                IsOn = store.IsOptOut(officialOther.Id),
            };
            string officialId = officialOther.Id;
            opt.Toggled += (_, _) => store.SetBroadcastOptOut(officialId, opt.IsOn);
            panel.Children.Add(opt);
        }

        return Ui.Scroll(panel);
    }

    /// <summary>
    /// Shows an account's profile with chat, friendship, block and report actions, and shows only
    /// the header fields when the account is the signed-in user.
    /// </summary>
    public static UIElement Profile(ChatStore store, string userId, Action back, Func<string, Task> openRoom, XamlRoot? root)
    {
        var account = store.Account(userId);
        var panel = Page(account?.DisplayName ?? "프로필", back);
        if (account is null) return Ui.Scroll(panel);

        panel.Children.Add(Ui.Avatar(account.DisplayName, 64));
        panel.Children.Add(Ui.Text(account.DisplayName, 22));
        if (!string.IsNullOrEmpty(account.Handle)) panel.Children.Add(Ui.Caption("@" + account.Handle));
        if (account.Kind == AccountKind.Official) panel.Children.Add(Ui.Caption("공식"));
        if (account.Kind == AccountKind.Official && !account.AcceptsUserMessages)
            panel.Children.Add(Ui.Caption("이 서비스는 메시지를 받지 않습니다."));
        // Viewing your own profile stops here, so no chat, friend, block or report controls are
        // added.
        if (account.Id == store.Session?.MeId) return Ui.Scroll(panel);

        var chat = Ui.Primary("대화");
        chat.Click += async (_, _) =>
        {
            // A null id from OpenChat means no room is opened.
            var conversationId = await store.OpenChat(account.Id);
            if (conversationId is not null) await openRoom(conversationId);
        };
        panel.Children.Add(chat);

        // The buttons depend on the friendship state: a pending outgoing request shows a caption,
        // and an incoming one shows accept and reject.
        switch (store.FriendStateOf(account.Id))
        {
            case FriendState.Outgoing:
                panel.Children.Add(Ui.Caption("요청함"));
                break;
            case FriendState.Incoming:
                var accept = Ui.Quiet("수락");
                accept.Click += (_, _) => store.AcceptFriend(account.Id);
                var reject = Ui.Quiet("거절");
                reject.Click += (_, _) => store.RejectFriend(account.Id);
                panel.Children.Add(accept);
                panel.Children.Add(reject);
                break;
            // The guard limits unfriending to user accounts; an accepted state on another kind of
            // account falls through to the default case and adds nothing.
            case FriendState.Accepted when account.Kind == AccountKind.User:
                var remove = Ui.Quiet("친구 삭제");
                remove.Click += (_, _) => store.Unfriend(account.Id);
                panel.Children.Add(remove);
                break;
            // Null means there is no relationship; a request button is added only for a user
            // account that is not blocked.
            case null:
                if (account.Kind == AccountKind.User && account.Id != store.Session?.MeId && !store.IsBlocked(account.Id))
                {
                    var request = Ui.Quiet("친구 요청");
                    request.Click += (_, _) => store.RequestFriend(account.Id);
                    panel.Children.Add(request);
                }
                break;
            default:
                break;
        }
        if (account.Id != store.Session?.MeId)
        {
            var block = Ui.Quiet(store.IsBlocked(account.Id) ? "차단 해제" : "차단");
            // The handler checks IsBlocked again at click time instead of using the label's state,
            // so it picks block or unblock from the store's current value.
            block.Click += (_, _) =>
            {
                if (store.IsBlocked(account.Id)) store.Unblock(account.Id);
                else store.Block(account.Id);
            };
            panel.Children.Add(block);

            var report = Ui.Quiet("신고");
            report.Click += async (_, _) =>
            {
                // Without a XamlRoot, the report dialog cannot be shown and the click does
                // nothing.
                if (root is not null)
                    await Dialogs.Report(root, store, new ReportDraft(account.Id, null));
            };
            panel.Children.Add(report);
        }
        return Ui.Scroll(panel);
    }

    /// <summary>
    /// Edits the signed-in user's display name, handle and photo, and goes back only after a save
    /// that succeeds and leaves no notice.
    /// </summary>
    public static UIElement Me(ChatStore store, Action back)
    {
        var account = store.Me;
        var name = Ui.Box("닉네임", "");
        name.Text = account?.DisplayName ?? "";
        var handle = Ui.Box("아이디", "");
        handle.Text = account?.Handle ?? "";
        // The handle box is locked once HandleChanged is true; with no account, the comparison
        // with true is false and the box stays enabled.
        handle.IsEnabled = account?.HandleChanged != true;
        // Holds the picked JPEG bytes and stays null until a pick returns data, so save sends null
        // when no new photo was chosen.
        byte[]? photo = null;
        var error = Ui.Error(null);
        var pick = Ui.Quiet("사진");
        pick.Click += async (_, _) =>
        {
            // Asks for a picked JPEG, passing 512 and the main window's handle for the picker.
            photo = await Pictures.PickJpeg(WinRT.Interop.WindowNative.GetWindowHandle(App.Main), 512);
            if (photo is not null) pick.Content = "사진을 골랐습니다";
        };
        var save = Ui.Primary("저장");
        save.Click += async (_, _) =>
        {
            // Disabling the button during the await keeps a second click from starting another
            // save while the first is pending.
            save.IsEnabled = false;
            var failure = await store.SaveMe(name.Text, handle.Text, photo);
            save.IsEnabled = true;
            // Each known error maps to a message; any other value, including null, maps to null.
            Ui.SetError(error, failure switch
            {
                ProfileSaveError.Display => "이름을 확인해 주세요.",
                ProfileSaveError.Handle => "영문 소문자, 숫자, 밑줄. 3–20자.",
                ProfileSaveError.Taken => "이미 사용 중입니다.",
                _ => null,
            });
            // A non-empty store.Notice after a save without failure keeps the user on this page.
            if (failure is null && string.IsNullOrEmpty(store.Notice)) back();
        };
        var panel = Page("내 프로필", back);
        panel.Children.Add(name);
        panel.Children.Add(handle);
        if (account?.HandleChanged == true) panel.Children.Add(Ui.Caption("아이디는 한 번만 바꿀 수 있습니다."));
        panel.Children.Add(pick);
        panel.Children.Add(error);
        panel.Children.Add(save);
        return Ui.Scroll(panel);
    }

    public static UIElement Settings(ChatStore store, Action back, Action blocked, Action password,
        Action delete, XamlRoot? root)
    {
        var panel = Page("설정", back);
        panel.Children.Add(Ui.Text("알림", 16));
        // Each switch sends only its own named argument to SetNotifications.
        panel.Children.Add(Switch("전체 알림", store.NotificationsEnabled, value => store.SetNotifications(enabled: value)));
        var preview = Switch("미리보기", store.NotificationPreview, value => store.SetNotifications(preview: value));
        // Preview and sound are greyed out when notifications are off at build time; turning the
        // master switch on does not enable them until the page is rebuilt.
        preview.IsEnabled = store.NotificationsEnabled;
        var sound = Switch("소리", store.NotificationSound, value => store.SetNotifications(sound: value));
        sound.IsEnabled = store.NotificationsEnabled;
        panel.Children.Add(preview);
        panel.Children.Add(sound);
        var blocks = Ui.Quiet("차단 목록");
        blocks.Click += (_, _) => blocked();
        var changePassword = Ui.Quiet("비밀번호");
        changePassword.Click += (_, _) => password();
        var logout = Ui.Quiet("로그아웃");
        logout.Foreground = Ui.Danger;
        logout.Click += async (_, _) =>
        {
            // Logout needs both a XamlRoot and a confirmed dialog; without a root, the click does
            // nothing.
            if (root is null || !await Dialogs.Confirm(root, "로그아웃할까요?", "로그아웃")) return;
            store.Logout();
        };
        var erase = Ui.Quiet("계정 삭제");
        erase.Click += (_, _) => delete();
        panel.Children.Add(blocks);
        panel.Children.Add(changePassword);
        panel.Children.Add(logout);
        panel.Children.Add(erase);
        panel.Children.Add(Ui.Caption("버전 " + AppVersion()));
        return Ui.Scroll(panel);
    }

    public static UIElement Password(ChatStore store, Action back)
    {
        var current = Ui.Secret("현재 비밀번호");
        var next = Ui.Secret("새 비밀번호");
        var confirm = Ui.Secret("새 비밀번호 확인");
        var info = Ui.Caption("");
        var error = Ui.Error(null);
        var save = Ui.Primary("변경");
        save.Click += async (_, _) =>
        {
            // Both checks run locally in this order, mismatch first and then the strength rule,
            // and either one stops the request before it reaches the store.
            if (next.Password != confirm.Password)
            {
                Ui.SetError(error, "비밀번호가 서로 다릅니다.");
                return;
            }
            if (!ChatRules.IsValidPassword(next.Password))
            {
                Ui.SetError(error, "8자 이상, 영문과 숫자를 포함합니다.");
                return;
            }
            save.IsEnabled = false;
            var failure = await store.ChangePassword(current.Password, next.Password);
            save.IsEnabled = true;
            // A non-null result from ChangePassword is shown as the error message; success clears
            // the error and all three boxes.
            if (failure is not null) Ui.SetError(error, failure);
            else
            {
                Ui.SetError(error, null);
                info.Text = "비밀번호를 바꿨습니다.";
                current.Password = "";
                next.Password = "";
                confirm.Password = "";
            }
        };
        var panel = Page("비밀번호", back);
        panel.Children.Add(current);
        panel.Children.Add(next);
        panel.Children.Add(confirm);
        panel.Children.Add(Ui.Caption("8자 이상, 영문과 숫자."));
        panel.Children.Add(info);
        panel.Children.Add(error);
        panel.Children.Add(save);
        return Ui.Scroll(panel);
    }

    public static UIElement Blocked(ChatStore store, Action back)
    {
        var panel = Page("차단 목록", back);
        var items = store.BlockedAccounts();
        // An empty list shows a caption in place of rows.
        if (items.Count == 0) panel.Children.Add(Ui.Caption("차단한 계정이 없습니다."));
        foreach (var account in items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(Ui.Text(account.DisplayName, 14));
            var release = Ui.Quiet("해제");
            string id = account.Id;
            release.Click += (_, _) => store.Unblock(id);
            row.Children.Add(release);
            panel.Children.Add(row);
        }
        return Ui.Scroll(panel);
    }

    public static UIElement Delete(ChatStore store, Action back)
    {
        var phrase = Ui.Box("확인", "삭제");
        var confirm = Ui.Primary("계정 삭제");
        confirm.Click += (_, _) =>
        {
            // Deletion proceeds only when the box text exactly equals the same literal passed to
            // Ui.Box, with no trimming or case change.
            if (phrase.Text != "삭제") return;
            store.DeleteAccount();
        };
        var panel = Page("계정 삭제", back);
        panel.Children.Add(Ui.Text("프로필과 대화 참여 정보가 삭제됩니다.", 14, true));
        panel.Children.Add(Ui.Text("상대에게는 이름이 \"알 수 없음\"으로 보입니다.", 14, true));
        panel.Children.Add(Ui.Text("아이디는 30일 동안 다시 사용할 수 없습니다.", 14, true));
        panel.Children.Add(phrase);
        panel.Children.Add(confirm);
        return Ui.Scroll(panel);
    }

    public static UIElement Invite(ChatStore store, Action back)
    {
        // The link caption, the copy button and the captured url share state between the copy
        // handler, the refresh handler and the initial load.
        var link = Ui.Caption("링크를 가져오는 중");
        var copy = Ui.Primary("복사");
        copy.IsEnabled = false;
        string? url = null;
        copy.Click += (_, _) =>
        {
            // Copy is disabled while url is null, and this check covers a click that reaches the
            // handler anyway.
            if (url is null) return;
            var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(url);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
            link.Text = "복사했습니다.";
        };
        var refresh = Ui.Quiet("새로 만들기");
        refresh.Click += async (_, _) =>
        {
            // A new link replaces the current one; a null result shows the failure text and
            // disables copy.
            url = await store.RotateInvite();
            link.Text = url ?? "링크를 만들지 못했습니다.";
            copy.IsEnabled = url is not null;
        };
        var panel = Page("초대 링크", back);
        panel.Children.Add(link);
        panel.Children.Add(copy);
        panel.Children.Add(refresh);
        // The load is started without awaiting it, so the page returns at once and Load fills in
        // the link when the store answers.
        _ = Load();
        return Ui.Scroll(panel);
        async Task Load()
        {
            var loaded = await store.InviteUrl();
            // A link rotated while this load was under way is newer: keep it.
            if (url is not null) return;
            url = loaded;
            link.Text = url ?? "링크를 만들지 못했습니다.";
            copy.IsEnabled = url is not null;
        }
    }

    /// <summary>
    /// Gives every page the same layout, a back button wired to the callback, and a title, all in a
    /// padded column capped at 560 wide.
    /// </summary>
    private static StackPanel Page(string title, Action back)
    {
        var panel = new StackPanel { Spacing = 10, Padding = new Thickness(28), MaxWidth = 560 };
        var backButton = Ui.Quiet("뒤로");
        backButton.Click += (_, _) => back();
        panel.Children.Add(backButton);
        panel.Children.Add(Ui.Text(title, 24));
        return panel;
    }

    private static string AppVersion()
        => typeof(Pages).Assembly.GetName().Version is { } version ? version.ToString(3) : "0.1.2";

    private static ToggleSwitch Switch(string header, bool on, Action<bool> changed)
    {
        var toggle = new ToggleSwitch { Header = header, IsOn = on };
        // The callback reads IsOn after the change, so it receives the new state.
        toggle.Toggled += (_, _) => changed(toggle.IsOn);
        return toggle;
    }
}
