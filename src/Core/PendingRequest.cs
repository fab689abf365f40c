using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Media;

namespace PacketHound.Core;

/// <summary>
/// A program whose connections have been blocked, summarized into a single entry while
/// the question about it is pending.
///
/// One entry per application path, whatever address and port it tried. The requests it
/// stands for are still blocked - merging them into one entry doesn't let them through.
/// </summary>
public sealed class PendingRequest : INotifyPropertyChanged
{
    public AppDetails App { get; }
    public string AppPath => App.Path;
    public string DisplayName => App.DisplayName;
    public ImageSource? Icon => App.Icon;
    /// <summary>
    /// Null and empty both fall back to the placeholder.
    /// </summary>
    public string Publisher => string.IsNullOrEmpty(App.Publisher) ? "Unknown publisher" : App.Publisher;

    /// <summary>The publisher line, with what the signature check found.</summary>
    public string PublisherText =>
        !SignerChecked ? Publisher + " · checking signature…"
        : Signer != null ? Signer + " · verified signature"
        : Signature?.Status == SignatureStatus.Invalid ? Publisher + " · signature not valid"
        : Signature?.Status == SignatureStatus.Unknown ? Publisher + " · signature couldn't be checked"
        : Publisher + " · not signed";

    /// <summary>
    /// Empty until SetSignature runs, so there are no warnings while the signature check is
    /// pending.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; private set; } = Array.Empty<string>();

    /// <summary>Everything known about the program's signature, once it has been checked.</summary>
    public SignatureResult? Signature { get; private set; }

    /// <summary>The verified publisher, or null when the file is unsigned, unreadable or untrusted.</summary>
    public string? Signer => Signature?.Signer;

    /// <summary>
    /// Setting Signature to non-null is what flips SignerChecked, so PublisherText and
    /// CanKeepPreviousRules only change from here. Both values are set before the single
    /// notification.
    /// </summary>
    public void SetSignature(SignatureResult signature, IReadOnlyList<string> warnings)
    {
        Signature = signature;
        Warnings = warnings;
        Changed();
    }

    /// <summary>The older copy of this program, when there is one that can vouch for it.</summary>
    public PreviousVersion? PreviousVersion { get; init; }

    /// <summary>
    /// Whether an accepted update may copy the older copy's rules.
    ///
    /// Only with something to vouch for it: an unchanged signer, or an older copy that
    /// wasn't signed. Anything less is asking the user who trusted one update to trust a folder name.
    /// </summary>
    public bool CanKeepPreviousRules =>
        PreviousVersion != null &&
        (PreviousVersion.Signer == null || (SignerChecked && Signer == PreviousVersion.Signer));

    /// <summary>
    /// Only for interpreters and the like - for a native program the path already names
    /// everything it would run.
    ///
    /// Named for what we'd do, not what's behind it: the "is this one of the interpreters?"
    /// list lives in <see cref="WindowsAppClassifier"/> alone.
    /// </summary>
    public bool ShowsCommandLine => WindowsAppClassifier.ShowsCommandLine(AppPath);

    /// <summary>What the process said on its way in. null until it's been looked up.</summary>
    public string? CommandLine { get; private set; }

    /// <summary>"Looking it up…" while looking, then the command line or the reason there isn't one.</summary>
    public string CommandLineText =>
        CommandLine ?? (_commandLineChecked ? "Unknown: the process has already exited" : "Looking it up…");

    /// <summary>
    /// Separates "not looked up yet" from "looked up and nothing came back", which CommandLineText
    /// shows differently.
    /// </summary>
    private bool _commandLineChecked;

    public void SetCommandLine(int pid, string? commandLine)
    {
        // Update moves ProcessId to each new connection's process, so a late answer for an earlier
        // pid is dropped rather than shown for the wrong process.
        if (pid != ProcessId)
        {
            return;
        }

        // null means it just went away - keep anything that arrived earlier.
        if (commandLine != null || CommandLine == null)
        {
            CommandLine = commandLine;
        }

        // Marked checked even when a null answer left an earlier command line in place.
        _commandLineChecked = true;
        Changed();
    }

    /// <summary>Quiet mode took the ask off the screen; ends when quiet mode does.</summary>
    public bool QuietDeferred { get; set; }
    public bool SignerChecked => Signature != null;
    public string FileName => Path.GetFileName(AppPath);
    public DateTime FirstSeen { get; }
    public int ProcessId { get; private set; }
    public string? ProcessName { get; }
    public int RemotePort { get; private set; }

    /// <summary>
    /// Past these caps new entries are ignored, not rotated in: a program spraying addresses can't
    /// grow the lists without bound.
    /// </summary>
    private const int MaxDestinations = 50;
    private const int MaxAddressesCounted = 1000;
    private const int MaxPorts = 10;

    /// <summary>The name the destination answers to, once it's been looked up. Only ever a convenience.</summary>
    public string? HostName { get; private set; }

    /// <summary>The addresses tried, never more than fifty of them.</summary>
    public IReadOnlyList<SeenDestination> Destinations => _destinations;

    /// <summary>
    /// Every address the rule would cover.
    ///
    /// <paramref name="chosen"/> first, because it's what gets tried first. Other addresses
    /// are added only when their looked-up name matches the destination.
    /// </summary>
    public List<string> AddressesFor(RuleDestination destination, string chosen)
    {
        // Distinct keeps the first occurrence, so chosen stays first even when a matching
        // destination repeats it.
        var addresses = new List<string> { chosen };
        if (destination.Scope != RuleScope.Address)
        {
            // Addresses whose name lookup hasn't come back are left out, even if they would match.
            addresses.AddRange(from d in _destinations where d.HostName != null && destination.Matches(d.HostName) select d.Address);
        }
        return addresses.Distinct().ToList();
    }

    /// <summary>The port an address was reached on most recently - not necessarily the one we started on.</summary>
    public int PortFor(string address) =>
        _destinations.FirstOrDefault(d => d.Address == address)?.Port ?? RemotePort;

    /// <summary>Every port seen for this program recently, oldest first - never more than ten.</summary>
    public IReadOnlyList<RulePort> Ports => _ports;
    /// <summary>
    /// Ports beyond the tenth distinct one are dropped; existing ones keep their place.
    /// </summary>
    private readonly List<RulePort> _ports = new();

    /// <summary>Paused at some time other than closing: "Decide later", for a few minutes, or quiet mode.</summary>
    public DateTime? SnoozedUntil
    {
        get => _snoozedUntil;
        set
        {
            _snoozedUntil = value;
            Changed();
        }
    }
    /// <summary>
    /// A null SnoozedUntil compares as false, so no snooze time never counts as snoozed.
    /// </summary>
    public bool IsSnoozed => SnoozedUntil > DateTime.Now;

    /// <summary>
    /// Quiet mode wins over a snooze time when both are set.
    /// </summary>
    public string DeferredText => QuietDeferred ? "Quiet mode · asks when it ends, if it's running"
        : SnoozedUntil is { } until ? $"Asks again at {until:t} if it's running"
        : "Asks again when it next connects";

    public void Update(BlockedConnection connection)
    {
        // Counts every blocked connection, repeats to the same address included.
        Attempts++;
        ProcessId = connection.ProcessId;
        // Once 1000 addresses are counted, AttemptsText shows the count with a "+".
        if (_addressesSeen.Count < MaxAddressesCounted)
        {
            _addressesSeen.Add(connection.RemoteAddress);
        }

        var seen = _destinations.FirstOrDefault(d => d.Address == connection.RemoteAddress);
        // Past fifty destinations a new address isn't stored, so seen stays null and no port or
        // name is kept for it.
        if (seen == null && _destinations.Count < MaxDestinations)
        {
            _destinations.Add(seen = new SeenDestination(connection.RemoteAddress));
        }
        if (seen != null)
        {
            // An address already in the list has its port overwritten, which is why PortFor gives
            // the latest port.
            seen.Port = connection.RemotePort;
        }

        var port = RulePort.ForConnection(connection.Protocol, connection.RemotePort);
        if (port != null && !_ports.Contains(port) && _ports.Count < MaxPorts)
        {
            _ports.Add(port);
        }

        // A cached name only belongs to the address it was looked up for: a second
        // destination lands here before its own name comes back, and the first one's
        // name must not stand in for it.
        if (connection.RemoteAddress != RemoteAddress)
        {
            // For an address past the cap, seen is null and the previous name is cleared.
            HostName = seen?.HostName;
        }
        // Must come after the check above, which compares against the previous address.
        RemoteAddress = connection.RemoteAddress;
        RemotePort = connection.RemotePort;
        ProtocolName = connection.ProtocolName;
        // One notification with an empty name refreshes every property.
        Changed();
    }

    /// <summary>Only the one the name was looked up for is updated.</summary>
    public void SetHostName(string address, string? name)
    {
        // An empty answer never overwrites a name found earlier.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        var seen = _destinations.FirstOrDefault(d => d.Address == address);
        if (seen != null)
        {
            seen.HostName = name;
        }
        // Only the header follows the current address; a name for an older address only updates
        // its list entry.
        if (address == RemoteAddress)
        {
            HostName = name;
        }
        Changed();
    }

    private static string? TryGetProcessName(int pid)
    {
        try
        {
            // Any failure, not only an exited process, yields null, and ProcessText then shows the
            // pid alone.
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch
        {
            // It already exited.
            return null;
        }
    }

    public PendingRequest(AppDetails app, BlockedConnection first)
    {
        App = app;
        FirstSeen = first.Time;
        // Looked up once, for the first connection; later connections change ProcessId but not
        // this name.
        ProcessName = TryGetProcessName(first.ProcessId);
        InTempFolder = TempFolders.Contains(app.Path);

        // Going through Update means the first connection counts as attempt 1 and is recorded like
        // any later one.
        Update(first);
    }

    private DateTime? _snoozedUntil;

    public bool InTempFolder { get; }

    /// <summary>The process's own name and id ("chrome.exe (PID 1234)").</summary>
    public string ProcessText => ProcessName == null
        ? $"PID {ProcessId}"
        : $"{ProcessName}.exe (PID {ProcessId})";

    /// <summary>Where the traffic is actually going, under the host name once one has been found.</summary>
    public string DestinationTitle => HostName ?? RemoteAddress;

    public string DestinationDetail
    {
        get
        {
            var service = RulePort.ServiceName(RemotePort);
            var suffix = service == null ? "" : $" ({service})";

            // A port of 0 shows the protocol name alone.
            var protocol = RemotePort > 0
                ? $"{ProtocolName} port {RemotePort}{suffix}"
                : ProtocolName;

            // With a name found, the title shows the name, so the address moves down to this line.
            return HostName == null ? protocol : RemoteAddress + "  ·  " + protocol;
        }
    }

    /// <summary>"3 attempts blocked so far", with the number of addresses once there's more than one.</summary>
    public string AttemptsText
    {
        get
        {
            var tried = Attempts == 1 ? "1 attempt blocked so far" : $"{Attempts} attempts blocked so far";
            var addresses = _addressesSeen.Count;
            // 7 attempts to 3 addresses gives "7 attempts blocked so far, to 3 different
            // addresses"; a single address adds nothing.
            return addresses > 1 ? $"{tried}, to {addresses}{(addresses >= MaxAddressesCounted ? "+" : "")} different addresses" : tried;
        }
    }
    public int Attempts { get; private set; }
    private readonly List<SeenDestination> _destinations = new();
    private readonly HashSet<string> _addressesSeen = new();
    public string RemoteAddress { get; private set; } = "";
    public string ProtocolName { get; private set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed() => PropertyChanged?.Invoke(this, new(string.Empty));

    /// <summary>
    /// One address the program has tried, kept whether or not there's a rule for it yet.
    ///
    /// Only the first fifty addresses are remembered; each keeps the port it was last reached on.
    /// </summary>
    public sealed class SeenDestination
    {
        public SeenDestination(string address) => Address = address;
        public string Address { get; }
        /// <summary>
        /// Overwritten on every connection to this address.
        /// </summary>
        public int Port { get; set; }
        public string? HostName { get; set; }
    }
}
