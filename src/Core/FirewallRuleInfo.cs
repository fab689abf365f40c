/*
 * Holds a read-only snapshot of one firewall rule's settings. Its derived properties read the
 * rule's Name and Description text using markers and patterns from FirewallManager. The expiry,
 * signer and temporary flags are read only for rules whose Grouping is one of FirewallManager's
 * two groups.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace PacketHound.Core
{
    public sealed class FirewallRuleInfo
    {
        public string Name { get; init; } = "";
        public string ApplicationName { get; init; } = "";
        public string Grouping { get; init; } = "";
        public string Description { get; init; } = "";
        public bool Allow { get; init; }
        public bool Enabled { get; init; }
        public bool IsScoped { get; init; }
        public bool HasOtherConditions { get; init; }
        public RuleDestination? Destination { get; init; }
        public RulePort? Port { get; init; }
        public IReadOnlySet<string> Addresses { get; init; } = new HashSet<string>();
        public bool IsLimited => Destination != null || Port != null;
        public string ScopeLabel => RuleScopeText.For(Destination, Port, "Any connection");

        /// <summary>
        /// Uses an ordinal, case-sensitive search for the marker.
        /// </summary>
        public bool IsTemporary => IsPacketHound && Description.Contains(FirewallManager.TemporaryMarker, StringComparison.Ordinal);

        public DateTime? Expires => IsPacketHound ? FirewallManager.ExpiresFrom(Description) : null;

        public string? Signer
        {
            get
            {
                if (!IsPacketHound)
                {
                    return null;
                }
                var match = FirewallManager.SignerPattern.Match(Description);
                // Returns the first capture group of SignerPattern. It is null for rules outside
                // both groups or when there is no match.
                return match.Success ? match.Groups[1].Value : null;
            }
        }

        /// <summary>
        /// Grouping is compared ordinally, so a difference in case means the rule is not counted.
        /// </summary>
        public bool IsPacketHound => Grouping is FirewallManager.UserGroup or FirewallManager.WindowsGroup;
        public bool IsWindowsAuto => Grouping == FirewallManager.WindowsGroup;

        public DateTime? Created
        {
            get
            {
                // Unlike Expires, this parses any rule's Description. The first "on yyyy-MM-dd
                // HH:mm" match is used, and the result has an unspecified DateTimeKind. An
                // impossible value such as month 13 gives null.
                var match = Regex.Match(Description, @"on (\d{4}-\d{2}-\d{2} \d{2}:\d{2})");
                return match.Success && DateTime.TryParseExact(
                    match.Groups[1].Value, "yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var created)
                    ? created : null;
            }
        }

        public string DisplayName
        {
            get
            {
                var name = Name.StartsWith(FirewallManager.RulePrefix, StringComparison.Ordinal) ? Name[FirewallManager.RulePrefix.Length..] : Name;
                // Removes a trailing lowercase six-hex-digit tag, so "Foo [a1b2c3]" becomes "Foo".
                name = Regex.Replace(name, @"\s*\[[0-9a-f]{6}\]$", "");
                var arrow = name.LastIndexOf(" → ", StringComparison.Ordinal);
                return IsLimited && arrow > 0 ? name[..arrow] : name;
            }
        }
    }
}
