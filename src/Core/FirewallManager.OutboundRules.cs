/*
 * Builds a list of outbound firewall rules that name a program. It walks the rules of the policy
 * from CreatePolicy and skips any that are not outbound or have no application. For each remaining
 * rule it records protocol, addresses, ports, service and local conditions. Rules in UserGroup
 * also get a destination read from their description and, unless IsSelfRule matches the name, a
 * port.
 */
using System;
using System.Collections.Generic;

namespace PacketHound.Core
{
    public static partial class FirewallManager
    {
        public static List<FirewallRuleInfo> GetOutboundProgramRules()
        {
            var list = new List<FirewallRuleInfo>();
            dynamic policy = CreatePolicy();
            foreach (dynamic rule in policy.Rules)
            {
                try
                {
                    // An exception while reading a rule skips only that rule through the empty
                    // catch below.
                    if ((int)rule.Direction != DirectionOut)
                    {
                        continue;
                    }
                    string appName = rule.ApplicationName;
                    if (string.IsNullOrWhiteSpace(appName))
                    {
                        continue;
                    }
                    int proto = rule.Protocol;
                    string addrs = rule.RemoteAddresses ?? "*";
                    // Remote ports are read only for TCP or UDP, so other protocols stay "*" here.
                    string ports = "*";
                    if (proto == RulePort.Tcp || proto == RulePort.Udp)
                    {
                        ports = rule.RemotePorts ?? "*";
                    }
                    string svc = rule.ServiceName;
                    // A service of "*" matches any service, so it does not narrow the rule.
                    bool hasSvc = !string.IsNullOrEmpty(svc) && svc != "*";
                    bool hasLocal = HasLocalConditions(rule, proto);
                    string grouping = rule.Grouping ?? "";
                    string desc = rule.Description ?? "";
                    RuleDestination dest = grouping == UserGroup ? RuleDestination.FromDescription(desc) : null;
                    string ruleName = rule.Name ?? "";
                    RulePort rulePort = grouping == UserGroup && !IsSelfRule(ruleName) ? RulePort.FromRule(proto, ports) : null;
                    // IsScoped flags any narrowing condition. HasOtherConditions leaves out
                    // conditions already held in Destination or Port: a UserGroup TCP rule whose
                    // port gives a RulePort is not flagged for its protocol, but the same rule
                    // outside UserGroup is.
                    list.Add(new FirewallRuleInfo
                    {
                        Name = ruleName,
                        ApplicationName = NormalizePath(appName),
                        Allow = (int)rule.Action == ActionAllow,
                        Enabled = rule.Enabled,
                        Grouping = grouping,
                        Description = desc,
                        Destination = dest,
                        Port = rulePort,
                        Addresses = dest != null ? ParseAddresses(addrs) : new HashSet<string>(),
                        IsScoped = proto != ProtocolAny || addrs != "*" || ports != "*" || hasSvc || hasLocal,
                        HasOtherConditions = proto != ProtocolAny && rulePort == null
                                           || addrs != "*" && dest == null
                                           || hasSvc
                                           || hasLocal
                    });
                }
                catch { }
            }
            return list;
        }
    }
}
