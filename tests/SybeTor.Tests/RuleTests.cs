/*
 * Checks the input rules, preview text and list times with plain calls and no server, using edge
 * values at each limit.
 */
namespace SybeTor.Tests;

public sealed class RuleTests
{
    [Fact]
    public void EmailNeedsOneAtAndADottedDomain()
    {
        Assert.True(ChatRules.IsValidEmail("a@b.co"));
        // Surrounding spaces and capital letters still pass, and NormalizedEmail trims and
        // lowercases the same input.
        Assert.True(ChatRules.IsValidEmail(" Kim@Mail.Example.kr "));
        // Passing each bad value as the message makes a failure name the value that broke.
        foreach (var bad in new[] { "a b@c.com", "@b.com", "a@b", "a@@b.com", "a@b@c.com", "a@.com", "a@com.", "" })
            Assert.False(ChatRules.IsValidEmail(bad), bad);
        Assert.Equal("kim@mail.kr", ChatRules.NormalizedEmail(" Kim@Mail.KR "));
    }

    [Fact]
    public void PasswordNeedsEightWithAnAsciiLetterAndADigit()
    {
        Assert.True(ChatRules.IsValidPassword("abcdefg1"));
        // Each value fails for a different reason. "abc1234" has only seven characters, and the
        // next two lack a digit or a letter. The Hangul value fails because its letters are not
        // ASCII.
        foreach (var bad in new[] { "abc1234", "abcdefgh", "12345678", "비밀번호비밀번호1" })
            Assert.False(ChatRules.IsValidPassword(bad), bad);
    }

    [Fact]
    public void HandleAndDisplayNameRules()
    {
        Assert.True(ChatRules.IsValidHandle("ab_1"));
        Assert.True(ChatRules.IsValidHandle(new string('a', 20)));
        // A handle is 3 to 20 characters, and a capital letter, a hyphen or a trailing newline
        // makes it invalid.
        foreach (var bad in new[] { "ab", new string('a', 21), "Abc", "ab-c", "abc\n" })
            Assert.False(ChatRules.IsValidHandle(bad), bad);
        // Twenty characters padded with spaces pass, so the name is trimmed before its length is
        // counted.
        Assert.True(ChatRules.IsValidDisplayName($" {new string('가', 20)} "));
        Assert.False(ChatRules.IsValidDisplayName(new string('가', 21)));
        Assert.False(ChatRules.IsValidDisplayName(" \t"));
    }

    [Fact]
    public void LinkSpansFindUrlsWithoutTrailingPunctuation()
    {
        var body = "보세요 https://a.com/x?y=1, (또 http://b.kr). ftp://c.org";
        var spans = ChatRules.LinkSpans(body);
        Assert.Equal(["https://a.com/x?y=1", "http://b.kr"], spans.Select(span => span.Url));
        // The trailing comma, the ")." and the ftp link are left out, and each Start..End slice
        // gives back exactly its Url.
        Assert.All(spans, span => Assert.Equal(span.Url, body[span.Start..span.End]));
        Assert.Empty(ChatRules.LinkSpans("링크 없음"));
    }

    [Fact]
    public void PhotoPreviewIsItsCaptionOrTheWordForAPhoto()
    {
        Assert.Equal("바다", ChatStore.PreviewText(new ChatMessage { Kind = MessageKind.Image, Body = "바다" }));
        Assert.Equal("사진", ChatStore.PreviewText(new ChatMessage { Kind = MessageKind.Image, Body = " " }));
    }

    [Fact]
    public void ListTimeShowsTodayYesterdayThisYearAndOlder()
    {
        // Now is 15:00 on Dec 13. Going back 6 hours and forward 5 minutes gives 09:05 the same
        // day, shown as a time. Dec 12 at 23:00 shows as yesterday, a date earlier this year shows
        // month and day, and a date in an earlier year shows the full date.
        var now = new DateTimeOffset(new DateTime(2026, 12, 13, 15, 0, 0, DateTimeKind.Local));
        Assert.Equal("09:05", ChatTime.List(now.AddHours(-6).AddMinutes(5), now));
        Assert.Equal("어제", ChatTime.List(now.AddDays(-1).AddHours(8), now));
        Assert.Equal("3월 1일", ChatTime.List(new DateTimeOffset(new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Local)), now));
        Assert.Equal("2025. 12. 31.", ChatTime.List(new DateTimeOffset(new DateTime(2025, 12, 31, 23, 0, 0, DateTimeKind.Local)), now));
    }
}
