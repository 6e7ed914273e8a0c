/*
 * Formats a conversation-list time in local time: HH:mm for today, a fixed label for yesterday,
 * month and day earlier this year, and otherwise year, month and day.
 */
using System.Globalization;

namespace SybeTor;

public static class ChatTime
{
    // The time beside a conversation in the list, in local time.
    public static string List(DateTimeOffset time, DateTimeOffset? now = null)
    {
        var local = time.ToLocalTime();
        // Both times are turned into local calendar dates before they are compared.
        var today = (now ?? DateTimeOffset.Now).ToLocalTime().Date;
        if (local.Date == today) return local.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (local.Date == today.AddDays(-1)) return "어제";
        return local.Year == today.Year ? $"{local.Month}월 {local.Day}일" : $"{local.Year}. {local.Month}. {local.Day}.";
    }
}
