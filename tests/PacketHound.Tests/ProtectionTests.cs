/*
 * Checks ConnectionMonitor.Parse on event XML built by Event, and the wording of TimeText.When.
 * Event fixes every field except direction and application, so each test varies only those two.
 */
using System.Globalization;
using PacketHound.Core;
using Xunit;

namespace PacketHound.Tests;

/// <summary>What protection reads from Windows' log, and how the times it shows read.</summary>
public sealed class ProtectionTests
{
    private static string Event(string direction, string application) => $"""
        <Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event">
          <System>
            <EventID>5157</EventID>
            <TimeCreated SystemTime="2026-03-10T08:41:22.1234567Z" />
          </System>
          <EventData>
            <Data Name="ProcessID">4321</Data>
            <Data Name="Application">{application}</Data>
            <Data Name="Direction">{direction}</Data>
            <Data Name="SourceAddress">192.168.1.20</Data>
            <Data Name="SourcePort">51234</Data>
            <Data Name="DestAddress">203.0.113.7</Data>
            <Data Name="DestPort">443</Data>
            <Data Name="Protocol">6</Data>
          </EventData>
        </Event>
        """;

    [Fact]
    public void ABlockedOutboundConnectionIsReportedWithItsWindowsPath()
    {
        // The application comes as a \device\mup path, which Parse turns into a \\server\share
        // path. The UTC SystemTime, ticks included, becomes local time. Protocol 6 reads as TCP.
        var c = ConnectionMonitor.Parse(Event("%%14593", @"\device\mup\server\share\tool.exe"))!;

        Assert.Equal((@"\\server\share\tool.exe", 4321, "203.0.113.7", 443, 6, "TCP"),
            (c.AppPath, c.ProcessId, c.RemoteAddress, c.RemotePort, c.Protocol, c.ProtocolName));
        Assert.Equal(new DateTime(2026, 3, 10, 8, 41, 22, DateTimeKind.Utc).AddTicks(1234567).ToLocalTime(), c.Time);
    }

    [Fact]
    public void AnInboundConnectionIsNotReported()
    {
        // The same event with %%14592 as its direction gives null.
        Assert.Null(ConnectionMonitor.Parse(Event("%%14592", "System")));
    }

    [Fact]
    public void TimesSayOnlyAsMuchOfTheDateAsIsNeeded()
    {
        // This is 9 a.m. today, so adding 1 or 3 days stays at 9 whatever hour the test runs.
        var today = DateTime.Today.AddHours(9);
        // Today shows the time alone, tomorrow adds " tomorrow", and later days use the general
        // "g" date-time format.
        Assert.Equal(today.ToString("t"), TimeText.When(today));
        Assert.Equal(today.AddDays(1).ToString("t") + " tomorrow", TimeText.When(today.AddDays(1)));
        Assert.Equal(today.AddDays(3).ToString("g", CultureInfo.CurrentCulture), TimeText.When(today.AddDays(3)));
    }
}
