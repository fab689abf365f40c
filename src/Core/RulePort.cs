using System.Globalization;

namespace PacketHound.Core;

/// <summary>
/// A protocol and the port it runs on: the condition half of a rule, for one specific thing.
/// </summary>
public sealed record RulePort(int Protocol, int Port)
{
    /// <summary>The protocol number of TCP.</summary>
    public const int Tcp = 6;

    /// <summary>The protocol number of UDP.</summary>
    public const int Udp = 17;

    /// <summary>
    /// Looked up by port alone, so TCP and UDP on the same number share a name. A port not listed
    /// here gives null from ServiceName.
    /// </summary>
    static readonly Dictionary<int, string> WellKnown = new()
    {
        [20] = "FTP data",
        [21] = "FTP",
        [22] = "SSH",
        [23] = "Telnet",
        [25] = "SMTP",
        [53] = "DNS",
        [67] = "DHCP",
        [80] = "HTTP",
        [110] = "POP3",
        [123] = "NTP",
        [137] = "NetBIOS",
        [143] = "IMAP",
        [161] = "SNMP",
        [389] = "LDAP",
        [443] = "HTTPS",
        [445] = "SMB",
        [465] = "SMTPS",
        [587] = "SMTP",
        [853] = "DNS over TLS",
        [993] = "IMAPS",
        [995] = "POP3S",
        [1194] = "OpenVPN",
        [1900] = "SSDP",
        [3389] = "Remote Desktop",
        [3478] = "STUN",
        [5353] = "mDNS",
        [5355] = "LLMNR",
        [8080] = "HTTP alt",
        [8443] = "HTTPS alt",
    };

    /// <summary>The usual name of the service on a port, if it has one.</summary>
    public static string? ServiceName(int port) => WellKnown.TryGetValue(port, out string? name) ? name : null;

    /// <summary>
    /// Instances built by ForConnection, FromRule or Parse are always TCP or UDP, so for them the
    /// non-TCP branch means UDP.
    /// </summary>
    public string ProtocolName => Protocol == Tcp ? "TCP" : "UDP";

    /// <summary>"TCP port 443 (HTTPS)".</summary>
    public string Label => $"{ProtocolName} port {Port}" + (ServiceName(Port) is { } name ? $" ({name})" : "");

    /// <summary>"TCP 443" — for a rule's name, where the longer label would crowd out the program.</summary>
    public string ShortLabel => $"{ProtocolName} {Port}";

    /// <summary>Whether a connection is the one this port describes.</summary>
    public bool Matches(int protocol, int port) => protocol == Protocol && port == Port;

    /// <param name="protocol">A <c>Protocol</c> value as <see cref="SavedRule"/> reports it.</param>
    /// <returns><c>null</c> for anything other than TCP or UDP, which have no port to offer.</returns>
    public static RulePort? ForConnection(int protocol, int port) =>
        protocol is Tcp or Udp && port is > 0 and <= 65535 ? new RulePort(protocol, port) : null;

    /// <summary>The port a rule is about: the same protocol and a single remote port.</summary>
    /// <remarks>
    /// Only a single port number counts; a list or a range gives <c>null</c>.
    /// </remarks>
    public static RulePort? FromRule(int protocol, string remotePorts)
    {
        // NumberStyles.None rejects signs, spaces and separators, and TryParse fails on overflow.
        // So "80,443", "1000-2000", " 443", "*" and "99999999999" all give null. ForConnection
        // then drops 0 and anything over 65535.
        return protocol is Tcp or Udp &&
               int.TryParse(remotePorts, NumberStyles.None, CultureInfo.InvariantCulture, out int port)
                   ? ForConnection(protocol, port)
                   : null;
    }

    /// <summary>A port the person typed, single only.</summary>
    /// <remarks>
    /// One, because a rule's port is only read back when it is a single number: a range is a
    /// condition set outside PacketHound.
    /// </remarks>
    public static RulePort? Parse(int protocol, string text, out string? error)
    {
        // A returned port always comes with a null error.
        error = null;

        // Trimmed first because NumberStyles.None would otherwise reject surrounding spaces from a
        // paste.
        string value = text.Trim();
        if (value.Length == 0)
        {
            error = "Enter a port number.";
            return null;
        }

        // A protocol other than TCP or UDP fails here as well, and gets the range message below
        // even for a valid number.
        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            && ForConnection(protocol, port) is { } parsed)
        {
            return parsed;
        }

        error = "Enter a single port number from 1 to 65535.";
        return null;
    }
}
