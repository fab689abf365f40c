using System.ComponentModel;

namespace PacketHound.Core;

/// <summary>
/// One row of the activity log.
/// </summary>
public sealed class ActivityEntry : INotifyPropertyChanged
{
    // init-only: an entry is fixed at creation. The one field that ever changes after
    // that, HostName, has its own setter below and raises its own notification.
    public DateTime Time { get; init; }

    /// <summary>e.g. "10/03/2026 09:41:22" / "10/03/2026 9:41:22 AM", per the user's own culture - matches the rest of the app.</summary>
    public string TimeText => Time.ToString("G");

    public string AppName { get; init; } = "";
    public string AppPath { get; init; } = "";
    public string RemoteAddress { get; init; } = "";
    public int RemotePort { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Filled in once the address has been looked up.</summary>
    public string? HostName
    {
        get => _host;
        // Only Destination is announced, as the one property computed from the name; bindings to
        // HostName itself get no notification.
        set { _host = value; PropertyChanged?.Invoke(this, new(nameof(Destination))); }
    }
    public string Destination => (HostName != null ? $"{HostName} ({RemoteAddress})" : RemoteAddress)
        + (RemotePort > 0 ? $" : {RemotePort}" : "");
    public string Protocol { get; init; } = "";
    public string Result { get; init; } = "";
    private string? _host;
}
