using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Xml.Linq;

namespace PacketHound.Core;

/// <summary>
/// Reports each outbound connection Windows Firewall blocks. Windows writes them to the Security
/// log as event 5157 once <see cref="AuditPolicy"/> has turned on failure auditing, and this
/// watches for them as they are written.
/// </summary>
public sealed class ConnectionMonitor : IDisposable
{
    private const string Query = "*[System[EventID=5157]]";

    /// <summary>How the event writes "outbound"; inbound is %%14592.</summary>
    private const string Outbound = "%%14593";

    private static readonly XNamespace Events = "http://schemas.microsoft.com/win/2004/08/events/event";

    private EventLogWatcher? _watcher;

    public event Action<BlockedConnection>? Blocked;
    public event Action<Exception>? Failed;

    public void Start()
    {
        if (_watcher is not null) return;
        var watcher = new EventLogWatcher(new EventLogQuery("Security", PathType.LogName, Query));
        watcher.EventRecordWritten += OnRecord;
        watcher.Enabled = true;
        _watcher = watcher;
    }

    public void Stop()
    {
        _watcher?.Dispose();
        _watcher = null;
    }

    public void Dispose() => Stop();

    private void OnRecord(object? sender, EventRecordWrittenEventArgs e)
    {
        if (e.EventException is { } error)
        {
            Failed?.Invoke(error);
            return;
        }
        using var record = e.EventRecord;
        if (record is null) return;
        try
        {
            if (Parse(record.ToXml()) is { } connection) Blocked?.Invoke(connection);
        }
        catch (Exception ex)
        {
            Log.Error("Could not read a blocked-connection event", ex);
        }
    }

    /// <summary>
    /// One event's XML as a blocked connection, or null for an inbound one. Kept apart from the
    /// event log so it can be read wherever the XML comes from.
    /// </summary>
    internal static BlockedConnection? Parse(string xml)
    {
        var root = XElement.Parse(xml);
        var data = root.Elements(Events + "EventData").Elements(Events + "Data")
            .ToDictionary(d => (string?)d.Attribute("Name") ?? "", d => d.Value.Trim());
        string Value(string name) => data.GetValueOrDefault(name) ?? "";
        int Number(string name) => int.TryParse(Value(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

        if (Value("Direction") != Outbound) return null;

        var created = (string?)root.Element(Events + "System")?.Element(Events + "TimeCreated")?.Attribute("SystemTime");
        return new BlockedConnection
        {
            Time = DateTime.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var utc)
                ? utc.ToLocalTime() : DateTime.Now,
            AppPath = DevicePaths.ToWin32Path(Value("Application")),
            ProcessId = Number("ProcessID"),
            RemoteAddress = Value("DestAddress"),
            RemotePort = Number("DestPort"),
            Protocol = Number("Protocol"),
        };
    }
}
