namespace SybeTor;

// The shapes the store keeps from the server's snapshot. Each sync brings new objects, so a
// screen that captured one keeps the flags it read.
public enum AccountKind { User, Official }
public enum ConversationKind { Direct, Group }
public enum MessageKind { Text, Image, Sticker, Revoke }
public enum FriendState { Outgoing, Incoming, Accepted }
public enum ProfileSaveError { Display, Handle, Taken }

public sealed record ReportDraft(string UserId, string? MessageId);
public sealed record Session(string Token, string MeId);

public sealed class Account
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    // Null until the sign-up profile is saved.
    public string? Handle { get; init; }
    public AccountKind Kind { get; init; }
    public bool AcceptsUserMessages { get; init; }
    public bool HandleChanged { get; init; }
}

public sealed class Member
{
    public string UserId { get; init; } = "";
    public bool Left { get; init; }
}

public sealed class Conversation
{
    public string Id { get; init; } = "";
    public ConversationKind Kind { get; init; }
    public string? Title { get; init; }
    public string? OwnerId { get; init; }
    public bool Pinned { get; init; }
    public bool Muted { get; init; }
    public bool Hidden { get; init; }
    // Messages up to this sequence number count as read.
    public long ReadSeq { get; init; }
    public DateTimeOffset LastActivity { get; init; }
    public List<Member> Members { get; init; } = [];
}

public sealed class ChatMessage
{
    public string Id { get; init; } = "";
    public string ConversationId { get; init; } = "";
    public long Seq { get; init; }
    public string SenderId { get; init; } = "";
    public MessageKind Kind { get; init; }
    // Text, a photo's caption or a sticker; empty once deleted for everyone.
    public string Body { get; init; } = "";
    public byte[]? Photo { get; init; }
    public string? ReplyToId { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
