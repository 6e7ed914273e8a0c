// Stand-in for the T Talk service, which cannot be had here. It does the real work in memory:
// accounts, e-mail codes, sessions, profiles and handles, friends, blocks, invite links,
// one-to-one and group conversations, messages, reports and official accounts. It sends no mail:
// each mail is printed as one line and kept in Server.Mail. POST /stub/broadcast stands in for
// an official account's own tools.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ChatServer;

enum AccountKind { User, Official }
enum ConversationKind { Direct, Group }
enum MessageKind { Text, Image, Sticker, Revoke }
enum FriendState { Outgoing, Incoming, Accepted }

sealed class User
{
    public string Id = Server.NewId(), DisplayName = "";
    public string? Email, Password, Handle, InviteCode;
    public AccountKind Kind;
    public bool AcceptsUserMessages = true, HandleChanged;
    public byte[]? Photo;
    public DateTimeOffset? DeletedAt;
    public HashSet<string> OptOuts = [];
}

sealed class Chat
{
    public string Id = Server.NewId();
    public string? Title, OwnerId;
    public ConversationKind Kind;
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public List<Seat> Seats = [];
}

// One member's place in a conversation, with that member's own flags and marks.
sealed class Seat
{
    public string UserId = "";
    public bool Left, Pinned, Muted;
    public long? HiddenSeq;
    public long ClearedSeq, ReadSeq;
}

sealed class Message
{
    public string Id = Server.NewId(), ConversationId = "", SenderId = "", Body = "";
    public long Seq;
    public MessageKind Kind;
    public byte[]? Photo;
    public string? ReplyToId;
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    [JsonIgnore] public HashSet<string> HiddenFor = [];
}

// A friend request from From to To, or a friendship once accepted; a follow of an official.
sealed class Link(string from, string to, bool accepted)
{
    public string From = from, To = to;
    public bool Accepted = accepted;
}

// Every request body, filled by the JSON reader: each call reads the fields it needs.
#pragma warning disable CS0649
sealed class Req
{
    public string? Email, Password, Code, Current, Next, DisplayName, Handle, Value, Title, UserId, MessageId, Reason, Note, Body, ReplyToId, Text;
    public byte[]? Photo;
    public bool On;
    public MessageKind Kind;
    public List<string>? Ids;
}
#pragma warning restore CS0649

sealed class Refused(string error, int status = 400) : Exception(error)
{
    public int Status => status;
}

public static class Server
{
    public static readonly List<string> Mail = [];
    public static readonly List<string> Reports = [];
    static readonly object Gate = new();
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true };
    static readonly List<User> Users = [];
    static readonly List<Chat> Chats = [];
    static readonly List<Message> Messages = [];
    static readonly List<Link> Links = [];
    static readonly HashSet<(string By, string Whom)> Blocks = [];
    static readonly Dictionary<string, string> Sessions = [];
    static readonly Dictionary<string, (string Code, string Password)> Signups = [];
    static readonly Dictionary<string, string> ResetCodes = [];
    static long _seq;

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.IncludeFields = true);
        var app = builder.Build();
        lock (Gate)
        {
            if (Users.Count == 0)
            {
                Users.Add(new() { DisplayName = "T Talk", Handle = "ttalk", Kind = AccountKind.Official, AcceptsUserMessages = false });
                Users.Add(new() { DisplayName = "T Talk 고객센터", Handle = "ttalk_help", Kind = AccountKind.Official });
            }
        }

        app.MapPost("/api/register/code", (Req r) => Run(() =>
        {
            if (Live().Any(u => u.Email == r.Email)) throw new Refused("이미 가입한 이메일입니다.");
            Signups[r.Email!] = (SendCode(r.Email!), Hash(r.Password!));
            return null;
        }));
        app.MapPost("/api/register/verify", (Req r) => Run(() =>
        {
            if (!Signups.TryGetValue(r.Email!, out var signup) || signup.Code != r.Code) throw new Refused("코드가 맞지 않습니다.");
            Signups.Remove(r.Email!);
            var user = new User { Email = r.Email, Password = signup.Password };
            Users.Add(user);
            return SignIn(user);
        }));
        app.MapPost("/api/login", (Req r) => Run(() =>
            SignIn(Live().FirstOrDefault(u => u.Email == r.Email && u.Password == Hash(r.Password!))
                ?? throw new Refused("이메일 또는 비밀번호가 맞지 않습니다."))));
        app.MapPost("/api/reset/code", (Req r) => Run(() =>
        {
            if (!Live().Any(u => u.Email == r.Email)) throw new Refused("가입하지 않은 이메일입니다.");
            ResetCodes[r.Email!] = SendCode(r.Email!);
            return null;
        }));
        app.MapPost("/api/reset", (Req r) => Run(() =>
        {
            var user = Live().FirstOrDefault(u => u.Email == r.Email);
            if (user is null || ResetCodes.GetValueOrDefault(r.Email!) != r.Code) throw new Refused("코드가 맞지 않습니다.");
            ResetCodes.Remove(r.Email!);
            user.Password = Hash(r.Password!);
            return null;
        }));
        app.MapPost("/api/password", (HttpContext c, Req r) => Act(c, u =>
        {
            if (u.Password != Hash(r.Current!)) throw new Refused("현재 비밀번호가 맞지 않습니다.");
            u.Password = Hash(r.Next!);
            return null;
        }));
        app.MapPost("/api/profile", (HttpContext c, Req r) => Act(c, u =>
        {
            // A deleted account's handle stays taken for 30 days.
            if (Users.Any(x => x != u && x.Handle == r.Handle && (x.DeletedAt is null || DateTimeOffset.UtcNow - x.DeletedAt < TimeSpan.FromDays(30))))
                throw new Refused("이미 사용 중입니다.", 409);
            var first = u.Handle is null;
            if (!first && u.Handle != r.Handle)
            {
                if (u.HandleChanged) throw new Refused("아이디는 한 번만 바꿀 수 있습니다.");
                u.HandleChanged = true;
            }
            (u.DisplayName, u.Handle, u.Photo) = (r.DisplayName!, r.Handle, r.Photo ?? u.Photo);
            if (first)
            {
                // Every new account follows T Talk, which greets it.
                var ttalk = Live().First(x => x.Handle == "ttalk");
                Links.Add(new(ttalk.Id, u.Id, true));
                Post(Direct(ttalk, u), ttalk, MessageKind.Text, "T Talk에 오신 것을 환영합니다.");
            }
            return null;
        }));
        app.MapPost("/api/signup/cancel", (HttpContext c, Req r) => Act(c, u =>
        {
            if (u.Handle is not null) throw new Refused("이미 프로필을 만들었습니다.");
            Users.Remove(u);
            EndSessions(u);
            return null;
        }));
        app.MapPost("/api/logout", (HttpContext c, Req r) => Run(() =>
        {
            Sessions.Remove(Token(c));
            return null;
        }));
        app.MapPost("/api/account/delete", (HttpContext c, Req r) => Act(c, u =>
        {
            (u.DeletedAt, u.Email) = (DateTimeOffset.UtcNow, null);
            EndSessions(u);
            Links.RemoveAll(l => l.From == u.Id || l.To == u.Id);
            foreach (var seat in Chats.SelectMany(chat => chat.Seats).Where(s => s.UserId == u.Id)) seat.Left = true;
            return null;
        }));
        app.MapGet("/api/sync", (HttpContext c) => Act(c, Snapshot));
        app.MapGet("/api/lookup/{handle}", (HttpContext c, string handle) => Act(c, u =>
            View(Live().FirstOrDefault(x => x.Handle == handle) ?? throw new Refused("사용자를 찾을 수 없습니다.", 404))));
        app.MapPost("/api/friends/{id}/{action}", (HttpContext c, string id, string action, Req r) => Act(c, u => Friend(u, Person(id), action)));
        app.MapPost("/api/blocks/{id}/{action}", (HttpContext c, string id, string action, Req r) => Act(c, u =>
        {
            if (action == "add") Blocks.Add((u.Id, Person(id).Id));
            else Blocks.Remove((u.Id, id));
            return null;
        }));
        app.MapGet("/api/invite", (HttpContext c) => Act(c, u => Invite(u, u.InviteCode ?? NewId())));
        app.MapPost("/api/invite/rotate", (HttpContext c, Req r) => Act(c, u => Invite(u, NewId())));
        app.MapPost("/api/invite/follow", (HttpContext c, Req r) => Act(c, u =>
        {
            var code = r.Value![(r.Value!.LastIndexOf('/') + 1)..];
            var inviter = Live().FirstOrDefault(x => x.InviteCode == code && x != u) ?? throw new Refused("초대 링크가 만료되었습니다.");
            Links.RemoveAll(l => Between(l, u.Id, inviter.Id));
            Links.Add(new(inviter.Id, u.Id, true));
            return new { value = Open(u, inviter).Id };
        }));
        app.MapPost("/api/reports", (HttpContext c, Req r) => Act(c, u =>
        {
            var line = $"report from {u.Id} about {r.UserId} (message {r.MessageId ?? "-"}): {r.Reason} {r.Note}";
            Reports.Add(line);
            Console.WriteLine(line);
            return null;
        }));
        app.MapPost("/api/chats/direct", (HttpContext c, Req r) => Act(c, u =>
        {
            var other = Person(r.Value!);
            if (other == u) throw new Refused("대화를 열 수 없습니다.");
            // Opening a chat with an official account follows it.
            if (other.Kind == AccountKind.Official && !Links.Any(l => Between(l, u.Id, other.Id))) Links.Add(new(other.Id, u.Id, true));
            return new { value = Open(u, other).Id };
        }));
        app.MapPost("/api/chats/group", (HttpContext c, Req r) => Act(c, u =>
        {
            var ids = r.Ids!.Where(id => id != u.Id).Distinct().Select(id => Person(id).Id).ToList();
            if (ids.Count == 0 || ids.Count + 1 > 20) throw new Refused("인원을 확인해 주세요.");
            var chat = new Chat { Kind = ConversationKind.Group, OwnerId = u.Id, Title = Trimmed(r.Title), Seats = [.. ids.Prepend(u.Id).Select(id => new Seat { UserId = id })] };
            Chats.Add(chat);
            return new { value = chat.Id };
        }));
        app.MapPost("/api/chats/{id}/{action}", (HttpContext c, string id, string action, Req r) => Act(c, u => ChatAction(u, id, action, r)));
        app.MapPost("/api/messages/{id}/{action}", (HttpContext c, string id, string action, Req r) => Act(c, u =>
        {
            var message = Messages.FirstOrDefault(m => m.Id == id && Chats.Any(chat => chat.Id == m.ConversationId && chat.Seats.Any(s => s.UserId == u.Id)))
                ?? throw new Refused("메시지를 찾을 수 없습니다.", 404);
            if (action == "hide") message.HiddenFor.Add(u.Id);
            else if (message.SenderId == u.Id && message.Kind != MessageKind.Revoke) (message.Kind, message.Body, message.Photo) = (MessageKind.Revoke, "", null);
            else throw new Refused("삭제할 수 없습니다.");
            return null;
        }));
        app.MapPost("/api/officials/{id}/optout", (HttpContext c, string id, Req r) => Act(c, u =>
        {
            if (r.On) u.OptOuts.Add(id);
            else u.OptOuts.Remove(id);
            return null;
        }));
        app.MapPost("/stub/broadcast", (Req r) => Run(() =>
        {
            var official = Live().FirstOrDefault(x => x.Handle == r.Handle && x.Kind == AccountKind.Official) ?? throw new Refused("공식 계정이 아닙니다.", 404);
            var followers = Links.Where(l => l.Accepted && (l.From == official.Id || l.To == official.Id))
                .Select(l => Person(l.From == official.Id ? l.To : l.From)).Where(f => !f.OptOuts.Contains(official.Id)).ToList();
            foreach (var follower in followers) Post(Direct(official, follower), official, MessageKind.Text, r.Text ?? "");
            return new { value = followers.Count.ToString() };
        }));
        return app;
    }

    internal static string NewId() => Guid.NewGuid().ToString("N");

    static object? ChatAction(User u, string id, string action, Req r)
    {
        var chat = Chats.FirstOrDefault(x => x.Id == id && x.Seats.Any(s => s.UserId == u.Id && !s.Left)) ?? throw new Refused("대화를 찾을 수 없습니다.", 404);
        var seat = Seat(chat, u);
        var last = Messages.Where(m => m.ConversationId == id).Select(m => m.Seq).DefaultIfEmpty().Max();
        var owner = chat.Kind == ConversationKind.Group && chat.OwnerId == u.Id;
        switch (action)
        {
            case "pin": seat.Pinned = r.On; break;
            case "mute": seat.Muted = r.On; break;
            case "hide": seat.HiddenSeq = last; break;
            case "clear": seat.ClearedSeq = last; break;
            case "read": seat.ReadSeq = last; break;
            case "leave" when chat.Kind == ConversationKind.Group: seat.Left = true; break;
            case "leave": seat.HiddenSeq = seat.ClearedSeq = last; break;
            case "messages": Say(chat, u, r); break;
            case "rename" when owner: chat.Title = Trimmed(r.Value); break;
            case "kick" when owner && r.Value != u.Id:
                foreach (var kicked in chat.Seats.Where(s => s.UserId == r.Value)) kicked.Left = true;
                break;
            case "invite" when owner:
                if (chat.Seats.Count(s => !s.Left) >= 20) throw new Refused("그룹은 20명까지입니다.");
                var guest = Person(r.Value!);
                chat.Seats.RemoveAll(s => s.UserId == guest.Id);
                chat.Seats.Add(new() { UserId = guest.Id, ReadSeq = last, ClearedSeq = last });
                break;
            default: throw new Refused("방장만 할 수 있습니다.", 403);
        }
        return null;
    }

    static void Say(Chat chat, User u, Req r)
    {
        if (chat.Kind == ConversationKind.Direct)
        {
            var other = Users.First(x => x.Id == chat.Seats.First(s => s.UserId != u.Id).UserId);
            if (!other.AcceptsUserMessages) throw new Refused("이 계정은 메시지를 받지 않습니다.");
            if (other.DeletedAt is not null || Blocks.Contains((other.Id, u.Id))) throw new Refused("메시지를 보낼 수 없습니다.");
        }
        Post(chat, u, r.Kind, r.Body ?? "", r.Photo, r.ReplyToId);
    }

    static void Post(Chat chat, User sender, MessageKind kind, string body, byte[]? photo = null, string? replyToId = null)
    {
        var message = new Message { ConversationId = chat.Id, Seq = ++_seq, SenderId = sender.Id, Kind = kind, Body = body, Photo = photo, ReplyToId = replyToId };
        Messages.Add(message);
        Seat(chat, sender).ReadSeq = message.Seq;
    }

    static object? Friend(User u, User other, string action)
    {
        var link = Links.FirstOrDefault(l => Between(l, u.Id, other.Id));
        var incoming = link is { Accepted: false } && link.From == other.Id;
        switch (action)
        {
            case "request":
                if (other.Kind != AccountKind.User || other == u || Blocks.Contains((other.Id, u.Id))) throw new Refused("친구 요청을 보낼 수 없습니다.");
                if (link is null) Links.Add(new(u.Id, other.Id, false));
                else if (incoming) link.Accepted = true;
                break;
            case "accept" when incoming: link!.Accepted = true; break;
            case "reject" when incoming:
            case "remove" when link is not null:
                Links.Remove(link!);
                break;
            default: throw new Refused("요청을 처리하지 못했습니다.");
        }
        return null;
    }

    static object Snapshot(User u)
    {
        var chats = Chats.Where(chat => chat.Seats.Any(s => s.UserId == u.Id && !s.Left)).ToList();
        var links = Links.Where(l => l.From == u.Id || l.To == u.Id).ToList();
        var blocked = Blocks.Where(b => b.By == u.Id).Select(b => b.Whom).ToList();
        HashSet<string> related = [u.Id, .. blocked, .. links.Select(l => l.From == u.Id ? l.To : l.From), .. chats.SelectMany(chat => chat.Seats.Select(s => s.UserId))];
        return new
        {
            accounts = Live().Where(x => related.Contains(x.Id)).Select(View),
            friends = links.Select(l => new
            {
                userId = l.From == u.Id ? l.To : l.From,
                state = l.Accepted ? FriendState.Accepted : l.From == u.Id ? FriendState.Outgoing : FriendState.Incoming,
            }),
            blocked,
            optOuts = u.OptOuts,
            conversations = chats.Select(chat =>
            {
                var seat = Seat(chat, u);
                var last = Messages.LastOrDefault(m => m.ConversationId == chat.Id);
                return new
                {
                    id = chat.Id, kind = chat.Kind, title = chat.Title, ownerId = chat.OwnerId, pinned = seat.Pinned, muted = seat.Muted,
                    // Hidden until a message newer than the hide arrives.
                    hidden = seat.HiddenSeq >= (last?.Seq ?? 0),
                    readSeq = seat.ReadSeq,
                    lastActivity = last?.CreatedAt ?? chat.CreatedAt,
                    members = chat.Seats.Select(s => new { userId = s.UserId, left = s.Left }),
                };
            }),
            messages = Messages.Where(m => !m.HiddenFor.Contains(u.Id) && chats.FirstOrDefault(chat => chat.Id == m.ConversationId) is { } chat && m.Seq > Seat(chat, u).ClearedSeq),
        };
    }

    static object View(User x) => new { id = x.Id, displayName = x.DisplayName, handle = x.Handle, kind = x.Kind, acceptsUserMessages = x.AcceptsUserMessages, handleChanged = x.HandleChanged };

    static object Invite(User u, string code)
    {
        u.InviteCode = code;
        return new { value = "ttalk://invite/" + code };
    }

    // The one-to-one chat of two accounts, made on first use and shown again to the first.
    static Chat Open(User u, User other)
    {
        var chat = Direct(u, other);
        Seat(chat, u).HiddenSeq = null;
        return chat;
    }

    static Chat Direct(User a, User b)
    {
        var chat = Chats.FirstOrDefault(x => x.Kind == ConversationKind.Direct && x.Seats.Any(s => s.UserId == a.Id) && x.Seats.Any(s => s.UserId == b.Id));
        if (chat is null) Chats.Add(chat = new Chat { Seats = [new() { UserId = a.Id }, new() { UserId = b.Id }] });
        return chat;
    }

    static IEnumerable<User> Live() => Users.Where(u => u.DeletedAt is null);
    static User Person(string id) => Live().FirstOrDefault(u => u.Id == id) ?? throw new Refused("사용자를 찾을 수 없습니다.", 404);
    static Seat Seat(Chat chat, User u) => chat.Seats.First(s => s.UserId == u.Id);
    static bool Between(Link l, string a, string b) => (l.From == a && l.To == b) || (l.From == b && l.To == a);
    static string? Trimmed(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
    static object SignIn(User user)
    {
        var token = NewId();
        Sessions[token] = user.Id;
        return new { token, meId = user.Id };
    }
    static string Token(HttpContext c) => c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";

    static string SendCode(string email)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        var line = $"mail to {email}: {code}";
        Mail.Add(line);
        Console.WriteLine(line);
        return code;
    }

    static void EndSessions(User u)
    {
        foreach (var token in Sessions.Where(p => p.Value == u.Id).Select(p => p.Key).ToList()) Sessions.Remove(token);
    }

    static IResult Act(HttpContext c, Func<User, object?> act) =>
        Run(() => act(Sessions.TryGetValue(Token(c), out var id) && Live().FirstOrDefault(u => u.Id == id) is { } user
            ? user : throw new Refused("다시 로그인해 주세요.", 401)));

    // One request at a time, its answer written out before the next; a refusal answers with its
    // status and the text to show.
    static IResult Run(Func<object?> act)
    {
        lock (Gate)
        {
            try { return act() is { } value ? Results.Content(JsonSerializer.Serialize(value, Json), "application/json") : Results.Ok(); }
            catch (Refused e) { return Results.Json(new { error = e.Message }, statusCode: e.Status); }
        }
    }
}
