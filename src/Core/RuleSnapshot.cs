namespace PacketHound.Core;

/// <summary>One read of the local firewall, held for a single pass over it.</summary>
public sealed class RuleSnapshot
{
    /// <summary>
    /// Case-insensitive because Windows paths are. Only the path looked up is normalized by For;
    /// the stored ApplicationName keys are used as the rules give them.
    /// </summary>
    readonly Dictionary<string, List<FirewallRuleInfo>> _byApp =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set at construction, so for Take it records when the firewall was read.
    /// </summary>
    public DateTime TakenUtc { get; } = DateTime.UtcNow;

    public RuleSnapshot(IEnumerable<FirewallRuleInfo> rules)
    {
        foreach (var r in rules)
        {
            // Each list keeps the order the rules arrived in, so FirstOrDefault in the lookups
            // returns the earliest match.
            if (!_byApp.TryGetValue(r.ApplicationName, out var list))
                _byApp[r.ApplicationName] = list = new List<FirewallRuleInfo>();
            list.Add(r);
        }
    }

    /// <summary>Take a snapshot now.</summary>
    public static RuleSnapshot Take() => new(FirewallManager.GetOutboundProgramRules());

    public IEnumerable<KeyValuePair<string, List<FirewallRuleInfo>>> Programs => _byApp;

    /// <summary>Outbound program rules for one application.</summary>
    private IEnumerable<FirewallRuleInfo> For(string path)
        => _byApp.TryGetValue(FirewallManager.NormalizePath(path), out var l)
            ? l : Enumerable.Empty<FirewallRuleInfo>();

    /// <summary>The enabled rule that decides this whole application: a PacketHound rule not
    /// limited to endpoints, or another unscoped block rule.</summary>
    public FirewallRuleInfo? WholeAppRule(string path) => For(path).FirstOrDefault(r =>
        r.Enabled && (r.IsPacketHound && !r.IsLimited || !r.IsPacketHound && !r.Allow && !r.IsScoped));

    public bool HasDecision(string path) => WholeAppRule(path) != null;

    /// <summary>Whether this application has an enabled, unscoped ALLOW rule.</summary>
    public bool HasAllowRule(string path) => For(path).Any(r => r.Enabled && r.Allow && !r.IsScoped);

    /// <summary>The limited rule that names this endpoint, if any.</summary>
    public FirewallRuleInfo? LimitedRuleFor(string path, string address, int protocol, int port)
    {
        // When the address does not normalize, ip is null and only rules without a Destination can
        // match.
        string? ip = FirewallManager.NormalizeAddress(address);
        // OrderBy puts false before true, so a block rule naming the endpoint wins over an allow
        // rule naming the same one.
        return For(path)
            .Where(r => r.Enabled && r.IsLimited
                && (r.Destination == null || (ip != null && r.Addresses.Contains(ip)))
                && (r.Port == null || r.Port.Matches(protocol, port)))
            .OrderBy(r => r.Allow)
            .FirstOrDefault();
    }

    /// <summary>Scoped rules that turn on an endpoint by name.</summary>
    public List<FirewallRuleInfo> NameRules(string path, int protocol, int port)
        => For(path)
            .Where(r => r.Enabled
                && r.Destination?.Scope is RuleScope.Host or RuleScope.Domain
                && (r.Port == null || r.Port.Matches(protocol, port)))
            .ToList();
}
