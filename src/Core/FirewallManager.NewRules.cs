using System.Globalization;
using System.IO;

namespace PacketHound.Core;

public static partial class FirewallManager
{
    /// <summary>
    /// Appends new addresses to an existing blocking rule, dropping the oldest
    /// ones when the list would exceed <see cref="MaxRemoteAddresses"/>.
    /// </summary>
    public static bool AddRemoteAddresses(string ruleName, IEnumerable<string> addresses)
    {
        dynamic policy = CreatePolicy();
        dynamic? rule = policy.Rules.Item(ruleName);
        // A missing remote list is treated as "*".
        string remote = (string?)rule.RemoteAddresses ?? "*";
        if (remote == "*") return false;  // already blocks everywhere
        var existing = ParseAddresses(remote);
        var fresh = addresses.Select(NormalizeAddress).OfType<string>()
            .Where(a => !existing.Contains(a)).Distinct().ToList();
        if (fresh.Count == 0) return false;
        // Existing entries keep their text and order (ranges included) with new ones appended, so
        // list order is age. With a limit of 100, 98 existing plus 5 new drops the first 3.
        var all = remote.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Concat(fresh).ToList();
        if (all.Count > MaxRemoteAddresses)       // drop the oldest ones
            all = all.Skip(all.Count - MaxRemoteAddresses).ToList();
        rule.RemoteAddresses = string.Join(",", all);
        Log.Info($"Rule '{ruleName}': added {string.Join(", ", fresh)}");
        return true;
    }

    /// <summary>
    /// Description stamped onto PacketHound rules: the creation date and note,
    /// the destination if any, a remark for temporary rules and an optional
    /// expiry date.
    /// </summary>
    static string Describe(
        string note, RuleDestination? destination, bool temporary, DateTime? expires = null)
    {
        // Invariant culture keeps fixed digits, so the stamp reads back the same on any locale.
        string text = string.Create(CultureInfo.InvariantCulture,
            $"Created by PacketHound on {DateTime.Now:yyyy-MM-dd HH:mm}{note}.");
        if (destination != null) text += " " + destination.DescriptionText;
        if (temporary) text += " " + TemporaryMarker;
        // Must keep the form "Expires yyyy-MM-dd HH:mm." that ExpiresPattern and ExpiresFrom parse
        // back.
        if (expires is { } at)
            text += string.Create(CultureInfo.InvariantCulture, $" Expires {at:yyyy-MM-dd HH:mm}.");
        return text;
    }

    /// <summary>
    /// Creates one outbound rule for a program, allowing or blocking it.
    /// A null remote list leaves the rule's default of every address.
    /// </summary>
    static void AddRule(
        string name, string appPath, bool allow, string grouping,
        string description, string? remoteAddresses = null, RulePort? port = null)
    {
        dynamic rule = Activator.CreateInstance(ComType("HNetCfg.FWRule"))!;
        rule.Name = name;
        rule.Description = description;
        rule.ApplicationName = appPath;
        // Protocol is set before RemotePorts; port conditions apply only to TCP and UDP.
        rule.Protocol = port?.Protocol ?? ProtocolAny;
        if (port != null)
            rule.RemotePorts = port.Port.ToString(CultureInfo.InvariantCulture);
        if (remoteAddresses != null) rule.RemoteAddresses = remoteAddresses;
        rule.Direction = DirectionOut;
        rule.Action = allow ? ActionAllow : ActionBlock;
        rule.Profiles = ProfilesAll;
        rule.InterfaceTypes = "All";
        rule.Grouping = grouping;
        rule.Enabled = true;

        // The rule is fully configured before it is added to the policy.
        dynamic policy = CreatePolicy();
        policy.Rules.Add(rule);
    }

    /// <summary>Our own update-check rule uses the same naming convention.</summary>
    static bool IsSelfRule(string name) =>
        name.StartsWith(RulePrefix + SelfRuleTitle + " [",
            StringComparison.Ordinal);
}
