using System;
using System.Collections.Generic;

namespace PacketHound.Core;

public static partial class FirewallManager
{
    /// <summary>Dump all restorable outbound firewall rules to a list of SavedRule objects for backup.</summary>
    public static List<SavedRule> GetRulesForBackup()
    {
        var results = new List<SavedRule>();
        dynamic policy = CreatePolicy();

        foreach (dynamic rule in policy.Rules)
        {
            // A rule whose properties can't be read is skipped, so one bad rule doesn't abort the
            // whole backup.
            try
            {
                // Only outbound rules are backed up; inbound rules are skipped.
                if ((int)rule.Direction != DirectionOut)
                    continue;

                var saved = new SavedRule
                {
                    Name         = (string?)rule.Name ?? "",
                    Description  = (string?)rule.Description ?? "",
                    Application  = (string?)rule.ApplicationName ?? "",
                    Service      = (string?)rule.ServiceName,
                    Protocol     = (int)rule.Protocol,
                    LocalAddresses  = (string?)rule.LocalAddresses,
                    RemoteAddresses = (string?)rule.RemoteAddresses,
                    Allow        = (int)rule.Action == ActionAllow,
                    Enabled      = (bool)rule.Enabled,
                    Group        = (string?)rule.Grouping ?? "",
                    Profiles     = (int)rule.Profiles,
                    InterfaceTypes = (string?)rule.InterfaceTypes,
                };

                // Rules that fail IsRestorable are left out, so the port and ICMP reads below run
                // only for kept rules.
                if (!saved.IsRestorable)
                    continue;

                // Ports only for TCP/UDP and ICMP types only for protocols 1 and 58, the same
                // split PrepareSavedRule writes back.
                if (saved.Protocol is RulePort.Tcp or RulePort.Udp)
                {
                    saved.LocalPorts  = (string?)rule.LocalPorts;
                    saved.RemotePorts = (string?)rule.RemotePorts;
                }
                else if (saved.Protocol is 1 or 58)
                {
                    saved.IcmpTypesAndCodes = (string?)rule.IcmpTypesAndCodes;
                }

                results.Add(saved);
            }
            catch { }
        }

        return results;
    }
}
