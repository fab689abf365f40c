/*
 * Decides whether a dynamically typed rule narrows local ports, addresses, interface types or
 * profiles, and filters outbound program rules down to PacketHound's own.
 */
namespace PacketHound.Core;

public static partial class FirewallManager
{
    private static bool HasLocalConditions(dynamic r, int protocol)
    {
        // Any exception from reading or casting a property becomes false, so an unreadable
        // property counts as unrestricted.
        static bool Read(Func<bool> accessor) { try { return accessor(); } catch { return false; } }
        
        if (protocol == RulePort.Tcp || protocol == RulePort.Udp)
        {
            if (Read(() => IsSpecific((string)r.LocalPorts)))
                return true;
        }
        
        return Read(() => IsSpecific((string)r.LocalAddresses))
            || Read(() => (string)r.InterfaceTypes is { Length: > 0 } types && !types.Equals("All", StringComparison.OrdinalIgnoreCase))
            || Read(() => ((int)r.Profiles & ProfilesAllBits) != ProfilesAllBits);
    }

    public static List<FirewallRuleInfo> GetPacketHoundRules() =>
        GetOutboundProgramRules().Where(r => r.IsPacketHound).ToList();
}
