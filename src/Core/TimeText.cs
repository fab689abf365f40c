namespace PacketHound.Core;

/// <summary>A time in words, for when a rule, a pause or quiet mode ends: only as much of the date as the person needs.</summary>
public static class TimeText
{
    /// <summary>The time alone for today, the time and "tomorrow" for tomorrow, else the date and time, in the person's own culture.</summary>
    public static string When(DateTime time)
    {
        var today = DateTime.Today;
        return time.Date == today ? time.ToString("t")
            : time.Date == today.AddDays(1) ? time.ToString("t") + " tomorrow"
            : time.ToString("g");
    }
}
