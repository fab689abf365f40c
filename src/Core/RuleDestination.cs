using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace PacketHound.Core;

/// <summary>What a rule is about, in a form it can be written into one.</summary>
public sealed record RuleDestination(RuleScope Scope, string Target)
{
    /// <summary>Reads back what <see cref="DescriptionText"/> wrote.</summary>
    static readonly Regex DescriptionPattern = new(
        @"Only connections to (address|host|domain) (\S+)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Second-level labels under which country-code domains are registered, such as <c>co</c> in <c>example.co.uk</c>.
    /// </summary>
    static readonly string[] CountrySecondLevels =
        ["co", "com", "net", "org", "gov", "ac", "edu", "ne", "or", "go", "gv"];

    /// <summary>
    /// Lowercase only, so Parse lowercases first. Underscores are allowed, each label is 1–63
    /// characters, the whole name is at most 253, and there is no trailing dot.
    /// </summary>
    static readonly Regex HostNamePattern = new(
        @"^(?=.{1,253}$)[a-z0-9_]([a-z0-9_-]{0,61}[a-z0-9_])?(\.[a-z0-9_]([a-z0-9_-]{0,61}[a-z0-9_])?)*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// A domain shows as "*.example.com". Parse strips that "*." again when it is typed back.
    /// </summary>
    public string Label => Scope == RuleScope.Domain ? "*." + Target : Target;

    /// <summary>
    /// What a new rule for it says in its description, which the screens show too.
    /// </summary>
    /// <remarks>
    /// Also how <see cref="FromDescription"/> reads the scope back, because Windows doesn't store it.
    /// </remarks>
    public string DescriptionText => Scope switch
    {
        RuleScope.Address => $"Only connections to address {Target}.",
        RuleScope.Host => $"Only connections to host {Target}.",
        _ => $"Only connections to domain {Target} and its subdomains.",
    };

    /// <summary>Whether <paramref name="hostName"/> is this destination or, for a domain, one under it.</summary>
    public bool Matches(string hostName)
    {
        // The trailing dot of a fully qualified name is ignored.
        string host = hostName.TrimEnd('.');
        return Scope switch
        {
            RuleScope.Host => host.Equals(Target, StringComparison.OrdinalIgnoreCase),
            RuleScope.Domain => host.Equals(Target, StringComparison.OrdinalIgnoreCase) ||
                                host.EndsWith("." + Target, StringComparison.OrdinalIgnoreCase),

            // An address can never be the name something resolves to.
            _ => false,
        };
    }

    /// <summary>Whether two destinations are the same thing for finding a rule that has one.</summary>
    /// <remarks>
    /// Two nulls are the same; otherwise the scope has to match, and the target ignoring case.
    /// </remarks>
    public static bool Same(RuleDestination? a, RuleDestination? b)
    {
        return a is null
            ? b is null
            : b is not null && a.Scope == b.Scope && a.Target.Equals(b.Target, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a rule for this destination also covers <paramref name="other"/>.
    /// </summary>
    /// <remarks>
    /// A host is covered by a name that matches it, a domain only by a domain that matches it,
    /// and an address only by the same address.
    /// </remarks>
    public bool Covers(RuleDestination other) => other.Scope switch
    {
        RuleScope.Host => Matches(other.Target),
        RuleScope.Domain => Scope == RuleScope.Domain && Matches(other.Target),
        _ => Scope == RuleScope.Address && Target == other.Target,
    };

    /// <summary>
    /// What the person typed, turned into a destination a rule can be about.
    /// </summary>
    /// <remarks>
    /// Accepts text that was copied from a URL rather than typed here, of which only the host is
    /// kept, a trailing dot, and for a domain the leading <c>*.</c> that is only how the rule
    /// itself is written.
    /// </remarks>
    public static RuleDestination? Parse(RuleScope scope, string text, out string? error)
    {
        error = null;

        string value = text.Trim();
        // Only text containing "://" is read as a URL, so "example.com:443" stays as typed and
        // fails the pattern.
        if (value.Contains("://") && Uri.TryCreate(value, UriKind.Absolute, out var url))
        {
            // Only the host, without scheme, port or path; an IPv6 host comes in brackets.
            value = url.Host.Trim('[', ']');
        }

        if (scope != RuleScope.Address && value.StartsWith("*.", StringComparison.Ordinal))
        {
            value = value[2..];
        }

        // Lowercased here because HostNamePattern accepts lowercase letters only.
        value = value.TrimEnd('.').ToLowerInvariant();
        if (value.Length == 0)
        {
            return null;
        }

        if (scope == RuleScope.Address)
        {
            // The dot-or-colon check stops a bare number like "1234" from passing as an IPv4
            // address.
            if (value.Contains('.') || value.Contains(':'))
            {
                string? normalized = FirewallManager.NormalizeAddress(value);
                if (normalized is not null)
                {
                    return new RuleDestination(scope, normalized);
                }
            }

            error = "Enter a single IP address, such as 203.0.113.7 or 2001:db8::1.";
            return null;
        }

        // A host name is never a bare address, so one was typed by mistake rather than being a
        // name that doesn't resolve.
        if (IPAddress.TryParse(value, out _) && (value.Contains('.') || value.Contains(':')))
        {
            error = "That's an IP address. Choose “Only this IP address” for it.";
            return null;
        }

        // Punycode, because that's the form it appears in on the wire and the one the firewall matches.
        try
        {
            // "bücher.example" becomes "xn--bcher-kva.example".
            value = new IdnMapping().GetAscii(value);
        }
        catch (ArgumentException)
        {
            // Left as typed; the pattern below rejects it.
        }

        if (!HostNamePattern.IsMatch(value))
        {
            error = scope == RuleScope.Host
                ? "Enter a host name, such as api.example.com."
                : "Enter a domain, such as example.com.";
            return null;
        }

        // A single label such as "com" is refused as a domain, while a host can still be one
        // label, such as "intranet".
        if (scope == RuleScope.Domain && !value.Contains('.'))
        {
            error = "Enter a domain with at least two parts, such as example.com.";
            return null;
        }

        return new RuleDestination(scope, value);
    }

    /// <summary>What a rule's description says its destination is.</summary>
    public static RuleDestination? FromDescription(string description)
    {
        var match = DescriptionPattern.Match(description);
        if (!match.Success)
        {
            return null;
        }

        var scope = match.Groups[1].Value switch
        {
            "address" => RuleScope.Address,
            "host" => RuleScope.Host,
            _ => RuleScope.Domain,
        };

        // \S+ picks up the sentence's full stop: "host api.example.com." must become
        // "api.example.com".
        return new RuleDestination(scope, match.Groups[2].Value.TrimEnd('.'));
    }

    /// <summary>The domain part of a host name, or <c>null</c> if it doesn't have one.</summary>
    /// <remarks>
    /// Two parts for an ordinary domain, three for one under a few country-code ones
    /// (<c>example.co.uk</c> is the domain, <c>uk</c> is not). Knowing the real public-suffix
    /// list would be nice; not nice enough for a list of a few dozen.
    /// </remarks>
    public static string? DomainOf(string hostName)
    {
        string[] labels = hostName.TrimEnd('.').ToLowerInvariant().Split('.');
        if (labels.Length < 2 || IPAddress.TryParse(hostName, out _))
        {
            return null;
        }

        // Two parts for an ordinary domain (`example.com`), three for one under a
        // few country-code suffixes (`example.co.uk` is the domain, `uk` is not).
        int take = labels.Length >= 3 && labels[^1].Length == 2 && CountrySecondLevels.Contains(labels[^2])
                                ? 3
                                : 2;
        return string.Join('.', labels[^take..]);
    }
}
