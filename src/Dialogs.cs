/*
 * Builds the app's modal ContentDialogs for chat actions: a yes/no confirmation, a report form, a
 * new-chat picker, a per-message action menu and its delete choice. Each method creates its
 * controls and wires handlers that read and write local variables captured by closures, then
 * awaits ShowAsync until the dialog closes. Data work goes through ChatStore. Message hides itself
 * before opening Delete or Report, because a XamlRoot can show only one ContentDialog at a time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SybeTor;

internal static class Dialogs
{
    /// <summary>
    /// Returns true only for the primary button. Because Close is the default button, Enter, Escape
    /// and the cancel button all give false.
    /// </summary>
    public static async Task<bool> Confirm(XamlRoot root, string title, string confirm)
    {
        var dialog = new ContentDialog
        {
            Title = title, PrimaryButtonText = confirm, CloseButtonText = "취소",
            DefaultButton = ContentDialogButton.Close, XamlRoot = root,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    public static async Task Report(XamlRoot root, ChatStore store, ReportDraft draft)
    {
        string[] reasons = ["스팸", "사칭", "혐오", "기타"];
        // Holds the reason of the checked radio and stays null until one is checked. The shared
        // GroupName keeps only one radio checked at a time.
        string? picked = null;
        var note = Ui.Box("내용", "");
        note.Visibility = Visibility.Collapsed;
        var error = Ui.Error();
        var panel = new StackPanel { Spacing = 8 };
        foreach (var reason in reasons)
        {
            var radio = new RadioButton { Content = reason, GroupName = "report" };
            radio.Checked += (_, _) =>
            {
                picked = reason;
                // The note box is shown only for the 기타 reason. Collapsing it does not clear its
                // text, and SubmitReport receives note.Text whatever reason is picked.
                note.Visibility = reason == "기타" ? Visibility.Visible : Visibility.Collapsed;
            };
            panel.Children.Add(radio);
        }
        panel.Children.Add(note);
        panel.Children.Add(error);
        var dialog = new ContentDialog
        {
            Title = "신고", Content = panel, PrimaryButtonText = "보내기",
            CloseButtonText = "취소", XamlRoot = root,
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            if (picked is null || (picked == "기타" && string.IsNullOrWhiteSpace(note.Text)))
            {
                // Cancelling keeps the dialog open so the user can fix the input and press the
                // button again.
                args.Cancel = true;
                Ui.SetError(error, picked is null ? "사유를 고르세요." : "내용을 입력하세요.");
                return;
            }
            // The deferral holds the close decision until the awaited submit returns, so setting
            // Cancel after the await still keeps the dialog open.
            var deferral = args.GetDeferral();
            // A null result means success; otherwise the returned string is shown as the error.
            var failure = await store.SubmitReport(draft.UserId, draft.MessageId, picked, note.Text);
            if (failure is not null)
            {
                args.Cancel = true;
                Ui.SetError(error, failure);
            }
            else store.Note("신고를 접수했습니다.");
            deferral.Complete();
        };
        await dialog.ShowAsync();
    }

    public static async Task NewChat(XamlRoot root, ChatStore store, Func<string, Task> openRoom)
    {
        var query = Ui.Box("아이디", "");
        var result = new StackPanel { Spacing = 8 };
        var title = Ui.Box("방 이름", "");
        var selected = new List<string>();
        // titleEdited stops suggestions once the user has typed a title. applyingTitle marks the
        // code's own writes so that TextChanged does not count them as user edits.
        var titleEdited = false;
        var applyingTitle = false;
        title.TextChanged += (_, _) => { if (!applyingTitle) titleEdited = true; };
        void Regroup()
        {
            // A title the user has typed is never overwritten by a suggestion.
            if (titleEdited) return;
            applyingTitle = true;
            title.Text = store.SuggestedGroupTitle(selected);
            applyingTitle = false;
        }
        // 이미 아는 사람은 아이디 없이 고른다.
        var friends = new StackPanel { Spacing = 4 };
        foreach (var account in store.FriendAccounts())
        {
            var choice = new CheckBox { Content = account.DisplayName };
            // The Contains check keeps each id in the list only once.
            choice.Checked += (_, _) => { if (!selected.Contains(account.Id)) selected.Add(account.Id); Regroup(); };
            choice.Unchecked += (_, _) => { selected.Remove(account.Id); Regroup(); };
            friends.Children.Add(choice);
        }
        var find = Ui.Quiet("찾기");
        find.Click += async (_, _) =>
        {
            // Each search first clears the previous result.
            result.Children.Clear();
            var account = await store.Lookup(query.Text);
            // An unknown id and the user's own id both get the same not-found caption.
            if (account is null || account.Id == store.Session?.MeId)
            {
                result.Children.Add(Ui.Caption("사용자를 찾을 수 없습니다."));
                return;
            }
            result.Children.Add(Ui.Text(account.DisplayName, 16));
            // An empty handle gives an empty caption rather than a bare "@".
            result.Children.Add(Ui.Caption(string.IsNullOrEmpty(account.Handle) ? "" : "@" + account.Handle));
            if (account.Kind == AccountKind.Official) result.Children.Add(Ui.Caption("공식"));
            var message = Ui.Primary("대화");
            message.Click += async (_, _) =>
            {
                var room = await store.OpenChat(account.Id);
                if (room is not null) await openRoom(room);
            };
            result.Children.Add(message);
            // A friend request is offered only to ordinary users with no friend state who are not
            // blocked.
            if (account.Kind == AccountKind.User && store.FriendStateOf(account.Id) is null && !store.IsBlocked(account.Id))
            {
                var add = Ui.Quiet("친구 요청");
                add.Click += (_, _) => store.RequestFriend(account.Id);
                result.Children.Add(add);
            }
        };
        var group = Ui.Primary("그룹 만들기");
        group.Click += async (_, _) =>
        {
            // 나를 합치면 20명을 넘는다.
            if (selected.Count == 0 || selected.Count + 1 > 20)
            {
                result.Children.Clear();
                result.Children.Add(Ui.Caption("인원을 확인해 주세요."));
                return;
            }
            // ToList passes a new list, so checkboxes changed while the group is opening do not
            // alter the ids being sent.
            var room = await store.OpenGroup(selected.ToList(), title.Text);
            if (room is not null) await openRoom(room);
        };
        var content = new StackPanel { Spacing = 10, MinWidth = 360 };
        content.Children.Add(query);
        content.Children.Add(find);
        content.Children.Add(result);
        content.Children.Add(Ui.Caption("친구를 고르면 그룹 대화가 됩니다."));
        content.Children.Add(friends);
        content.Children.Add(title);
        content.Children.Add(group);
        var dialog = new ContentDialog
        {
            Title = "새 대화",
            Content = new ScrollViewer { Content = content, MaxHeight = 480 },
            CloseButtonText = "닫기",
            XamlRoot = root,
        };
        await dialog.ShowAsync();
    }

    public static async Task Message(XamlRoot root, ChatStore store, ChatMessage message, Action replied)
    {
        var mine = message.SenderId == store.Session?.MeId;
        var copy = new Button { Content = "복사", HorizontalAlignment = HorizontalAlignment.Stretch };
        var reply = new Button { Content = "답장", HorizontalAlignment = HorizontalAlignment.Stretch };
        var delete = new Button { Content = "삭제", HorizontalAlignment = HorizontalAlignment.Stretch };
        var report = new Button { Content = "신고", HorizontalAlignment = HorizontalAlignment.Stretch };
        var actions = new StackPanel { Spacing = 4 };
        // Reply is hidden for revoked messages and stickers, copy for stickers, and delete and
        // report for revoked messages. Report is also hidden for the user's own messages.
        if (message.Kind is not (MessageKind.Revoke or MessageKind.Sticker)) actions.Children.Add(reply);
        if (message.Kind != MessageKind.Sticker) actions.Children.Add(copy);
        if (message.Kind != MessageKind.Revoke) actions.Children.Add(delete);
        if (!mine && message.Kind != MessageKind.Revoke) actions.Children.Add(report);
        var dialog = new ContentDialog { Title = "메시지", Content = actions, CloseButtonText = "닫기", XamlRoot = root };
        copy.Click += (_, _) =>
        {
            var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
            // An image with no caption copies a placeholder word instead of an empty string.
            data.SetText(message.Kind == MessageKind.Image && string.IsNullOrWhiteSpace(message.Body) ? "사진" : message.Body);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
            dialog.Hide();
        };
        reply.Click += (_, _) => { replied(); dialog.Hide(); };
        // The menu is hidden before the next dialog is shown, because only one ContentDialog may
        // be open at a time.
        delete.Click += async (_, _) => { dialog.Hide(); await Delete(root, store, message); };
        report.Click += async (_, _) => { dialog.Hide(); await Dialogs.Report(root, store, new ReportDraft(message.SenderId, message.Id)); };
        await dialog.ShowAsync();
    }

    static async Task Delete(XamlRoot root, ChatStore store, ChatMessage message)
    {
        var actions = new StackPanel { Spacing = 8 };
        var mineOnly = new Button { Content = "나에게만 삭제", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Delete for everyone is enabled only when the store allows it for this message. Delete
        // for me is always offered.
        var everyone = new Button { Content = "모두에게 삭제", HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = store.CanDeleteForEveryone(message.Id) };
        actions.Children.Add(mineOnly);
        actions.Children.Add(everyone);
        var dialog = new ContentDialog { Title = "삭제", Content = actions, CloseButtonText = "취소", XamlRoot = root };
        mineOnly.Click += (_, _) => { store.HideForMe(message.Id); dialog.Hide(); };
        everyone.Click += (_, _) => { store.DeleteForEveryone(message.Id); dialog.Hide(); };
        await dialog.ShowAsync();
    }
}
