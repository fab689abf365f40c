// A stand-in for Windows Defender Firewall's COM classes HNetCfg.FwPolicy2 and HNetCfg.FWRule,
// which only Windows has. Compiled into the test project only, and handed to FirewallManager
// through its ComType seam, so the rule jobs run here against a store of rules kept in memory.
// It holds only the members FirewallManager calls; nothing filters any traffic.

namespace PacketHound.Stubs;

/// <summary>HNetCfg.FwPolicy2: every policy object sees the one store of rules, as every copy does on a machine.</summary>
public sealed class FwPolicy2
{
    public static readonly FwRules Store = new();

    public FwRules Rules => Store;
}

/// <summary>INetFwRules: the machine's rules, found and removed by name.</summary>
public sealed class FwRules : System.Collections.IEnumerable
{
    private readonly List<FwRule> _rules = [];

    public int Count => _rules.Count;

    /// <summary>Takes any object, as a COM call through IDispatch does; FirewallManager hands some rules on as object.</summary>
    public void Add(object rule) => _rules.Add((FwRule)rule);

    public void Remove(string name)
    {
        if (Find(name) is { } rule) _rules.Remove(rule);
    }

    /// <summary>As Windows does, a name it doesn't have is an error rather than null.</summary>
    public FwRule Item(string name) => Find(name) ?? throw new FileNotFoundException("No rule named " + name);

    public void Clear() => _rules.Clear();

    public System.Collections.IEnumerator GetEnumerator() => _rules.ToList().GetEnumerator();

    private FwRule? Find(string name) => _rules.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>HNetCfg.FWRule, with Windows' defaults for a new rule.</summary>
public sealed class FwRule
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? ApplicationName { get; set; }
    public string? ServiceName { get; set; }
    public int Protocol { get; set; } = 256;
    public string LocalPorts { get; set; } = "*";
    public string RemotePorts { get; set; } = "*";
    public string LocalAddresses { get; set; } = "*";
    public string RemoteAddresses { get; set; } = "*";
    public string? IcmpTypesAndCodes { get; set; }
    public int Direction { get; set; } = 1;
    public int Action { get; set; } = 1;
    public bool Enabled { get; set; }
    public string? Grouping { get; set; }
    public int Profiles { get; set; } = int.MaxValue;
    public string InterfaceTypes { get; set; } = "All";
}
