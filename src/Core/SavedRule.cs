namespace PacketHound.Core;

/// <summary>One firewall rule as a backup keeps it.</summary>
public sealed class SavedRule
{
    /// <summary>
    /// Empty strings rather than null, so on a new instance IsRestorable's Length and Contains
    /// checks always have a value.
    /// </summary>
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Application { get; set; } = "";
    public string? Service { get; set; }

    /// <summary>The firewall's protocol number; 256 is any protocol.</summary>
    public int Protocol { get; set; } = 256;

    public string? LocalPorts { get; set; }
    /// <summary>
    /// The firewall's port text. RulePort.FromRule reads a port back only when this is a single
    /// number.
    /// </summary>
    public string? RemotePorts { get; set; }
    public string? LocalAddresses { get; set; }
    public string? RemoteAddresses { get; set; }
    public string? IcmpTypesAndCodes { get; set; }
    public bool Allow { get; set; }
    /// <summary>
    /// A saved rule is enabled unless it says otherwise.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string Group { get; set; } = "";

    /// <summary>The firewall profiles the rule applies to; all of them by default.</summary>
    public int Profiles { get; set; } = 0x7FFFFFFF;

    public string? InterfaceTypes { get; set; }

    /// <summary>
    /// Whether this is a named rule for a program in one of PacketHound's groups that is meant to outlast the app.
    /// </summary>
    public bool IsRestorable =>
        Name.Length > 0 &&
        !string.IsNullOrWhiteSpace(Application) &&
        (Group == FirewallManager.UserGroup || Group == FirewallManager.WindowsGroup) &&
        !Description.Contains(FirewallManager.TemporaryMarker, StringComparison.Ordinal);
}
