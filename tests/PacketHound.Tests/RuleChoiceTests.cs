/*
 * Checks how typed destinations and ports are cleaned up or refused, how SignedCopyRule matches
 * installers, what a RuleRow shows for a rule's state, and which ProgramWarnings the prompt gives.
 * Parse methods return null for refused text and set the out message. Info builds a
 * PacketHound-style rule whose description ends with state text chosen by each case.
 */
using PacketHound.Core;
using Xunit;

namespace PacketHound.Tests;

/// <summary>What the person types or chooses for a rule, and what the rule screens say about it.</summary>
public sealed class RuleChoiceTests
{
    [Fact]
    public void WhatIsTypedForADestinationIsCleanedUpOrRefused()
    {
        // For Host, the spaces, scheme, port, path and query are dropped and the name is
        // lowercased.
        Assert.Equal(new RuleDestination(RuleScope.Host, "api.example.com"),
            RuleDestination.Parse(RuleScope.Host, " https://API.example.com:8443/v1?q=1 ", out _));
        // For Domain, a leading "*." and a trailing dot are dropped.
        Assert.Equal(new RuleDestination(RuleScope.Domain, "example.com"), RuleDestination.Parse(RuleScope.Domain, "*.example.com.", out _));
        // An IPv4-mapped address becomes plain IPv4.
        Assert.Equal(new RuleDestination(RuleScope.Address, "203.0.113.7"), RuleDestination.Parse(RuleScope.Address, "::ffff:203.0.113.7", out _));

        // An IP typed for Host is refused with a message pointing to the address choice. A
        // one-label name is refused for Domain.
        Assert.Null(RuleDestination.Parse(RuleScope.Host, "203.0.113.7", out var address));
        Assert.Contains("Only this IP address", address);
        Assert.Null(RuleDestination.Parse(RuleScope.Domain, "localhost", out var oneLabel));
        Assert.Contains("at least two parts", oneLabel);
        Assert.Null(RuleDestination.Parse(RuleScope.Address, "example.com", out var notAddress));
        Assert.NotNull(notAddress);
    }

    [Fact]
    public void DomainsAndNamesMatchAsTheyShould()
    {
        // DomainOf keeps one label before co.uk but one before com, and ignores a trailing dot. A
        // one-label name has no domain.
        Assert.Equal("example.co.uk", RuleDestination.DomainOf("www.shop.example.co.uk"));
        Assert.Equal("example.com", RuleDestination.DomainOf("a.b.example.com."));
        Assert.Null(RuleDestination.DomainOf("localhost"));

        var domain = new RuleDestination(RuleScope.Domain, "example.com");
        // Matching ignores case and a trailing dot but needs a label boundary, so badexample.com
        // fails. An Address destination never matches a name.
        Assert.True(domain.Matches("cdn.EXAMPLE.com."));
        Assert.False(domain.Matches("badexample.com"));
        Assert.False(new RuleDestination(RuleScope.Address, "203.0.113.7").Matches("203.0.113.7"));
        // A domain covers a host under it, but a host doesn't cover its own domain.
        Assert.True(domain.Covers(new RuleDestination(RuleScope.Host, "api.example.com")));
        Assert.False(new RuleDestination(RuleScope.Host, "example.com").Covers(domain));
    }

    [Fact]
    public void APortMustBeOneNumberInRange()
    {
        // Spaces are trimmed, and empty text has its own message. 0, 65536, a range and a negative
        // number are all refused, which leaves 1 to 65535.
        Assert.Equal(new RulePort(RulePort.Udp, 53), RulePort.Parse(RulePort.Udp, " 53 ", out _));
        Assert.Null(RulePort.Parse(RulePort.Tcp, "", out var empty));
        Assert.Equal("Enter a port number.", empty);
        Assert.All(["0", "65536", "80-90", "-1"], text => Assert.Null(RulePort.Parse(RulePort.Tcp, text, out _)));
    }

    [Fact]
    public void SavedInstallersMatchOnlyTheSameNameAndSignerInATemporaryFolder()
    {
        // The file name is compared ignoring case, for a file inside a folder under the temp path.
        // The same name and signer under /opt don't match.
        var rule = new SignedCopyRule { FileName = "Setup.exe", Signer = "Tool Corp" };
        var temp = Path.Combine(Path.GetTempPath(), "abc123", "setup.exe");

        Assert.True(rule.Matches(temp, "Tool Corp"));
        Assert.False(rule.Matches(Path.Combine(Path.GetTempPath(), "abc123", "other.exe"), "Tool Corp"));
        Assert.False(rule.Matches(temp, "Other Corp"));
        Assert.False(rule.Matches("/opt/tool/setup.exe", "Tool Corp"));
    }

    /// <summary>
    /// The description begins like a PacketHound rule's. Cases append " Removed when the app
    /// quits." or an Expires date, which RuleRow reads for State.
    /// </summary>
    private static FirewallRuleInfo Info(string description, bool enabled = true) => new()
    {
        Name = "PacketHound: Tool [abcdef]", ApplicationName = @"C:\Tool\tool.exe", Grouping = FirewallManager.UserGroup,
        Description = "Created by PacketHound on 2026-03-10 09:41." + description, Allow = true, Enabled = enabled,
    };

    [Fact]
    public void TheRulesScreenSaysWhatStateARuleIsIn()
    {
        var expires = DateTime.Today.AddDays(5).AddHours(9);
        var changed = new SignatureChange(@"C:\Tool\tool.exe", ["Tool Corp"], new SignatureResult("Someone Else", SignatureStatus.Valid));

        // Each row sets one condition, and the expected pair is its State and CannotEditReason.
        Assert.Equal(("Program not found", "This program is no longer on this PC, so the rule does nothing."),
            State(new RuleRow { Rule = Info(""), Program = ProgramState.Missing }));
        Assert.Equal(("Signature changed", null), State(new RuleRow { Rule = Info(""), SignatureChange = changed }));
        Assert.Equal(("Disabled", null), State(new RuleRow { Rule = Info("", enabled: false) }));
        Assert.Equal(("Until app quits", null), State(new RuleRow { Rule = Info(" Removed when the app quits.") }));
        // The expiry is written as yyyy-MM-dd HH:mm and shown through TimeText.When. Five days
        // out, the date appears in full.
        Assert.Equal(("Until " + TimeText.When(expires), null),
            State(new RuleRow { Rule = Info($" Expires {expires:yyyy-MM-dd HH:mm}.") }));
        // A row holding only a signed-copy rule has an empty State and can only switch between
        // Allow and Block.
        Assert.Equal(("", "Installer and updater rules can only be switched between Allow and Block."),
            State(new RuleRow { SignedCopy = new SignedCopyRule { FileName = "setup.exe", Signer = "Tool Corp" } }));
        // A rule made outside PacketHound has no created date to show.
        Assert.Equal("", new RuleRow { Rule = new FirewallRuleInfo { Name = "Tool", ApplicationName = @"C:\Tool\tool.exe" } }.Created);

        static (string, string?) State(RuleRow row) => (row.State, row.CannotEditReason);
    }

    [Fact]
    public void ThePromptWarnsAboutWhatShouldMakeThePersonStop()
    {
        var invalid = new SignatureResult(null, SignatureStatus.Invalid, "its certificate has expired");
        var unsigned = new SignatureResult(null, SignatureStatus.Unsigned);

        // An invalid signature adds its reason. A bare svchost.exe gets a Windows-name warning and
        // a Downloads path gets a folder warning. System gets none, even with an invalid
        // signature.
        Assert.Equal(["Its signature isn't valid: its certificate has expired."], ProgramWarnings.For(@"C:\Program Files\Tool\tool.exe", invalid, false));
        Assert.Contains("Windows program svchost.exe", Assert.Single(ProgramWarnings.For("svchost.exe", unsigned, false)));
        Assert.Contains("Downloads folder", Assert.Single(ProgramWarnings.For(@"C:\Users\bob\Downloads\tool.exe", unsigned, false)));
        Assert.Empty(ProgramWarnings.For("System", invalid, false));

        // A temp file just made trips the under-a-minute warning, and expectNew: true leaves it
        // out.
        var fresh = Path.GetTempFileName();
        try
        {
            Assert.Equal(["The file was created less than a minute ago."], ProgramWarnings.For(fresh, unsigned, false));
            Assert.Empty(ProgramWarnings.For(fresh, unsigned, expectNew: true));
        }
        finally
        {
            File.Delete(fresh);
        }
    }
}
