using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace PacketHound.Core;

/// <summary>
/// Manages PacketHound's Windows Firewall rules through the INetFwPolicy2 COM API.
/// </summary>
public static partial class FirewallManager
{
    /// <summary>
    /// A firewall rule COM object built from a saved definition, not yet added to the set.
    /// </summary>
    public static object PrepareSavedRule(SavedRule saved)
    {
        // Rules the backup would skip can't be prepared either.
        if (!saved.IsRestorable) throw new ArgumentException("Not a PacketHound rule.", nameof(saved));

        dynamic rule = Activator.CreateInstance(ComType("HNetCfg.FWRule"))!;
        rule.Name = saved.Name;
        rule.Description = saved.Description;
        rule.ApplicationName = saved.Application;
        // Empty or "*" values are not written, leaving the new rule's default of any.
        if (IsSpecific(saved.Service)) rule.ServiceName = saved.Service;
        rule.Protocol = saved.Protocol;
        // Ports are written only for TCP/UDP, as the backup read them.
        if (saved.Protocol == RulePort.Tcp || saved.Protocol == RulePort.Udp)
        {
            if (IsSpecific(saved.LocalPorts)) rule.LocalPorts = saved.LocalPorts;
            if (IsSpecific(saved.RemotePorts)) rule.RemotePorts = saved.RemotePorts;
        }
        if ((saved.Protocol == 1 || saved.Protocol == 58) && IsSpecific(saved.IcmpTypesAndCodes)) // ICMPv4, ICMPv6
            rule.IcmpTypesAndCodes = saved.IcmpTypesAndCodes;
        if (IsSpecific(saved.LocalAddresses)) rule.LocalAddresses = saved.LocalAddresses;
        if (IsSpecific(saved.RemoteAddresses)) rule.RemoteAddresses = saved.RemoteAddresses;
        rule.Direction = DirectionOut;
        rule.Action = saved.Allow ? ActionAllow : ActionBlock;
        rule.Profiles = saved.Profiles;
        // An empty saved value falls back to "All".
        rule.InterfaceTypes = string.IsNullOrEmpty(saved.InterfaceTypes) ? "All" : saved.InterfaceTypes;
        rule.Grouping = saved.Group;
        rule.Enabled = saved.Enabled;
        return rule;
    }

    /// <summary>Adds a rule prepared by <see cref="PrepareSavedRule"/>.</summary>
    public static void AddPreparedRule(object rule)
    {
        dynamic policy = CreatePolicy();
        policy.Rules.Add(rule);
    }

    /// <summary>
    /// Reads the expiry time written into a rule's description, or null when there is none.
    /// </summary>
    public static DateTime? ExpiresFrom(string description)
    {
        // Only the first stamp counts; a stamp with an impossible date gives null instead of
        // throwing. The parsed time has unspecified kind and was written in local time.
        Match m = ExpiresPattern.Match(description);
        return m.Success
            && DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime when)
            ? when : null;
    }

    /// <summary>
    /// Allows or blocks one program at once: removes any PacketHound rule already out for
    /// it and adds one rule. Returns the rule name. Windows components go in their own
    /// group, so the owner can tell them apart from programs they actually installed.
    /// </summary>
    public static string SetAppRule(string appPath, string displayName, bool allow, bool windowsComponent,
                                    bool untilReboot = false, string? note = null, DateTime? until = null)
    {
        // Removes every PacketHound rule for the app, including destination- and port-limited
        // ones.
        RemovePacketHoundRulesFor(appPath);
        // For Windows components the fixed note replaces any note the caller passed.
        note = windowsComponent ? " (Windows component, allowed automatically)" : (note ?? "");
        string name = BuildRuleName(displayName, appPath, null, null);
        // untilReboot is written as the temporary marker; until becomes the expiry stamp.
        AddRule(name, appPath, allow, windowsComponent ? WindowsGroup : UserGroup, Describe(note, null, untilReboot, until));
        Log.Info($"{(allow ? "Allow" : "Block")} rule created for {appPath}"
                 + $"{(windowsComponent ? " (Windows)" : "")}{Lifetime(untilReboot, until)}");
        return name;
    }

    /// <summary>
    /// Allows or blocks one program, limited to a destination and/or a set of ports.
    /// </summary>
    /// <param name="addresses">
    /// One address, a range, or several. The firewall takes them all on the one rule.
    /// Ignored when <paramref name="destination"/> is null, which means no address limit.
    /// </param>
    /// <remarks>
    /// No more than <see cref="MaxRemoteAddresses"/> go on a single rule.
    /// </remarks>
    public static string SetLimitedRule(string appPath, string displayName, bool allow,
                                        RuleDestination? destination, RulePort? port,
                                        IEnumerable<string> addresses, bool untilReboot,
                                        DateTime? expires = null, string? note = null)
    {
        // With neither limit the caller wants SetAppRule.
        if (destination is null && port is null)
            throw new ArgumentException("A limited rule needs a destination or a port.", nameof(destination));

        string? addressList = null;
        if (destination is not null)
        {
            // Invalid entries and ranges are dropped and duplicates merged after normalising; past
            // MaxRemoteAddresses the rest are dropped without error.
            var cleaned = (addresses ?? Enumerable.Empty<string>()).Select(NormalizeAddress).OfType<string>()
                .Distinct().Take(MaxRemoteAddresses).ToList();
            if (cleaned.Count == 0) throw new ArgumentException("No valid IP address for the rule.", nameof(addresses));
            addressList = string.Join(',', cleaned);
        }

        // The name includes destination and port, so rules with different limits for one app
        // coexist.
        string name = BuildRuleName(displayName, appPath, destination, port);
        // A rule already out under the same name is replaced.
        if (GetPacketHoundRules().Any(r => r.Name == name)) RemoveRule(name);
        AddRule(name, appPath, allow, UserGroup,
                Describe(note ?? "", destination, untilReboot, expires), addressList, port);
        string count = addressList is null ? ""
            : $" ({addressList.Count(ch => ch == ',') + 1} addresses)";
        Log.Info($"{(allow ? "Allow" : "Block")} rule for {appPath} → "
                 + $"{RuleScopeText.For(destination, port, "Any connection")}{count}{Lifetime(untilReboot, expires)}");
        return name;
    }

    /// <summary>
    /// A temporary rule is described by its lifetime even if it also has an expiry.
    /// </summary>
    static string Lifetime(bool temporary, DateTime? expires)
        => temporary ? " until it quits"
         : expires is { } when ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $" until {when:yyyy-MM-dd HH:mm}")
         : "";
}
