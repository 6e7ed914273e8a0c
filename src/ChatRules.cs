/*
 * Pure static checks for sign-up and profile input, plus a finder for web links in message text,
 * shared by the store and the views.
 */
using System.Text.RegularExpressions;

namespace SybeTor;

public readonly record struct LinkSpan(int Start, int End, string Url);

// The rules that the screens and the store share.
public static class ChatRules
{
    public static bool IsValidEmail(string? email)
    {
        var value = email?.Trim() ?? "";
        var at = value.IndexOf('@');
        if (at <= 0 || value.IndexOf('@', at + 1) >= 0 || value.Any(char.IsWhiteSpace)) return false;
        var domain = value[(at + 1)..];
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.');
    }

    public static string NormalizedEmail(string email) => email.Trim().ToLowerInvariant();

    /// <summary>
    /// At least eight characters with at least one ASCII letter and one ASCII digit; "abcdefg1"
    /// passes and "abcdefgh" fails.
    /// </summary>
    public static bool IsValidPassword(string? password) =>
        password is { Length: >= 8 } && password.Any(char.IsAsciiLetter) && password.Any(char.IsAsciiDigit);

    /// <summary>
    /// Only lowercase ASCII letters, digits and underscores, 3 to 20 of them; \z rejects a trailing
    /// newline that $ would allow.
    /// </summary>
    public static bool IsValidHandle(string? handle) =>
        handle is not null && Regex.IsMatch(handle, @"^[a-z0-9_]{3,20}\z");

    public static bool IsValidDisplayName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= 20;

    // The http:// and https:// URLs in the text, in order; trailing punctuation is left out.
    public static List<LinkSpan> LinkSpans(string body) =>
        Regex.Matches(body, @"https?://\S+")
            .Select(match => (match.Index, Url: match.Value.TrimEnd('.', ',', '!', '?', ';', ':', ')')))
            .Select(link => new LinkSpan(link.Index, link.Index + link.Url.Length, link.Url))
            .ToList();
}
