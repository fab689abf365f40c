using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PacketHound.Core;

/// <summary>
/// Manages PacketHound-owned Windows Firewall rules via COM (no netsh.exe needed).
/// Every rule we create includes a stable 6-char hash token so we can always manage
/// our own rules even when the app's display name is unknown (e.g. just a SID).
/// </summary>
public static partial class FirewallManager
{
    /// <summary>
    /// Returns the address in canonical text form (an IPv4-mapped IPv6 address becomes plain
    /// IPv4), or null if the string isn't a single IP address (a prefix other than a host
    /// mask counts as a range). Used to normalise IPv4 vs. IPv4-mapped IPv6 variants so they
    /// compare equal.
    /// </summary>
    public static string? NormalizeAddress(string text)
    {
        string[] parts = text.Trim().Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out IPAddress? ip))
            return null;
        bool mask = parts.Length == 2;
        if (mask)
        {
            string m = parts[1];
            mask = m != "255.255.255.255" && m != "32" && m != "128";
        }
        if (mask)
            return null;
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        // Rebuilding from the raw bytes drops any IPv6 scope id, so "fe80::1%12" and "fe80::1"
        // give the same text.
        return new IPAddress(ip.GetAddressBytes()).ToString();
    }

    /// <summary>
    /// Ranges, "*" and other entries that aren't single addresses are dropped, so the set holds
    /// only comparable host addresses.
    /// </summary>
    private static HashSet<string> ParseAddresses(string remoteAddresses) =>
        remoteAddresses.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeAddress).OfType<string>().ToHashSet();

    /// <summary>
    /// Profile types accepted everywhere: Domain (1), Private (2) and Public (4).
    /// </summary>
    public static readonly int[] Profiles = [1, 2, 4];

    /// <summary>
    /// Matches the expiry stamp PacketHound appends to a rule's Description.
    /// </summary>
    internal static readonly Regex ExpiresPattern =
        new(@"\s*Expires (\d{4}-\d{2}-\d{2} \d{2}:\d{2})\.",
            RegexOptions.CultureInvariant);

    /// <summary>The signer a rule records:
    /// <c> (signed by “Name”)</c> in its Description. The name is matched up to the
    /// closing quote mark, so it may contain commas.</summary>
    internal static readonly Regex SignerPattern =
        new(@"signed by “([^”]+)”", RegexOptions.CultureInvariant);
    /// <summary>
    /// Takes the optional leading space and the parentheses too, so removing the note leaves no
    /// stray blank.
    /// </summary>
    private static readonly Regex SignerNotePattern = new(
        @"\s?\(signed by “[^”]+”\)", RegexOptions.CultureInvariant);

    /// <summary>Rewrite (or remove) the recorded-signer note inside a rule's Description,
    /// in place. Rules without such a note are left untouched.</summary>
    public static void SetRecordedSigner(string ruleName, string? signer)
    {
        dynamic policy = CreatePolicy();
        dynamic rule = policy.Rules.Item(ruleName);
        string description = rule.Description ?? "";
        if (!SignerNotePattern.IsMatch(description))
            return;   // only rules that recorded a signer get a note to manage
        // Only the first note is replaced; when SignerNote gives null the note is replaced with
        // empty text and so removed.
        rule.Description = SignerNotePattern.Replace(description, _ => SignerNote(signer) ?? "", 1);
        Log.Info($"Rule '{ruleName}': recorded signer " + (signer == null ? "removed" : "changed to " + signer));
    }

    /// <summary>Delete PacketHound rules whose temp expiry has passed (on/before <paramref name="upTo"/>,
    /// or every timed rule when it is null); returns what was removed so callers can drop the
    /// matching allow entries.</summary>
    public static List<FirewallRuleInfo> RemoveTimedRules(DateTime? upTo = null)
    {
        // Rules without an expiry stamp are never due; the upTo bound is inclusive.
        var due = GetPacketHoundRules()
            .Where(r => r.Expires is { } e && (upTo == null || e <= upTo.Value))
            .ToList();
        // The due list is fixed before removing, so the returned list is exactly what was removed.
        foreach (FirewallRuleInfo r in due)
            RemoveRule(r.Name);
        return due;
    }

    /// <summary>Remove a single PacketHound rule by exact name.</summary>
    public static void RemoveRule(string ruleName)
    {
        dynamic policy = CreatePolicy();
        policy.Rules.Remove(ruleName);
        Log.Info($"Rule '{ruleName}' removed");
    }

    /// <summary>
    /// Remove every rule PacketHound owns for the given application path.
    /// Matches by the ApplicationName field so it works even if the user renamed the rule.
    /// </summary>
    public static void RemovePacketHoundRulesFor(string appPath)
    {
        // Stored ApplicationName values are already normalised by GetOutboundProgramRules, so the
        // key must be too.
        string key = NormalizePath(appPath);
        foreach (FirewallRuleInfo r in GetPacketHoundRules().Where(r => PathEquals(r.ApplicationName, key)))
            RemoveRule(r.Name);
    }

    /// <summary>
    /// Remove temporary allow rules — for one app, or for everything when
    /// <paramref name="appPath"/> is null. Permanent rules survive.
    /// Returns how many rules were removed.
    /// </summary>
    public static int RemoveTemporaryRules(string? appPath = null)
    {
        // A null key means every app's temporary rules.
        string? key = appPath == null ? null : NormalizePath(appPath);
        var temp = GetPacketHoundRules()
            .Where(r => r.IsTemporary && (key == null || PathEquals(r.ApplicationName, key!)))
            .ToList();
        foreach (FirewallRuleInfo r in temp)
            RemoveRule(r.Name);
        return temp.Count;
    }

    /// <summary>Remove every rule PacketHound owns (used when Windows' defaults are restored and the rules deleted).</summary>
    public static int RemoveAllPacketHoundRules()
    {
        var all = GetPacketHoundRules();
        foreach (FirewallRuleInfo r in all)
            RemoveRule(r.Name);
        return all.Count;
    }

    /// <summary>
    /// Builds a rule name from the display name plus a 6-char hash token of the app path
    /// (and destination/port, if any), so the same app always gets the same token.
    /// </summary>
    private static string BuildRuleName(string displayName, string appPath, RuleDestination? destination = null, RulePort? port = null)
    {
        string name = displayName.Replace('|', '-').Trim();
        // Long display names are cut to 60 characters plus an ellipsis; the token still tells the
        // rules apart.
        if (name.Length > 60)
            name = name[..60].TrimEnd() + "…";
        // Lowercased so paths differing only in case give the same token, matching the
        // case-insensitive PathEquals.
        string identity = NormalizePath(appPath).ToLowerInvariant();
        if (destination != null)
            identity += $"|{destination.Scope}|{destination.Target.ToLowerInvariant()}";
        if (port != null)
            identity += $"|port|{port.Protocol}|{port.Port}";
        if (destination != null || port != null)
            name += " → " + string.Join(", ", new[] { destination?.Label, port?.ShortLabel }.OfType<string>());
        // The first 6 hex digits (24 bits) of SHA-1 over e.g. "c:\tools\app.exe|port|6|443"; the
        // same identity always yields the same token.
        string token = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(identity)))[..6].ToLowerInvariant();
        return $"{RulePrefix}{name} [{token}]";
    }

    /// <summary>Normalise a path for matching: trim quotes/whitespace, expand env vars and
    /// resolve it to a full path. Callers comparing GetPacketHoundRules() entries should
    /// use this too.</summary>
    public static string NormalizePath(string path)
    {
        // Quotes are trimmed before expansion, so "\"%ProgramFiles%\\x.exe\"" expands and
        // resolves.
        path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        // Not a real path - the "System" pseudo-app key. GetFullPath would treat it as a
        // relative name and resolve it against the current directory.
        if (path.Equals("System", StringComparison.OrdinalIgnoreCase))
            return "System";
        // If GetFullPath rejects the text, the expanded string is used as the key.
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    /// <summary>Case-insensitive ordinal comparison of app identity keys.</summary>
    public static bool PathEquals(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty and "*" both mean the rule sets no condition on that field.
    /// </summary>
    internal static bool IsSpecific(string value) => !string.IsNullOrEmpty(value) && value != "*";
}
