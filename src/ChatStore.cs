/*
 * Holds the session and the last snapshot from the server; every read a screen makes is a LINQ
 * query over that snapshot, and every change is sent to the server over HTTP. Commands given
 * through Command are chained on _queue, so they run in the order given, and each finishes with
 * Sync. Sync replaces the snapshot, raises Changed, and raises Arrived for messages from others
 * whose sequence number is above the highest seen so far. Send attaches the bearer token, turns
 * failures into error strings and ends the session on a 401. The settings file is rewritten on
 * every sign-in, sign-out or switch change.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SybeTor;

/// <summary>
/// The one store of the app. It keeps the last snapshot that the server sent for the signed-in
/// account and answers the screens from it; commands go to the server (TTALK_SERVER, else
/// http://localhost:5080/) and are followed by a sync. The token and the notification switches
/// are kept in a small file, so a session outlives a restart until Logout.
/// </summary>
public sealed class ChatStore
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading; the same options
    /// serve the HTTP bodies and the settings file.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly HttpClient _http;
    readonly string _file;
    readonly Settings _settings;
    /// <summary>
    /// Starts empty, so before the first sync every query returns an empty list or null.
    /// </summary>
    Snapshot _snapshot = new();
    /// <summary>
    /// The tail of the command chain; each new command awaits it before posting.
    /// </summary>
    Task _queue = Task.CompletedTask;
    /// <summary>
    /// The highest message sequence number seen. It is null until the first sync after sign-in, so
    /// that sync raises no Arrived for old messages. EndSession resets it.
    /// </summary>
    long? _lastSeq;
    /// <summary>
    /// The raw text of the last sync reply, compared against each new reply to skip polls that
    /// changed nothing.
    /// </summary>
    string? _body;
    /// <summary>
    /// An invite link waiting for a signed-in account with a handle; Sync consumes it.
    /// </summary>
    string? _pendingInvite;

    /// <summary>
    /// The server comes from the argument, then TTALK_SERVER, then the local default.
    /// </summary>
    public ChatStore(string? server = null, string? settingsFile = null)
    {
        server ??= Environment.GetEnvironmentVariable("TTALK_SERVER") ?? "http://localhost:5080/";
        _http = new HttpClient { BaseAddress = new Uri(server.EndsWith('/') ? server : server + "/") };
        _file = settingsFile ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TTalk", "settings.json");
        // A missing file, or one holding JSON null, gives defaults: all three switches on and no
        // session.
        _settings = File.Exists(_file) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(_file), Json) ?? new() : new();
        if (_settings.Session is not null)
        {
            Session = _settings.Session;
            // A restored session starts a sync without awaiting it; until the snapshot arrives, Me
            // stays null while Session is set.
            _ = Sync();
        }
    }

    /// <summary>Raised after every change of state: snapshot, session, notice or settings.</summary>
    public event Action? Changed;

    /// <summary>Raised after a sync with the messages from others that it brought in.</summary>
    public event Action<List<ChatMessage>>? Arrived;

    public Session? Session { get; private set; }
    /// <summary>
    /// Also null when a session exists but the snapshot has no account with the session's id, as
    /// before the first sync.
    /// </summary>
    public Account? Me => Session is null ? null : Account(Session.MeId);
    public string? Notice { get; private set; }
    public string? InviteFollow { get; private set; }

    /// <summary>Completes when the commands given so far have run and the store has synced.</summary>
    public Task Pending => _queue;

    /// <summary>
    /// Passing null clears the notice; either way Changed is raised so the bar updates.
    /// </summary>
    public void Note(string? text)
    {
        Notice = text;
        Changed?.Invoke();
    }

    // Accounts

    public Task<string?> Login(string email, string password) =>
        SignIn("api/login", new { email = ChatRules.NormalizedEmail(email), password });

    /// <summary>
    /// Returns the server's error text, or null on success; the session is not touched.
    /// </summary>
    public async Task<string?> SendRegisterCode(string email, string password) =>
        (await Post("api/register/code", new { email = ChatRules.NormalizedEmail(email), password })).Error;

    public Task<string?> VerifyRegister(string email, string code) =>
        SignIn("api/register/verify", new { email = ChatRules.NormalizedEmail(email), code });

    public async Task<string?> SendResetCode(string email) =>
        (await Post("api/reset/code", new { email = ChatRules.NormalizedEmail(email) })).Error;

    public async Task<string?> ResetPassword(string email, string code, string password) =>
        (await Post("api/reset", new { email = ChatRules.NormalizedEmail(email), code, password })).Error;

    public async Task<string?> ChangePassword(string current, string next) =>
        (await Post("api/password", new { current, next })).Error;

    public Task<ProfileSaveError?> SaveProfile(string name, string handle, byte[]? photo) => SaveMe(name, handle, photo);

    /// <summary>
    /// Name and handle are checked locally first, so invalid input never reaches the server. A 409
    /// Conflict maps to Taken. Any other error becomes a notice and the method still returns null,
    /// so the caller sees no field error. On success the sync brings the handle into Me, and App
    /// then moves on from ProfileView.
    /// </summary>
    public async Task<ProfileSaveError?> SaveMe(string name, string handle, byte[]? photo)
    {
        if (!ChatRules.IsValidDisplayName(name)) return ProfileSaveError.Display;
        if (!ChatRules.IsValidHandle(handle)) return ProfileSaveError.Handle;
        var reply = await Post("api/profile", new { displayName = name.Trim(), handle, photo });
        if (reply.Status == HttpStatusCode.Conflict) return ProfileSaveError.Taken;
        if (reply.Error is not null) Note(reply.Error);
        else await Sync();
        return null;
    }

    /// <summary>
    /// These run after every command already queued. With always true, as for Logout, the local
    /// session ends even if the server call fails; cancelling sign-up and deleting the account keep
    /// the session and show the error instead.
    /// </summary>
    public void CancelSignup() => _queue = Ending(_queue, "api/signup/cancel", always: false);
    public void Logout() => _queue = Ending(_queue, "api/logout", always: true);
    public void DeleteAccount() => _queue = Ending(_queue, "api/account/delete", always: false);

    public bool NotificationsEnabled => _settings.Notifications;
    public bool NotificationPreview => _settings.Preview;
    public bool NotificationSound => _settings.Sound;

    /// <summary>
    /// A null argument keeps the current value: SetNotifications(sound: false) turns only sound off
    /// and leaves the other two as they are.
    /// </summary>
    public void SetNotifications(bool? enabled = null, bool? preview = null, bool? sound = null)
    {
        _settings.Notifications = enabled ?? _settings.Notifications;
        _settings.Preview = preview ?? _settings.Preview;
        _settings.Sound = sound ?? _settings.Sound;
        Save();
        Changed?.Invoke();
    }

    // Friends, blocks, lookup, invites and reports

    public Account? Account(string id) => _snapshot.Accounts.FirstOrDefault(item => item.Id == id);
    public List<Account> FriendAccounts() => Friends(FriendState.Accepted, AccountKind.User);
    public List<Account> IncomingRequests() => Friends(FriendState.Incoming, AccountKind.User);
    public List<Account> FollowedOfficials() => Friends(FriendState.Accepted, AccountKind.Official);
    /// <summary>
    /// Blocked ids with no account in the snapshot are dropped by OfType.
    /// </summary>
    public List<Account> BlockedAccounts() => _snapshot.Blocked.Select(Account).OfType<Account>().ToList();
    /// <summary>
    /// Null when the snapshot has no friend entry for that id.
    /// </summary>
    public FriendState? FriendStateOf(string id) => _snapshot.Friends.FirstOrDefault(item => item.UserId == id)?.State;
    public bool IsBlocked(string id) => _snapshot.Blocked.Contains(id);

    public void RequestFriend(string id) => Command($"api/friends/{id}/request");
    public void AcceptFriend(string id) => Command($"api/friends/{id}/accept");
    public void RejectFriend(string id) => Command($"api/friends/{id}/reject");
    public void Unfriend(string id) => Command($"api/friends/{id}/remove");
    public void Block(string id) => Command($"api/blocks/{id}/add");
    public void Unblock(string id) => Command($"api/blocks/{id}/remove");

    public async Task<Account?> Lookup(string handle)
    {
        var reply = await Send(HttpMethod.Get, "api/lookup/" + Uri.EscapeDataString(handle.Trim().TrimStart('@')));
        return reply.Body is null ? null : reply.Read<Account>();
    }

    /// <summary>
    /// Value returns the server's Value string after a sync, or null after showing the error as a
    /// notice.
    /// </summary>
    public Task<string?> InviteUrl() => Value(HttpMethod.Get, "api/invite");
    public Task<string?> RotateInvite() => Value(HttpMethod.Post, "api/invite/rotate");

    /// <summary>Keeps an invite link to follow once an account with a profile is signed in.</summary>
    public Task FollowInvite(string link)
    {
        _pendingInvite = link;
        return Sync();
    }

    public void ClearInviteFollow() => InviteFollow = null;

    public async Task<string?> SubmitReport(string userId, string? messageId, string reason, string note) =>
        (await Post("api/reports", new { userId, messageId, reason, note })).Error;

    // Conversations and messages

    public Conversation? Conversation(string id) => _snapshot.Conversations.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// Hidden conversations are left out; pinned ones come first, and within each group the most
    /// recent activity comes first.
    /// </summary>
    public IEnumerable<Conversation> SortedList() =>
        _snapshot.Conversations.Where(item => !item.Hidden).OrderByDescending(item => item.Pinned).ThenByDescending(item => item.LastActivity);

    /// <summary>
    /// A blank query matches every conversation; otherwise the trimmed text must appear in the
    /// title, ignoring case.
    /// </summary>
    public bool Matches(Conversation conversation, string text) =>
        string.IsNullOrWhiteSpace(text) || ConversationTitle(conversation).Contains(text.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A direct chat takes the other person's display name, a group its own title if one is set,
    /// and an untitled group the names of the active members other than me. For example, an
    /// untitled group of me, Ann and Bo shows "Ann, Bo".
    /// </summary>
    public string ConversationTitle(Conversation conversation)
    {
        if (conversation.Kind == ConversationKind.Direct) return OtherAccount(conversation)?.DisplayName ?? "알 수 없음";
        if (!string.IsNullOrWhiteSpace(conversation.Title)) return conversation.Title;
        return string.Join(", ", ActiveMembers(conversation).Where(item => item.UserId != Session?.MeId).Select(item => Account(item.UserId)?.DisplayName ?? "알 수 없음"));
    }

    public bool IsOfficial(Conversation conversation) => OtherAccount(conversation)?.Kind == AccountKind.Official;

    /// <summary>
    /// Null for groups; for a direct chat, the first member whose id is not mine, looked up in the
    /// snapshot. That lookup can also give null.
    /// </summary>
    public Account? OtherAccount(Conversation conversation) =>
        conversation.Kind != ConversationKind.Direct ? null
            : conversation.Members.Where(item => item.UserId != Session?.MeId).Select(item => Account(item.UserId)).FirstOrDefault();

    public bool IsOwner(Conversation conversation) => Session is not null && conversation.OwnerId == Session.MeId;
    public List<Member> ActiveMembers(Conversation conversation) => conversation.Members.Where(item => !item.Left).ToList();

    /// <summary>The messages of a conversation that I still see, oldest first.</summary>
    public List<ChatMessage> Messages(string conversationId) =>
        _snapshot.Messages.Where(item => item.ConversationId == conversationId).ToList();

    public ChatMessage? Message(string id) => _snapshot.Messages.FirstOrDefault(item => item.Id == id);
    public ChatMessage? LastVisibleMessage(string conversationId) => Messages(conversationId).LastOrDefault();
    /// <summary>
    /// Muted rooms show no count; ShowsUnreadDot instead marks a muted room that has anything
    /// unread.
    /// </summary>
    public int UnreadCount(Conversation conversation) => conversation.Muted ? 0 : Unread(conversation);
    public bool ShowsUnreadDot(Conversation conversation) => conversation.Muted && Unread(conversation) > 0;

    public static string PreviewText(ChatMessage message) => message.Kind switch
    {
        MessageKind.Image => string.IsNullOrWhiteSpace(message.Body) ? "사진" : message.Body,
        MessageKind.Sticker => "이모티콘",
        MessageKind.Revoke => "삭제된 메시지입니다.",
        _ => message.Body,
    };

    /// <summary>
    /// Both return the string the server sends in Value, or null after a notice.
    /// </summary>
    public Task<string?> OpenChat(string accountId) => Value(HttpMethod.Post, "api/chats/direct", new { value = accountId });
    public Task<string?> OpenGroup(List<string> ids, string title) => Value(HttpMethod.Post, "api/chats/group", new { ids, title });

    public string SuggestedGroupTitle(List<string> ids) =>
        string.Join(", ", ids.Select(id => Account(id)?.DisplayName ?? "알 수 없음"));

    public void Rename(string id, string title) => Command($"api/chats/{id}/rename", new { value = title });
    public void SetPinned(string id, bool pinned) => Command($"api/chats/{id}/pin", new { on = pinned });
    public void SetMuted(string id, bool muted) => Command($"api/chats/{id}/mute", new { on = muted });
    public void Kick(string id, string userId) => Command($"api/chats/{id}/kick", new { value = userId });
    public void Invite(string id, string userId) => Command($"api/chats/{id}/invite", new { value = userId });
    public void LeaveGroup(string id) => Command($"api/chats/{id}/leave");
    public void HideFromList(string id) => Command($"api/chats/{id}/hide");
    public void ClearMessages(string id) => Command($"api/chats/{id}/clear");
    public void LoadRoom(string id) => Command($"api/chats/{id}/read");

    /// <summary>Sends text (with an optional reply), a photo as JPEG bytes with an optional caption, or a sticker.</summary>
    public async Task<string?> SendMessage(string conversationId, MessageKind kind, string body, byte[]? photo = null, string? replyToId = null)
    {
        // Not queued: posts at once and syncs whether or not the post failed. The error is
        // returned so the room can keep the typed text for a retry.
        var reply = await Post($"api/chats/{conversationId}/messages", new { kind, body, photo, replyToId });
        if (reply.Error is not null) Note(reply.Error);
        await Sync();
        return reply.Error;
    }

    /// <summary>
    /// True only for my own message that is not already revoked; an unknown id gives false.
    /// </summary>
    public bool CanDeleteForEveryone(string messageId) =>
        Message(messageId) is { Kind: not MessageKind.Revoke } message && message.SenderId == Session?.MeId;

    public void HideForMe(string messageId) => Command($"api/messages/{messageId}/hide");
    public void DeleteForEveryone(string messageId) => Command($"api/messages/{messageId}/revoke");

    public bool IsOptOut(string officialId) => _snapshot.OptOuts.Contains(officialId);
    public void SetBroadcastOptOut(string officialId, bool optOut) => Command($"api/officials/{officialId}/optout", new { on = optOut });

    /// <summary>Fetches the snapshot of the signed-in account, then raises Changed and Arrived.</summary>
    public async Task Sync()
    {
        // The session is captured so a reply can be dropped if a logout or new sign-in happened
        // during the request.
        if (Session is not { } session) return;
        var reply = await Send(HttpMethod.Get, "api/sync");
        // Session is a record, so this compares token and id by value.
        if (reply.Body is null || Session != session) return;
        // A poll that brings the same snapshot changes nothing, so the screens keep their input.
        if (reply.Body == _body && _pendingInvite is null) return;
        _body = reply.Body;
        var snapshot = reply.Read<Snapshot>();
        // Example: with _lastSeq 40 and new messages numbered 39, 41 and 42, where 42 is mine,
        // only 41 arrives.
        var arrived = _lastSeq is { } last
            ? snapshot.Messages.Where(item => item.Seq > last && item.SenderId != session.MeId).ToList()
            : [];
        // DefaultIfEmpty gives 0 for an empty list, and Max keeps the old value, so clearing a
        // room never lowers the mark.
        _lastSeq = Math.Max(_lastSeq ?? 0, snapshot.Messages.Select(item => item.Seq).DefaultIfEmpty().Max());
        _snapshot = snapshot;
        // The link is cleared before the post so the nested Sync does not follow it again. _body
        // is reset so that nested Sync rebuilds and raises Changed even if the snapshot text is
        // unchanged. Notice is set without its own Changed, because that nested Sync raises it.
        if (_pendingInvite is { } link && Me?.Handle is not null)
        {
            _pendingInvite = null;
            var followed = await Post("api/invite/follow", new { value = link });
            if (followed.Error is not null) Notice = followed.Error;
            else InviteFollow = followed.Read<Result>().Value;
            _body = null;
            await Sync();
        }
        else Changed?.Invoke();
        if (arrived.Count > 0) Arrived?.Invoke(arrived);
    }

    int Unread(Conversation conversation) =>
        _snapshot.Messages.Count(item => item.ConversationId == conversation.Id && item.Seq > conversation.ReadSeq && item.SenderId != Session?.MeId);

    List<Account> Friends(FriendState state, AccountKind kind) =>
        _snapshot.Friends.Where(item => item.State == state).Select(item => Account(item.UserId)).OfType<Account>().Where(item => item.Kind == kind).ToList();

    /// <summary>
    /// The session is saved to the file before the sync, so a restart restores it even if that sync
    /// fails.
    /// </summary>
    async Task<string?> SignIn(string path, object body)
    {
        var reply = await Post(path, body);
        if (reply.Error is not null) return reply.Error;
        Session = _settings.Session = reply.Read<Session>();
        Save();
        await Sync();
        return null;
    }

    // Commands run one after another, in the order given, each followed by a sync.
    void Command(string path, object? body = null) => _queue = Then(_queue, path, body);

    /// <summary>
    /// Waiting on the previous task is what keeps the commands in order. An error becomes a notice,
    /// and the sync still runs so the screens show the server's state.
    /// </summary>
    async Task Then(Task before, string path, object? body)
    {
        await before;
        var reply = await Post(path, body);
        if (reply.Error is not null) Note(reply.Error);
        await Sync();
    }

    /// <summary>
    /// No sync follows, because EndSession clears the snapshot and raises Changed itself.
    /// </summary>
    async Task Ending(Task before, string path, bool always)
    {
        await before;
        var reply = await Post(path);
        if (reply.Error is not null && !always)
        {
            Note(reply.Error);
            return;
        }
        EndSession();
    }

    /// <summary>
    /// Clears every piece of per-account state, so the next sign-in starts from an empty snapshot
    /// and raises no Arrived for messages that are already there.
    /// </summary>
    void EndSession()
    {
        Session = _settings.Session = null;
        _snapshot = new();
        _lastSeq = null;
        _body = null;
        InviteFollow = null;
        Save();
        Changed?.Invoke();
    }

    async Task<string?> Value(HttpMethod method, string path, object? body = null)
    {
        var reply = await Send(method, path, body);
        if (reply.Error is not null)
        {
            Note(reply.Error);
            return null;
        }
        await Sync();
        return reply.Read<Result>().Value;
    }

    Task<Reply> Post(string path, object? body = null) => Send(HttpMethod.Post, path, body);

    /// <summary>
    /// Every POST carries a JSON body, {} when none is given. A success returns the body text. A
    /// failure returns the server's Error field if one parses, otherwise a general message. A
    /// connection failure returns status 0.
    /// </summary>
    async Task<Reply> Send(HttpMethod method, string path, object? body = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, path);
            if (Session is not null) request.Headers.Authorization = new("Bearer", Session.Token);
            if (method == HttpMethod.Post) request.Content = JsonContent.Create(body ?? new { }, options: Json);
            using var response = await _http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode) return new(response.StatusCode, text, null);
            // A token the server no longer knows ends the session here too.
            if (response.StatusCode == HttpStatusCode.Unauthorized && Session is not null) EndSession();
            string? error = null;
            try { error = JsonSerializer.Deserialize<Result>(text, Json)?.Error; } catch (JsonException) { }
            return new(response.StatusCode, null, error ?? "요청을 처리하지 못했습니다.");
        }
        catch (HttpRequestException)
        {
            return new(0, null, "서버에 연결할 수 없습니다.");
        }
    }

    /// <summary>
    /// Creates the folder first, because on first use the directory under local app data may not
    /// exist.
    /// </summary>
    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_settings, Json));
    }

    sealed record Reply(HttpStatusCode Status, string? Body, string? Error)
    {
        /// <summary>
        /// Only called on successful replies, where Body is the response text.
        /// </summary>
        public T Read<T>() => JsonSerializer.Deserialize<T>(Body!, Json)!;
    }

    /// <summary>
    /// The one reply shape the server uses for both a returned value and an error message.
    /// </summary>
    sealed record Result(string? Value, string? Error);

    /// <summary>
    /// Every switch defaults to on, both for a new file and for a file that lacks the property.
    /// </summary>
    sealed class Settings
    {
        public Session? Session { get; set; }
        public bool Notifications { get; set; } = true;
        public bool Preview { get; set; } = true;
        public bool Sound { get; set; } = true;
    }

    sealed record Friend(string UserId, FriendState State);

    /// <summary>
    /// Each sync replaces the whole object; nothing is merged from the previous one.
    /// </summary>
    sealed class Snapshot
    {
        public List<Account> Accounts { get; init; } = [];
        public List<Friend> Friends { get; init; } = [];
        public List<string> Blocked { get; init; } = [];
        public List<string> OptOuts { get; init; } = [];
        public List<Conversation> Conversations { get; init; } = [];
        public List<ChatMessage> Messages { get; init; } = [];
    }
}
