/*
 * Builds a two-pane chat workspace: a fixed-width sidebar that switches between a searchable
 * conversation list and a friends list, and a detail area that shows one page at a time.
 * Navigation state lives in a few fields (current page, last opened room id, selected user id,
 * cached room view), and every navigation path ends in either OpenRoom or Show, which replace the
 * detail area's single child. Refresh is the entry point for store changes: it rebuilds both
 * sidebar lists and re-renders whichever detail page depends on store data. The list rebuild uses
 * a suppress flag so that refilling the list cannot trigger navigation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SybeTor;

internal sealed class WorkspaceView : UserControl
{
    private readonly ChatStore _store;
    private readonly ListView _chats = new();
    private readonly StackPanel _friends = new() { Spacing = 4, Padding = new Thickness(8) };
    private readonly TextBox _search = new() { PlaceholderText = "검색" };
    private readonly Grid _detail = new();
    private readonly Button _chatTab = new() { Content = "대화", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Button _friendTab = new() { Content = "친구", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Grid _chatPane = new();
    private readonly ScrollViewer _friendPane = new();
    /// <summary>
    /// Cached room view; OpenRoom reuses it when the same conversation is reopened and replaces it
    /// otherwise.
    /// </summary>
    private RoomView? _room;
    private Section _section;
    private Page _page;
    /// <summary>
    /// Last opened conversation id; it stays set while other pages are shown, so the Info page and
    /// list selection can still refer to it.
    /// </summary>
    private string? _roomId;
    /// <summary>
    /// User whose profile the Profile page shows; OpenProfile sets it before showing that page.
    /// </summary>
    private string? _userId;
    /// <summary>
    /// True only while FillChats rebuilds the list, so clearing items and setting SelectedItem do
    /// not call OpenRoom.
    /// </summary>
    private bool _suppress;

    public WorkspaceView(ChatStore store)
    {
        _store = store;
        // Every keystroke in the search box rebuilds the conversation list with the new filter.
        _search.TextChanged += (_, _) => FillChats();
        _chats.SelectionChanged += (_, _) =>
        {
            // The row's Tag carries the conversation id. The empty-state button and message have
            // no string Tag, so selecting them opens nothing.
            if (!_suppress && _chats.SelectedItem is FrameworkElement item && item.Tag is string id)
                OpenRoom(id);
        };
        _chatTab.Click += (_, _) => Select(Section.Chats);
        _friendTab.Click += (_, _) => Select(Section.Friends);
        var tabs = new Grid
        {
            ColumnSpacing = 8,
            Margin = new Thickness(12, 12, 12, 8)
        };
        tabs.ColumnDefinitions.Add(new ColumnDefinition());
        tabs.ColumnDefinitions.Add(new ColumnDefinition());
        tabs.Children.Add(_chatTab);
        Grid.SetColumn(_friendTab, 1);
        tabs.Children.Add(_friendTab);
        var head = new Grid
        {
            ColumnSpacing = 8,
            Margin = new Thickness(12, 0, 12, 8)
        };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(_search);
        var add = new Button { Content = "새 대화", MinHeight = 36 };
        add.Click += async (_, _) =>
        {
            if (XamlRoot == null) return;
            await Dialogs.NewChat(XamlRoot, _store, id =>
            {
                OpenRoom(id);
                return Task.CompletedTask;
            });
        };
        Grid.SetColumn(add, 1);
        head.Children.Add(add);
        var settings = new Button { Content = "설정", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, MinHeight = 44, Margin = new Thickness(8), FontWeight = FontWeights.SemiBold };
        settings.Click += (_, _) => Show(Page.Settings);
        // Sidebar rows from top to bottom: tabs, search bar with new-chat button, the list area
        // (the only star-sized row, so it takes the leftover height), and the settings button.
        var side = new Grid { Width = 300 };
        side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        side.RowDefinitions.Add(new RowDefinition());
        side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        side.Children.Add(tabs);
        Grid.SetRow(head, 1);
        side.Children.Add(head);
        // Both panes sit in the same cell, and Select shows one while collapsing the other.
        var content = new Grid();
        content.Children.Add(_chatPane);
        _friendPane.Content = _friends;
        content.Children.Add(_friendPane);
        Grid.SetRow(content, 2);
        side.Children.Add(content);
        Grid.SetRow(settings, 3);
        side.Children.Add(settings);
        // Three columns: the sidebar sized to its 300 width, a one-pixel divider, and the detail
        // area filling the rest.
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.Children.Add(side);
        var line = new Border { Background = Ui.Line };
        Grid.SetColumn(line, 1);
        layout.Children.Add(line);
        Grid.SetColumn(_detail, 2);
        layout.Children.Add(_detail);
        _chatPane.Children.Add(_chats);
        Content = layout;
        // Sets the tab and page state before Refresh, because Refresh reads _page and may
        // immediately open an invited room.
        Select(Section.Chats);
        Show(Page.Pick);
        Refresh();
    }

    /// <summary>
    /// Null unless the room page is the one on screen, even when _roomId still holds a previous
    /// room.
    /// </summary>
    public string? OpenRoomId => _page == Page.Room ? _roomId : null;

    public void Refresh()
    {
        // A pending invite takes priority: it is cleared first, then opened, and the method
        // returns without rebuilding the friends list in this call.
        var invited = _store.InviteFollow;
        if (invited != null)
        {
            _store.ClearInviteFollow();
            OpenRoom(invited);
            return;
        }
        FillChats();
        FillFriends();
        if (_page == Page.Room) _room?.Refresh();
        // These pages are built from store data, so they are recreated through Show. The room page
        // instead refreshes its existing view, and the other pages are left as they are.
        if (_page is Page.Info or Page.Profile or Page.Blocked) Show(_page);
    }

    private void Select(Section section)
    {
        _section = section;
        // The active tab gets the accent style, and the other tab's style is reset to null (the
        // default).
        _chatTab.Style = section == Section.Chats ? Ui.Accent() : null;
        _friendTab.Style = section == Section.Friends ? Ui.Accent() : null;
        _chatPane.Visibility = section == Section.Chats ? Visibility.Visible : Visibility.Collapsed;
        _friendPane.Visibility = section == Section.Friends ? Visibility.Visible : Visibility.Collapsed;
        // The search box only filters conversations, so it is hidden on the friends tab.
        _search.Visibility = section == Section.Chats ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Always switches the sidebar to the chat tab, then shows the room and rebuilds the list so
    /// the new room's row is selected.
    /// </summary>
    private void OpenRoom(string id)
    {
        _roomId = id;
        _section = Section.Chats;
        Select(Section.Chats);
        // A new RoomView is created only when there is none or its conversation differs; its
        // OpenInfo event leads to the Info page.
        if (_room == null || _room.ConversationId != id)
        {
            _room = new RoomView(_store, id);
            _room.OpenInfo += () => Show(Page.Info);
        }
        _page = Page.Room;
        _detail.Children.Clear();
        _detail.Children.Add(_room);
        _store.LoadRoom(id);
        FillChats();
    }

    /// <summary>
    /// Each case builds its view and hands it callbacks that navigate back through Show or
    /// OpenRoom. A case whose guard fails falls through to the placeholder: for example,
    /// Show(Page.Info) with no _roomId shows the placeholder.
    /// </summary>
    private void Show(Page page)
    {
        _page = page;
        UIElement view = page switch
        {
            Page.Room when _room != null => _room,
            Page.Info when _roomId != null => Pages.Info(_store, _roomId, () => OpenRoom(_roomId), OpenProfile, LeaveOpenRoom, XamlRoot),
            Page.Profile when _userId != null => Pages.Profile(_store, _userId, () => Show(Page.Pick), OpenRoomAsync, XamlRoot),
            Page.Me => Pages.Me(_store, () => Show(Page.Pick)),
            Page.Settings => Pages.Settings(_store, () => Show(Page.Pick), () => Show(Page.Blocked), () => Show(Page.Password), () => Show(Page.Delete), XamlRoot),
            Page.Password => Pages.Password(_store, () => Show(Page.Settings)),
            Page.Blocked => Pages.Blocked(_store, () => Show(Page.Settings)),
            Page.Delete => Pages.Delete(_store, () => Show(Page.Settings)),
            Page.Invite => Pages.Invite(_store, () => Show(Page.Pick)),
            _ => Pages.Placeholder()
        };
        _detail.Children.Clear();
        _detail.Children.Add(view);
    }

    /// <summary>
    /// Clearing both the id and the cached view means a later Info or Room request cannot point at
    /// the room that was left.
    /// </summary>
    private void LeaveOpenRoom()
    {
        if (_roomId != null) _store.LeaveGroup(_roomId);
        _roomId = null;
        _room = null;
        Show(Page.Pick);
    }

    private void OpenProfile(string userId)
    {
        _userId = userId;
        Show(Page.Profile);
    }

    private Task OpenRoomAsync(string id)
    {
        OpenRoom(id);
        return Task.CompletedTask;
    }

    private void FillChats()
    {
        // Applies the store's ordering first and then the search filter, so matching rows keep
        // their sorted order.
        var rows = _store.SortedList().Where(item => _store.Matches(item, _search.Text)).ToList();
        _suppress = true;
        _chats.Items.Clear();
        FrameworkElement? selected = null;
        // With no rows, a blank search shows a start-chat button, while a non-blank search shows
        // the no-match message.
        if (rows.Count == 0)
        {
            var empty = new TextBlock { Text = string.IsNullOrWhiteSpace(_search.Text) ? "" : "해당하는 대화가 없습니다.", Foreground = Ui.Muted, Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap };
            if (string.IsNullOrWhiteSpace(_search.Text))
            {
                var start = Ui.Primary("대화 시작");
                start.HorizontalAlignment = HorizontalAlignment.Center;
                start.Margin = new Thickness(16);
                start.Click += async (_, _) =>
                {
                    if (XamlRoot != null) await Dialogs.NewChat(XamlRoot, _store, id =>
                    {
                        OpenRoom(id);
                        return Task.CompletedTask;
                    });
                };
                _chats.Items.Add(start);
            }
            else _chats.Items.Add(empty);
        }
        foreach (var item in rows)
        {
            var row = ChatRow(item);
            row.Tag = item.Id;
            row.ContextFlyout = Menu(item);
            _chats.Items.Add(row);
            // A row is marked selected only when it is the open room and the room page is visible,
            // so the list shows no selection while a settings or profile page is up.
            if (item.Id == _roomId && _page == Page.Room) selected = row;
        }
        // Assigning SelectedItem raises SelectionChanged; the suppress flag set above keeps that
        // from reopening the room.
        _chats.SelectedItem = selected;
        _suppress = false;
    }

    /// <summary>
    /// A row has three columns: avatar, title with preview, and time with unread marker. The middle
    /// column is star-sized, so long text is trimmed with an ellipsis.
    /// </summary>
    private FrameworkElement ChatRow(Conversation conversation)
    {
        var title = _store.ConversationTitle(conversation);
        var last = _store.LastVisibleMessage(conversation.Id);
        var unread = _store.UnreadCount(conversation);
        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(8, 6, 8, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var avatar = Ui.Avatar(title, 40);
        row.Children.Add(avatar);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 });
        if (_store.IsOfficial(conversation))
        {
            var official = Ui.Caption("공식");
            official.Margin = new Thickness(6, 0, 0, 0);
            official.VerticalAlignment = VerticalAlignment.Center;
            official.TextWrapping = TextWrapping.NoWrap;
            Grid.SetColumn(official, 1);
            top.Children.Add(official);
        }
        text.Children.Add(top);
        var preview = last == null ? "" : ChatStore.PreviewText(last);
        // The muted prefix is added only when there is preview text, so an empty conversation
        // shows nothing.
        if (conversation.Muted && preview.Length > 0) preview = "알림 끔 · " + preview;
        // Splitting on null separators splits on whitespace, and joining with single spaces
        // flattens the preview to one line: "hi\n\n  there" becomes "hi there".
        preview = string.Join(" ", preview.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        var snippet = Ui.Caption(preview);
        snippet.TextWrapping = TextWrapping.NoWrap;
        snippet.TextTrimming = TextTrimming.CharacterEllipsis;
        snippet.MaxLines = 1;
        text.Children.Add(snippet);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        var meta = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        if (last != null) meta.Children.Add(Ui.Caption(ChatTime.List(last.CreatedAt)));
        // A count badge caps at two digits: 7 shows "7" and 150 shows "99+". The smaller dot
        // appears only when the count is zero and the store asks for it.
        if (unread > 0)
        {
            meta.Children.Add(new Border { Background = Ui.Mine, CornerRadius = new CornerRadius(10), Padding = new Thickness(6, 1, 6, 1), Child = new TextBlock { Text = unread > 99 ? "99+" : unread.ToString(), Foreground = Ui.MineText, FontSize = 12 }, HorizontalAlignment = HorizontalAlignment.Right });
        }
        else if (_store.ShowsUnreadDot(conversation))
        {
            meta.Children.Add(new Border { Width = 8, Height = 8, Background = Ui.Mine, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) });
        }
        Grid.SetColumn(meta, 2);
        row.Children.Add(meta);
        return row;
    }

    private MenuFlyout Menu(Conversation conversation)
    {
        var flyout = new MenuFlyout();
        var pin = new MenuFlyoutItem { Text = conversation.Pinned ? "고정 해제" : "고정" };
        // The toggle uses the Pinned and Muted values captured when the menu was built; FillChats
        // builds a fresh menu for every row each time it runs.
        pin.Click += (_, _) => _store.SetPinned(conversation.Id, !conversation.Pinned);
        var mute = new MenuFlyoutItem { Text = "알림" };
        mute.Click += (_, _) => _store.SetMuted(conversation.Id, !conversation.Muted);
        flyout.Items.Add(pin);
        flyout.Items.Add(mute);
        var remove = new MenuFlyoutItem { Text = conversation.Kind == ConversationKind.Group ? "나가기" : _store.IsOfficial(conversation) ? "대화 삭제" : "나가기" };
        remove.Click += async (_, _) =>
        {
            // Official conversations are hidden from the list with no prompt. Others are left
            // after a confirmation, and the prompt is skipped when XamlRoot is null.
            if (_store.IsOfficial(conversation)) _store.HideFromList(conversation.Id);
            else
            {
                if (XamlRoot != null && !await Dialogs.Confirm(XamlRoot, "대화방에서 나갈까요?", "나가기")) return;
                _store.LeaveGroup(conversation.Id);
            }
            // If the affected conversation is the last opened one, the detail area goes back to
            // the pick page.
            if (_roomId == conversation.Id) Show(Page.Pick);
        };
        flyout.Items.Add(remove);
        return flyout;
    }

    private void FillFriends()
    {
        // The whole friends panel is rebuilt on each call, in this order: own name, action
        // buttons, hint, incoming requests, friends, officials.
        _friends.Children.Clear();
        if (_store.Me is { } me)
        {
            var mine = Ui.Quiet(me.DisplayName);
            mine.Click += (_, _) => Show(Page.Me);
            _friends.Children.Add(mine);
        }
        var add = Ui.Quiet("친구 추가");
        add.Click += async (_, _) =>
        {
            if (XamlRoot != null) await Dialogs.NewChat(XamlRoot, _store, id =>
            {
                OpenRoom(id);
                return Task.CompletedTask;
            });
        };
        var link = Ui.Quiet("초대 링크");
        link.Click += (_, _) => Show(Page.Invite);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(add);
        row.Children.Add(link);
        _friends.Children.Add(row);
        var accounts = _store.FriendAccounts();
        var incoming = _store.IncomingRequests();
        var officials = _store.FollowedOfficials();
        // The hint depends only on friends and followed officials, so it can appear above a list
        // of incoming requests.
        if (accounts.Count == 0 && officials.Count == 0) _friends.Children.Add(Ui.Caption("아이디로 대화할 사람을 찾으세요."));
        if (incoming.Count > 0)
        {
            _friends.Children.Add(Ui.Caption("받은 요청"));
            foreach (var account in incoming) _friends.Children.Add(Incoming(account));
        }
        if (accounts.Count > 0)
        {
            // The header includes the friend count, for example "친구 3" for three friends.
            _friends.Children.Add(Ui.Caption($"친구 {accounts.Count}"));
            foreach (var account in accounts) _friends.Children.Add(Person(account));
        }
        if (officials.Count > 0)
        {
            _friends.Children.Add(Ui.Caption("공식 계정"));
            foreach (var account in officials) _friends.Children.Add(Person(account));
        }
    }

    private UIElement Person(Account account)
    {
        // Official accounts get a suffix after their display name, and every person button opens
        // that account's profile page.
        var button = Ui.Quiet(account.Kind == AccountKind.Official ? account.DisplayName + "  공식" : account.DisplayName);
        button.Click += (_, _) => OpenProfile(account.Id);
        return button;
    }

    /// <summary>
    /// Incoming requests reuse the person button, so the requester's profile can be opened before
    /// choosing to accept or reject.
    /// </summary>
    private UIElement Incoming(Account account)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(Person(account));
        var accept = Ui.Quiet("수락");
        accept.Click += (_, _) => _store.AcceptFriend(account.Id);
        var reject = Ui.Quiet("거절");
        reject.Click += (_, _) => _store.RejectFriend(account.Id);
        row.Children.Add(accept);
        row.Children.Add(reject);
        return row;
    }

    /// <summary>
    /// Pick is the default and the fallback after leaving or deleting; Room is the only page whose
    /// view is kept between visits.
    /// </summary>
    private enum Page { Pick, Room, Info, Profile, Me, Settings, Password, Blocked, Delete, Invite }
    /// <summary>
    /// Chats and Friends match the two sidebar tabs.
    /// </summary>
    private enum Section { Chats, Friends }
}
