/*
 * Shows one conversation from the store's snapshot and sends new messages through the store. The
 * layout has four rows: a header, the scrolling messages, a reply bar shown only while replying,
 * and a bottom row shared by the composer and a closed note, only one of which is visible. Refresh
 * reads the conversation again and rebuilds the bubbles only when a fingerprint of the messages
 * and title changes. Every kind of send goes through Send, which passes the current reply target
 * and, on success, clears the reply and, except for stickers, the text box.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SybeTor;

/// <summary>
/// One conversation: a header with the title and an info button, the messages, and a composer
/// for text, photos and stickers. Tapping a message opens its menu, whose reply starts a reply.
/// </summary>
internal sealed class RoomView : UserControl
{
    /// <summary>
    /// Each emoji is sent as the body of a sticker message and drawn large in its bubble.
    /// </summary>
    static readonly string[] Stickers = ["😀", "😂", "😍", "👍", "🎉", "😢"];
    readonly ChatStore _store;
    readonly TextBlock _title = Ui.Title("", 20);
    readonly StackPanel _messages = new() { Spacing = 8, Padding = new Thickness(16) };
    readonly ScrollViewer _scroll;
    readonly TextBox _text = new() { PlaceholderText = "메시지" };
    readonly TextBlock _replying = Ui.Caption("");
    readonly StackPanel _replyBar = new() { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(16, 0, 16, 0), Visibility = Visibility.Collapsed };
    readonly Grid _composer = new() { ColumnSpacing = 6, Padding = new Thickness(12, 8, 12, 12) };
    readonly TextBlock _closed = Ui.Caption("이 서비스는 메시지를 받지 않습니다.");
    /// <summary>
    /// The id of the message being answered, or null when no reply is under way.
    /// </summary>
    string? _replyTo;
    /// <summary>
    /// Starts empty, so the first Refresh always builds the bubbles.
    /// </summary>
    string _shown = "";

    public RoomView(ChatStore store, string conversationId)
    {
        _store = store;
        ConversationId = conversationId;
        _scroll = Ui.Scroll(_messages);

        var info = Ui.Quiet("정보");
        info.Click += (_, _) => OpenInfo?.Invoke();
        var header = new Grid { Padding = new Thickness(16, 10, 16, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(_title);
        Grid.SetColumn(info, 1);
        header.Children.Add(info);

        var photo = Ui.Quiet("사진");
        photo.Click += async (_, _) =>
        {
            // The text in the box goes with the photo as its caption.
            var picked = await Pictures.PickJpeg(WinRT.Interop.WindowNative.GetWindowHandle(App.Main), 1280);
            // The picture is scaled to at most 1280 pixels on its longer side; a cancelled pick
            // sends nothing.
            if (picked is not null) await Send(MessageKind.Image, _text.Text.Trim(), picked);
        };
        var stickers = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var sticker = new Button { Content = "이모티콘", MinHeight = 36, Flyout = new Flyout { Content = stickers } };
        foreach (var item in Stickers)
        {
            var choice = new Button { Content = item, FontSize = 24 };
            choice.Click += async (_, _) =>
            {
                // The flyout is closed before the send is awaited, so it does not stay open during
                // the request.
                sticker.Flyout.Hide();
                await Send(MessageKind.Sticker, item);
            };
            stickers.Children.Add(choice);
        }
        var send = Ui.Primary("보내기");
        send.HorizontalAlignment = HorizontalAlignment.Right;
        send.Click += async (_, _) => await SendText();
        _text.KeyDown += async (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            // Marked handled so the Enter key goes no further once it has triggered a send.
            e.Handled = true;
            await SendText();
        };
        // Four columns: photo, sticker, the text box stretching over the free width, then send.
        for (var i = 0; i < 4; i++) _composer.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        _composer.Children.Add(photo);
        Grid.SetColumn(sticker, 1);
        _composer.Children.Add(sticker);
        Grid.SetColumn(_text, 2);
        _composer.Children.Add(_text);
        Grid.SetColumn(send, 3);
        _composer.Children.Add(send);

        var cancelReply = Ui.Link("답장 취소");
        cancelReply.Click += (_, _) => Reply(null);
        _replyBar.Children.Add(_replying);
        _replyBar.Children.Add(cancelReply);
        _closed.Margin = new Thickness(16, 8, 16, 12);

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.Children.Add(header);
        Grid.SetRow(_scroll, 1);
        layout.Children.Add(_scroll);
        Grid.SetRow(_replyBar, 2);
        layout.Children.Add(_replyBar);
        Grid.SetRow(_composer, 3);
        layout.Children.Add(_composer);
        // Shares row 3 with the composer; Refresh shows exactly one of the two.
        Grid.SetRow(_closed, 3);
        layout.Children.Add(_closed);
        Content = layout;
        Refresh();
    }

    public string ConversationId { get; }

    public event Action? OpenInfo;

    /// <summary>
    /// The composer is hidden only in a direct chat with an official account that does not accept
    /// user messages. If the conversation is missing, the title is empty and the composer stays
    /// visible.
    /// </summary>
    public void Refresh()
    {
        var conversation = _store.Conversation(ConversationId);
        _title.Text = conversation is null ? "" : _store.ConversationTitle(conversation);
        var closed = conversation is not null && _store.OtherAccount(conversation) is { Kind: AccountKind.Official, AcceptsUserMessages: false };
        _composer.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
        _closed.Visibility = closed ? Visibility.Visible : Visibility.Collapsed;

        // The messages are built again only when they changed, so a poll keeps the scroll place.
        var messages = _store.Messages(ConversationId);
        // Id plus kind, so a revoke changes the fingerprint, with the title appended so a rename
        // also rebuilds; for example "m1Text,m2Revoke" followed by the title.
        var shown = string.Join(",", messages.Select(message => message.Id + message.Kind)) + _title.Text;
        if (shown == _shown) return;
        _shown = shown;
        _messages.Children.Clear();
        foreach (var message in messages) _messages.Children.Add(Bubble(conversation, message));
        // The layout is updated first so that ScrollableHeight includes the new bubbles; the jump
        // to the bottom is made without animation.
        _scroll.UpdateLayout();
        _scroll.ChangeView(null, _scroll.ScrollableHeight, null, true);
    }

    /// <summary>
    /// My messages sit on the right. Sender names appear only for others in groups. A quote appears
    /// only if the quoted message is still in the snapshot. A photo appears only when an image
    /// message carries bytes. A revoked message is a plain caption with no bubble.
    /// </summary>
    UIElement Bubble(Conversation? conversation, ChatMessage message)
    {
        var mine = message.SenderId == _store.Session?.MeId;
        var column = new StackPanel { Spacing = 2, MaxWidth = 420, HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left };
        if (!mine && conversation?.Kind == ConversationKind.Group)
            column.Children.Add(Ui.Caption(_store.Account(message.SenderId)?.DisplayName ?? "알 수 없음"));
        var body = new StackPanel { Spacing = 4 };
        if (message.ReplyToId is { } replyId && _store.Message(replyId) is { } quoted)
            body.Children.Add(Ui.Caption("↪ " + ChatStore.PreviewText(quoted)));
        var foreground = mine ? Ui.MineText : Ui.Ink;
        if (message.Kind == MessageKind.Image && message.Photo is { } photo)
        {
            var bitmap = new BitmapImage();
            bitmap.SetSource(new MemoryStream(photo).AsRandomAccessStream());
            body.Children.Add(new Image { Source = bitmap, MaxWidth = 280, MaxHeight = 280 });
        }
        if (message.Kind == MessageKind.Sticker) body.Children.Add(Ui.Text(message.Body, 40));
        else if (message.Kind != MessageKind.Revoke && message.Body.Length > 0) body.Children.Add(Ui.Linked(message.Body, foreground));
        FrameworkElement item = message.Kind == MessageKind.Revoke
            ? Ui.Caption(ChatStore.PreviewText(message))
            : new Border { Background = mine ? Ui.Mine : Ui.Bubble, CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 8, 12, 8), Child = body };
        // The dialog gets the message and a callback that starts a reply to it.
        item.Tapped += async (_, _) => await Dialogs.Message(XamlRoot, _store, message, () => Reply(message));
        column.Children.Add(item);
        return column;
    }

    /// <summary>
    /// Null cancels the reply and hides the bar.
    /// </summary>
    void Reply(ChatMessage? message)
    {
        _replyTo = message?.Id;
        _replying.Text = message is null ? "" : "답장: " + ChatStore.PreviewText(message);
        _replyBar.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Blank text sends nothing; other text is trimmed before sending.
    /// </summary>
    Task SendText() => string.IsNullOrWhiteSpace(_text.Text) ? Task.CompletedTask : Send(MessageKind.Text, _text.Text.Trim());

    async Task Send(MessageKind kind, string body, byte[]? photo = null)
    {
        // On failure the text and the reply target are kept for a retry; the store has already
        // shown the error as a notice.
        if (await _store.SendMessage(ConversationId, kind, body, photo, _replyTo) is not null) return;
        // Sticker sends leave the typed text in place, since it was not part of the message.
        if (kind != MessageKind.Sticker) _text.Text = "";
        Reply(null);
    }
}
