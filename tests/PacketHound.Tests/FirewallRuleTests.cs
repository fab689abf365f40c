/*
 * Drives FirewallManager's rule jobs against the in-memory FwPolicy2 store, then reads the results
 * back through GetPacketHoundRules, GetOutboundProgramRules, RuleSnapshot, RuleBackup and
 * ProgramVersions. The constructor points FirewallManager.ComType at the classes in
 * PacketHound.Stubs and empties the store, so each test starts with no rules. The store is static
 * and shared, so these tests cannot run side by side; the assembly attribute turns off parallel
 * runs. Limited wraps SetLimitedRule for one destination, and Rules and Rule read back only the
 * rules PacketHound made.
 */
using PacketHound.Core;
using PacketHound.Stubs;
using Xunit;

namespace PacketHound.Tests;

/// <summary>
/// The rule jobs, through FirewallManager and what reads its rules back, against the stand-in for
/// Windows Firewall. Paths are rooted the Linux way so NormalizePath leaves them as Windows would.
/// </summary>
public sealed class FirewallRuleTests
{
    /// <summary>
    /// The two paths differ only in the version folder. The last test expects ProgramVersions.Find
    /// to report OldApp as the earlier version of App.
    /// </summary>
    private const string App = @"/Apps\Tool\1.2\tool.exe";
    private const string OldApp = @"/Apps\Tool\1.1\tool.exe";

    /// <summary>
    /// xUnit makes a new instance for each test, so this runs before every one. The FwPolicy2
    /// ProgID maps to the policy class and any other ProgID maps to FwRule. Clear is needed because
    /// Store is static and would otherwise keep the previous test's rules.
    /// </summary>
    public FirewallRuleTests()
    {
        FirewallManager.ComType = progId => progId == "HNetCfg.FwPolicy2" ? typeof(FwPolicy2) : typeof(FwRule);
        FwPolicy2.Store.Clear();
    }

    /// <summary>
    /// Rule fails the test through Single when no rule, or more than one, has that name.
    /// </summary>
    private static List<FirewallRuleInfo> Rules() => FirewallManager.GetPacketHoundRules();
    private static FirewallRuleInfo Rule(string name) => Rules().Single(r => r.Name == name);

    /// <summary>
    /// By default the rule has no port, no expiry, isn't tied to a reboot, and is made for App.
    /// Callers pass path to put it on OldApp instead. It returns the new rule's name.
    /// </summary>
    private static string Limited(RuleScope scope, string target, string[] addresses, RulePort? port = null,
                                  bool untilReboot = false, DateTime? expires = null, string path = App) =>
        FirewallManager.SetLimitedRule(path, "Tool", true, new RuleDestination(scope, target), port, addresses, untilReboot, expires);

    [Fact]
    public void AllowingAProgramMakesOneRuleThatBlockingReplaces()
    {
        // SignerNote builds the note from a signer name, and the rule read back reports that name
        // as Signer.
        var name = FirewallManager.SetAppRule(App, "Tool", true, false, note: FirewallManager.SignerNote("Tool Corp"));

        var rule = Assert.Single(Rules());
        Assert.Equal((name, FirewallManager.UserGroup, true, true, "Tool Corp"), (rule.Name, rule.Grouping, rule.Allow, rule.Enabled, rule.Signer));
        Assert.Equal("Tool", rule.DisplayName);
        // The assertion checks a two-minute window rather than an exact instant. A stored time
        // with less precision than DateTime.Now still falls inside it.
        Assert.InRange(rule.Created!.Value, DateTime.Now.AddMinutes(-2), DateTime.Now);
        // A whole-program rule counts as a decision for App. The limited-rules test shows
        // HasDecision stays false when App has only limited rules.
        Assert.True(new RuleSnapshot(FirewallManager.GetOutboundProgramRules()).HasDecision(App));

        // A second call for the same path, now with allow false, still leaves one rule, and it now
        // blocks.
        FirewallManager.SetAppRule(App, "Tool", false, false);
        Assert.False(Assert.Single(Rules()).Allow);
    }

    [Fact]
    public void AWindowsComponentLandsInTheWindowsGroup()
    {
        // With the path System and the fourth argument true, the rule reads back as IsWindowsAuto.
        FirewallManager.SetAppRule("System", "Windows Kernel (System)", true, true);

        Assert.True(Assert.Single(Rules()).IsWindowsAuto);
    }

    [Fact]
    public void LimitedRulesReadBackTheirDestinationPortAndAddresses()
    {
        var https = new RulePort(RulePort.Tcp, 443);
        var address = Limited(RuleScope.Address, "203.0.113.7", ["203.0.113.7"], https);
        // The second address is given IPv4-mapped, but the rule reads it back as plain
        // 198.51.100.2.
        var host = Limited(RuleScope.Host, "api.example.com", ["198.51.100.1", "::ffff:198.51.100.2"]);
        var domain = Limited(RuleScope.Domain, "example.org", ["198.51.100.9"], https);

        var rule = Rule(address);
        Assert.Equal((new RuleDestination(RuleScope.Address, "203.0.113.7"), https), (rule.Destination, rule.Port));
        Assert.False(rule.HasOtherConditions);
        Assert.Equal(["198.51.100.1", "198.51.100.2"], Rule(host).Addresses.Order());
        Assert.Equal(new RuleDestination(RuleScope.Domain, "example.org"), Rule(domain).Destination);
        Assert.Equal("Tool", Rule(domain).DisplayName);

        var snapshot = new RuleSnapshot(FirewallManager.GetOutboundProgramRules());
        // LimitedRuleFor needs address, protocol and port to match together. Changing only the
        // address (.8) or only the port (80) gives null.
        Assert.Equal(address, snapshot.LimitedRuleFor(App, "203.0.113.7", RulePort.Tcp, 443)?.Name);
        Assert.Null(snapshot.LimitedRuleFor(App, "203.0.113.8", RulePort.Tcp, 443));
        Assert.Null(snapshot.LimitedRuleFor(App, "203.0.113.7", RulePort.Tcp, 80));
        Assert.False(snapshot.HasDecision(App));
        // NameRules returns the name-scoped rules that fit the protocol and port. Both the Host
        // and Domain rules fit TCP 443. Only the Host rule, which has no port, fits UDP 53,
        // because the Domain rule is held to TCP 443.
        Assert.Equal([domain, host], snapshot.NameRules(App, RulePort.Tcp, 443).Select(r => r.Name).Order());
        Assert.Equal([host], snapshot.NameRules(App, RulePort.Udp, 53).Select(r => r.Name));
    }

    [Fact]
    public void ANameRuleTakesNewAddressesUpToItsLimit()
    {
        // This makes 1000 addresses, 2001:db8::1 through 2001:db8::3e8 in hex, filling the rule to
        // the count the test later expects to stay fixed.
        var addresses = Enumerable.Range(1, 1000).Select(i => $"2001:db8::{i:x}").ToArray();
        var name = Limited(RuleScope.Host, "cdn.example.com", addresses);

        // The call returns false when nothing new was added, since ::1 is already there. It
        // returns true for ::ffff, which is new, so one held address must give way to keep 1000.
        Assert.False(FirewallManager.AddRemoteAddresses(name, ["2001:db8::1"]));
        Assert.True(FirewallManager.AddRemoteAddresses(name, ["2001:db8::ffff"]));

        // FirewallManager.MaxRemoteAddresses: the oldest address makes room.
        var kept = Rule(name).Addresses;
        Assert.Equal(1000, kept.Count);
        Assert.Contains("2001:db8::ffff", kept);
        Assert.DoesNotContain("2001:db8::1", kept);
    }

    [Fact]
    public void TimedAndUntilQuitRulesGoWhenTheirTimeIsUp()
    {
        // This rule expired five minutes ago, so the timed cleanup takes it. The rule expiring in
        // an hour stays.
        var past = FirewallManager.SetAppRule(App, "Tool", true, false, until: DateTime.Now.AddMinutes(-5));
        var later = Limited(RuleScope.Address, "203.0.113.7", ["203.0.113.7"], expires: DateTime.Now.AddHours(1));
        // quits and otherQuits are both until-reboot rules, on App and OldApp.
        // RemoveTemporaryRules(App) removes only the first and returns 1.
        var quits = Limited(RuleScope.Address, "203.0.113.8", ["203.0.113.8"], untilReboot: true);
        var otherQuits = Limited(RuleScope.Address, "203.0.113.8", ["203.0.113.8"], untilReboot: true, path: OldApp);

        // RemoveTimedRules returns the rules it removed, using the given time as the cutoff.
        Assert.Equal([past], FirewallManager.RemoveTimedRules(DateTime.Now).Select(r => r.Name));
        Assert.Equal(1, FirewallManager.RemoveTemporaryRules(App));
        Assert.Equal([later, otherQuits], Rules().Select(r => r.Name));

        // MakePermanent clears the expiry, so RemoveTimedRules with no argument then removes
        // nothing.
        FirewallManager.MakePermanent(later);
        Assert.Null(Rule(later).Expires);
        Assert.Empty(FirewallManager.RemoveTimedRules());
    }

    [Fact]
    public void TheRulesTabChangesAndDeletesRules()
    {
        // The rule added straight into the store isn't made by PacketHound.
        // GetOutboundProgramRules returns it, but Rules() doesn't list it and
        // RemoveAllPacketHoundRules leaves it.
        var windows = FirewallManager.SetAppRule("System", "Windows Kernel (System)", true, true);
        var tool = FirewallManager.SetAppRule(App, "Tool", true, false, note: FirewallManager.SignerNote("Tool Corp"));
        var other = FirewallManager.SetAppRule(OldApp, "Tool", true, false);
        FwPolicy2.Store.Add(new FwRule { Name = "Someone else's", ApplicationName = App, Direction = 2, Enabled = true });

        // Switching the Windows rule to block also clears IsWindowsAuto.
        FirewallManager.ChangeRuleAction(windows, false);
        Assert.Equal((false, false), (Rule(windows).Allow, Rule(windows).IsWindowsAuto));

        FirewallManager.SetRecordedSigner(tool, "New Tool Corp");
        Assert.Equal("New Tool Corp", Rule(tool).Signer);
        // Passing null removes the recorded signer.
        FirewallManager.SetRecordedSigner(tool, null);
        Assert.Null(Rule(tool).Signer);

        FirewallManager.RemoveRule(other);
        Assert.Equal([windows, tool], Rules().Select(r => r.Name));

        // The count is 2 because other was already removed.
        Assert.Equal(2, FirewallManager.RemoveAllPacketHoundRules());
        Assert.Equal("Someone else's", Assert.Single(FirewallManager.GetOutboundProgramRules()).Name);
    }

    [Fact]
    public void ABackupPutsTheSameRulesBack()
    {
        FirewallManager.SetAppRule(App, "Tool", true, false, note: FirewallManager.SignerNote("Tool Corp"));
        Limited(RuleScope.Domain, "example.org", ["198.51.100.9"], new RulePort(RulePort.Udp, 53), path: OldApp);
        Limited(RuleScope.Address, "203.0.113.8", ["203.0.113.8"], untilReboot: true, path: OldApp);
        // After the restore, Rules() with no filter must equal this list. So the until-reboot rule
        // is expected not to come back from the backup.
        var before = Rules().Where(r => !r.IsTemporary).Select(Describe).ToList();
        var file = Path.GetTempFileName();
        try
        {
            // FromCurrent takes the current rules and is handed the installer rules; both go into
            // the saved file.
            RuleBackup.FromCurrent([new SignedCopyRule { FileName = "setup.exe", Signer = "Tool Corp", DisplayName = "Setup" }]).Save(file);
            FirewallManager.RemoveAllPacketHoundRules();

            var backup = RuleBackup.Load(file);
            // ToList prepares every saved rule before any is added back.
            foreach (var rule in backup.Rules.Select(FirewallManager.PrepareSavedRule).ToList())
                FirewallManager.AddPreparedRule(rule);

            Assert.Equal(before, Rules().Select(Describe));
            Assert.Equal("setup.exe", Assert.Single(backup.InstallerRules).FileName);
        }
        finally
        {
            File.Delete(file);
        }

        // Joins the fields a restore must keep. Addresses are sorted so their stored order doesn't
        // matter.
        static string Describe(FirewallRuleInfo r) =>
            string.Join("|", r.Name, r.ApplicationName, r.Allow, r.Enabled, r.Grouping, r.Description, r.Port, string.Join(",", r.Addresses.Order()));
    }

    /// <summary>
    /// Each case pairs a file with text the InvalidDataException message must contain. The cases
    /// are a missing format marker, text that isn't JSON, version 2, and a rule whose name is null.
    /// </summary>
    [Theory]
    [InlineData("""{ "rules": [] }""", "isn't a PacketHound rules backup")]
    [InlineData("not json", "isn't a PacketHound rules backup")]
    [InlineData("""{ "format": "PacketHound rules", "version": 2 }""", "newer version")]
    [InlineData("""{ "format": "PacketHound rules", "version": 1, "rules": [ { "name": null } ] }""", "incomplete")]
    public void ABackupThatCantBeRestoredIsRefused(string json, string why)
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, json);
            Assert.Contains(why, Assert.Throws<InvalidDataException>(() => RuleBackup.Load(file)).Message);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void AnUpdateFindsTheEarlierVersionsRulesThatCanBeCopied()
    {
        // Of the four OldApp rules, only this permanent, enabled one is expected in
        // previous.Rules. The until-reboot, timed and disabled rules are left out.
        var kept = FirewallManager.SetAppRule(OldApp, "Tool", true, false, note: FirewallManager.SignerNote("Tool Corp"));
        Limited(RuleScope.Address, "203.0.113.1", ["203.0.113.1"], untilReboot: true, path: OldApp);
        Limited(RuleScope.Address, "203.0.113.2", ["203.0.113.2"], expires: DateTime.Now.AddHours(1), path: OldApp);
        var disabled = Limited(RuleScope.Address, "203.0.113.3", ["203.0.113.3"], path: OldApp);
        // The rule is turned off through the store's own Enabled flag, not through
        // FirewallManager.
        FwPolicy2.Store.Item(disabled).Enabled = false;

        // StillExists is false because OldApp isn't a file on this machine.
        var previous = ProgramVersions.Find(new RuleSnapshot(FirewallManager.GetOutboundProgramRules()), App)!;

        Assert.Equal((OldApp, false, "Tool Corp"), (previous.Path, previous.StillExists, previous.Signer));
        Assert.Equal([kept], previous.Rules.Select(r => r.Name));
        // A path with the same file name in another folder finds no earlier version and gives
        // null.
        Assert.Null(ProgramVersions.Find(new RuleSnapshot(FirewallManager.GetOutboundProgramRules()), @"/Apps\Other\tool.exe"));
    }
}
