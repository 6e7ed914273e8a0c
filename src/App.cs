using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace SybeTor;

public static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // Installing the dispatcher-queue context makes code after an await resume on the UI
            // thread, so store events raised after network calls can touch controls.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            // Only the first matching argument is used; with none, invite is null and nothing is
            // followed.
            new App(args.FirstOrDefault(arg => arg.StartsWith("ttalk://invite/")));
        });
    }
}

/// <summary>
/// Makes the one ChatStore and shows AuthView, ProfileView or the one WorkspaceView as the store's
/// state asks, the store's notice above it, and a Windows notification for each new message.
/// </summary>
sealed class App(string? invite) : Application, IXamlMetadataProvider
{
    readonly XamlControlsXamlMetaDataProvider _metadata = new();
    readonly ChatStore _store = new();
    readonly InfoBar _notice = new() { IsClosable = true };
    readonly Border _screen = new();

    /// <summary>
    /// Set once in OnLaunched; other code reads it for the window handle, for example the photo
    /// picker in RoomView.
    /// </summary>
    public static Window Main { get; private set; } = null!;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(_notice);
        Grid.SetRow(_screen, 1);
        root.Children.Add(_screen);
        // Closing the bar clears the store's notice, which raises Changed, and Show then closes
        // the bar.
        _notice.CloseButtonClick += (_, _) => _store.Note(null);
        Main = new Window { Title = "T Talk", Content = root };
        Main.AppWindow.Resize(new Windows.Graphics.SizeInt32(1100, 720));

        AppNotificationManager.Default.Register();
        _store.Changed += Show;
        _store.Arrived += Notify;
        // The store keeps the link until an account with a handle is signed in and synced.
        if (invite is not null) _ = _store.FollowInvite(invite);
        // Sync does nothing while no one is signed in.
        var poll = DispatcherQueue.GetForCurrentThread().CreateTimer();
        poll.Interval = TimeSpan.FromSeconds(3);
        poll.Tick += (_, _) => _ = _store.Sync();
        poll.Start();
        Show();
        Main.Activate();
    }

    /// <summary>
    /// Order matters: a signed-in account with a handle refreshes the existing workspace or gets a
    /// new one, no account gets AuthView, and an account without a handle gets ProfileView. A
    /// screen that is already the right type is kept, so its typed input survives each poll.
    /// </summary>
    void Show()
    {
        _notice.Message = _store.Notice ?? "";
        _notice.IsOpen = !string.IsNullOrEmpty(_store.Notice);
        var me = _store.Me;
        // A restored session waits for its first snapshot.
        if (_store.Session is not null && me is null) return;
        if (me?.Handle is not null && _screen.Child is WorkspaceView workspace) workspace.Refresh();
        else if (me is null && _screen.Child is not AuthView) _screen.Child = new AuthView(_store);
        else if (me is { Handle: null } && _screen.Child is not ProfileView) _screen.Child = new ProfileView(_store);
        else if (me?.Handle is not null) _screen.Child = new WorkspaceView(_store);
    }

    void Notify(List<ChatMessage> messages)
    {
        // Read once before the loop; messages for the room already on screen raise no
        // notification.
        var open = (_screen.Child as WorkspaceView)?.OpenRoomId;
        foreach (var message in messages)
        {
            var conversation = _store.Conversation(message.ConversationId);
            // Skipped when the conversation is missing from the snapshot, muted, open on screen,
            // or when notifications are switched off.
            if (conversation is null || conversation.Muted || conversation.Id == open || !_store.NotificationsEnabled) continue;
            var builder = new AppNotificationBuilder().AddText(_store.ConversationTitle(conversation));
            builder.AddText(_store.NotificationPreview
                ? $"{_store.Account(message.SenderId)?.DisplayName ?? "알 수 없음"}: {ChatStore.PreviewText(message)}"
                : "새 메시지");
            // Only the sound switch is applied here; the preview switch was applied to the second
            // line above.
            if (!_store.NotificationSound) builder.MuteAudio();
            AppNotificationManager.Default.Show(builder.BuildNotification());
        }
        // The room on screen is read as it arrives.
        if (open is not null && messages.Any(message => message.ConversationId == open)) _store.LoadRoom(open);
    }

    /// <summary>
    /// XAML type lookups are answered by the controls library's metadata provider.
    /// </summary>
    public IXamlType GetXamlType(Type type) => _metadata.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _metadata.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _metadata.GetXmlnsDefinitions();
}
