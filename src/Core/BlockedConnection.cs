namespace PacketHound.Core;

/// <summary>
/// One outbound connection Windows Firewall blocked, as the Security log reported it. Notes the
/// program writes itself (an app quitting, a rule changed) are made from an empty one.
/// </summary>
public sealed class BlockedConnection
{
    public DateTime Time { get; init; } = DateTime.Now;
    public string AppPath { get; init; } = "";
    public int ProcessId { get; init; }
    public string RemoteAddress { get; init; } = "";
    public int RemotePort { get; init; }

    /// <summary>The IP protocol number, 0 for none.</summary>
    public int Protocol { get; init; }

    /// <summary>The protocol as people know it, or its number when it has no common name.</summary>
    public string ProtocolName => Protocol switch
    {
        RulePort.Tcp => "TCP",
        RulePort.Udp => "UDP",
        1 => "ICMP",
        58 => "ICMPv6",
        _ => Protocol.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };
}
