/*
 * Creates and edits Windows Firewall rules through COM: each method opens a fresh policy with
 * CreatePolicy, adds or looks up a rule by name, sets its properties and logs the change.
 * EnsureSelfRule first checks the existing rules by name, so repeated calls add nothing.
 */
using System.Globalization;

namespace PacketHound.Core;

public static partial class FirewallManager
{
    /// <summary>
    /// Ensure the outbound HTTPS rule PacketHound uses for its update checks exists.
    /// Idempotent: the rule is only created when no rule of that name is present.
    /// </summary>
    public static void EnsureSelfRule(string exePath)
    {
        // The name is built from the title and the executable path, so a different path gives a
        // separate rule.
        var name = BuildRuleName(SelfRuleTitle, exePath, null, null);
        if (GetPacketHoundRules().Any(r => r.Name == name)) return;

        dynamic r = Activator.CreateInstance(ComType("HNetCfg.FWRule"))!;
        r.Name = name;
        r.Description = string.Create(CultureInfo.InvariantCulture, $"Created by PacketHound on {DateTime.Now:yyyy-MM-dd HH:mm} so it can check for updates.");
        r.ApplicationName = exePath;
        r.Protocol = RulePort.Tcp;
        r.RemotePorts = "443";
        r.Direction = DirectionOut;
        r.Action = ActionAllow;
        r.Profiles = ProfilesAll;
        r.InterfaceTypes = "All";
        r.Grouping = UserGroup;
        r.Enabled = true;

        dynamic policy = CreatePolicy();
        policy.Rules.Add(r);
        Log.Info("Update-check rule created for " + exePath);
    }

    public static void ChangeRuleAction(string ruleName, bool allow)
    {
        dynamic policy = CreatePolicy();
        var rule = policy.Rules.Item(ruleName);
        rule.Action = allow ? ActionAllow : ActionBlock;
        rule.Grouping = UserGroup;
        rule.Enabled = true;
        Log.Info("Rule '" + ruleName + "' changed to " + (allow ? "Allow" : "Block"));
    }

    public static void MakePermanent(string ruleName)
    {
        dynamic policy = CreatePolicy();
        var rule = policy.Rules.Item(ruleName);
        // A null description becomes empty so that the string calls below can run.
        string desc = (string)rule.Description ?? "";
        // Strips the temporary marker, then the expiry text, then any trailing whitespace.
        rule.Description = ExpiresPattern.Replace(desc.Replace(TemporaryMarker, ""), "").TrimEnd();
        Log.Info("Rule '" + ruleName + "' made permanent");
    }
}
