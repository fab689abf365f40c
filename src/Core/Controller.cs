using System.Collections.Generic;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PacketHound.UI;

namespace PacketHound.Core;

public sealed class Controller
{
    /// <summary>
    /// Settings are loaded first because UpdateService and the classifier options both read them.
    /// None of the timers is started here: Start starts the activity and signature timers, and the
    /// others start when there is something to wait for.
    /// </summary>
    public Controller(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        Settings = Settings.Load();
        Updates = new UpdateService(Settings);
        ApplyClassifierSettings();
        // Checks once a second whether a program with an until-quit rule is still running.
        _temporaryTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        _temporaryTimer.Tick += (_, _) => CheckTemporaryRules();
        _deferredTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(15) };
        _deferredTimer.Tick += (_, _) => CheckDeferred();
        _resumeTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(5) };
        _resumeTimer.Tick += (_, _) => CheckResume();
        // The expiry and quiet timers get no interval here; CheckExpiredRules and ScheduleQuietEnd
        // set one from the next deadline before each Start.
        _expiryTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher);
        _expiryTimer.Tick += (_, _) => CheckExpiredRules();
        _quietTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher);
        _quietTimer.Tick += (_, _) => CheckQuiet();
        _activityTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(5) };
        // Writes queued activity entries out every five seconds; Shutdown does the last flush with
        // true.
        _activityTimer.Tick += (_, _) => _activityLog.Flush(false);
        // The first signature check comes 30 seconds after Start, and each tick then resets the
        // interval to ten minutes, which also undoes a shortened confirmation delay set by
        // CheckSignatures.
        _signatureTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = SignatureCheckDelay };
        _signatureTimer.Tick += (_, _) =>
        {
            _signatureTimer.Interval = SignatureCheckInterval;
            CheckSignatures();
        };
        // InvokeAsync queues each handler on the dispatcher, so the shared state below is only
        // changed from the dispatcher thread, one event at a time in arrival order.
        _monitor.Blocked += connection => _dispatcher.InvokeAsync(() => OnBlocked(connection));
        _tempWatcher.ExeAppeared += path => _dispatcher.InvokeAsync(() => OnTempExeAppeared(path));
        _monitor.Failed += exception => _dispatcher.InvokeAsync(() => SetError("Event monitor error: " + exception.Message, exception));
    }

    /// <summary>
    /// Caps both the in-memory Activity list and the number of entries loaded back from the log at
    /// start.
    /// </summary>
    private const int MaxActivity = 5000;
    /// <summary>
    /// Shared by every log entry made for a connection put aside because quiet mode is on.
    /// </summary>
    private const string QuietResult = "Blocked · quiet mode, listed to decide later";
    /// <summary>
    /// Rules() reuses a snapshot of the firewall rules for up to five seconds before reading them
    /// again.
    /// </summary>
    private static readonly TimeSpan SnapshotLifetime = TimeSpan.FromSeconds(5);
    /// <summary>
    /// File names joined to the system directory by SeedWindowsRules and pre-allowed there when the
    /// classifier confirms each is a Windows component and no rule for it exists yet.
    /// </summary>
    private static readonly string[] SeedWindowsBinaries =
    {
        "svchost.exe", "lsass.exe", "services.exe", "spoolsv.exe", "explorer.exe",
        "taskhostw.exe", "backgroundTaskHost.exe", "RuntimeBroker.exe", "wermgr.exe", "smartscreen.exe",
        "dllhost.exe", "sihclient.exe", "MoUsoCoreWorker.exe", "usoclient.exe", "wuauclt.exe",
        "SearchProtocolHost.exe", "SearchIndexer.exe", "WWAHost.exe", "CompPkgSrv.exe",
        "deviceenroller.exe", "omadmclient.exe", "WerFault.exe", "consent.exe",
        "SecurityHealthService.exe", "MpDefenderCoreService.exe"
    };
    /// <summary>
    /// A program given an until-quit rule but not yet seen running keeps that rule for this long
    /// before it is removed.
    /// </summary>
    private static readonly TimeSpan TemporaryGrace = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan SignatureCheckDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SignatureCheckInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Used instead of the ten-minute interval when a signature check leaves something unconfirmed.
    /// </summary>
    private static readonly TimeSpan SignatureConfirmDelay = TimeSpan.FromMinutes(2);
    private readonly Dispatcher _dispatcher;
    private readonly ConnectionMonitor _monitor = new();
    private readonly WindowsAppClassifier _classifier = new();
    /// <summary>
    /// One undecided request per program path, compared case-insensitively; a request stays here
    /// while it is queued or deferred and leaves when it is decided or answered by a rule.
    /// </summary>
    private readonly Dictionary<string, PendingRequest> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Order of questions; while _prompt is open, index 0 is the request on screen.
    /// </summary>
    private readonly List<PendingRequest> _queue = new();
    private readonly DispatcherTimer _deferredTimer;
    private readonly DispatcherTimer _resumeTimer;
    private readonly DispatcherTimer _temporaryTimer;
    private readonly DispatcherTimer _expiryTimer;
    private readonly DispatcherTimer _quietTimer;
    private readonly DispatcherTimer _activityTimer;
    private readonly DispatcherTimer _signatureTimer;
    /// <summary>
    /// Paths whose signature is being checked inside HandleBlocked, so further connections from the
    /// same file wait for that check instead of starting another.
    /// </summary>
    private readonly HashSet<string> _signatureChecks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Windows components whose automatic allow rule failed; nothing in this class removes entries,
    /// so later connections from such a path are not retried.
    /// </summary>
    private readonly HashSet<string> _autoAllowFailed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When a rule was last written for each path; RecentlyDecided reads it to tell a connection
    /// refused just before the rule from one refused by it.
    /// </summary>
    private readonly Dictionary<string, DateTime> _justDecided = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Programs with until-quit rules, watched by CheckTemporaryRules.
    /// </summary>
    private readonly Dictionary<string, TemporaryApp> _temporaryApps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read-shared streams held open on files given a rule from a signed-copy rule, so the file
    /// can't be written or deleted while its rule stands; released with that program's temporary
    /// rules.
    /// </summary>
    private readonly Dictionary<string, FileStream> _locks = new(StringComparer.OrdinalIgnoreCase);
    private readonly TempFolderWatcher _tempWatcher = new();
    /// <summary>
    /// Temp-folder paths being prepared by OnTempExeAppeared, so a second report for the same file
    /// is ignored.
    /// </summary>
    private readonly HashSet<string> _preparing = new(StringComparer.OrdinalIgnoreCase);
    private readonly ActivityLog _activityLog = new();
    private readonly SignatureMonitor _signatureMonitor = new();
    /// <summary>
    /// Set while CheckSignatures is running so a timer tick during its await returns at once.
    /// </summary>
    private bool _checkingSignatures;
    /// <summary>
    /// Bumped by AcceptSignature; CheckSignatures compares it before and after its await to discard
    /// an answer made stale by an accept.
    /// </summary>
    private int _signaturesAccepted;
    /// <summary>
    /// Replaced as a whole by ApplySignatureCheck rather than changed in place, apart from
    /// AcceptSignature removing one path.
    /// </summary>
    private Dictionary<string, SignatureChange> _signatureChanges = new(StringComparer.OrdinalIgnoreCase);
    private RuleSnapshot? _snapshot;
    /// <summary>
    /// The one prompt window on screen, or null when none is open.
    /// </summary>
    private PromptWindow? _prompt;

    public Settings Settings { get; }
    public UpdateService Updates { get; }
    public ObservableCollection<ActivityEntry> Activity { get; } = new();
    public ObservableCollection<PendingRequest> Deferred { get; } = new();
    public string? LastError { get; private set; }
    public bool ProtectionEnabled => Settings.ProtectionEnabled;
    /// <summary>
    /// Counts queued questions only; deferred ones are in Deferred.
    /// </summary>
    public int PendingCount => _queue.Count;
    /// <summary>
    /// Null while protection is on, and also while paused with no end time.
    /// </summary>
    public DateTime? PausedUntil => Settings.ProtectionEnabled ? null : Settings.PausedUntil;
    public DateTime? QuietUntil { get; private set; }
    /// <summary>
    /// QuietUntil of DateTime.MaxValue means quiet until turned off; a time already passed reads as
    /// not quiet even before CheckQuiet clears it.
    /// </summary>
    public bool IsQuiet => QuietUntil is { } until && until > DateTime.Now;
    public IReadOnlyList<SignedCopyRule> SignedCopyRules => Settings.SignedCopyRules;

    /// <summary>
    /// A null length is passed to PauseProtection as a pause with no end.
    /// </summary>
    public static readonly (string Label, TimeSpan? Length)[] PauseChoices =
    {
        ("For 5 minutes", TimeSpan.FromMinutes(5)),
        ("For 15 minutes", TimeSpan.FromMinutes(15)),
        ("For 1 hour", TimeSpan.FromHours(1)),
        ("Until I turn it back on", null)
    };

    /// <summary>
    /// A null length makes StartQuiet use DateTime.MaxValue.
    /// </summary>
    public static readonly (string Label, TimeSpan? Length)[] QuietChoices =
    {
        ("For 30 minutes", TimeSpan.FromMinutes(30)),
        ("For 1 hour", TimeSpan.FromHours(1)),
        ("For 3 hours", TimeSpan.FromHours(3)),
        ("Until I turn it off", null)
    };

    public event EventHandler? StateChanged;
    public event EventHandler? RulesChanged;
    public event EventHandler<string>? InstallerAllowed;
    public IReadOnlyDictionary<string, SignatureChange> SignatureChanges => _signatureChanges;
    public event EventHandler<IReadOnlyList<SignatureChange>>? SignaturesChanged;

    /// <summary>
    /// Made is taken in UTC when tracking starts; SeenRunning becomes true the first time the
    /// program is found running.
    /// </summary>
    private sealed class TemporaryApp
    {
        public DateTime Made { get; } = DateTime.UtcNow;
        public bool SeenRunning { get; set; }
    }

    /// <summary>
    /// Each loaded entry is inserted at index 0, which reverses the order Load returns, so the last
    /// entry it yields ends up at the top of Activity.
    /// </summary>
    public void Start()
    {
        foreach (var entry in _activityLog.Load(Settings.ActivityKeepDays, MaxActivity))
        {
            Activity.Insert(0, entry);
        }
        _activityTimer.Start();
        _signatureTimer.Start();
        Updates.Start();
        // Until-quit rules from an earlier run can't be tracked, since _temporaryApps starts
        // empty, so all of them are removed before anything else.
        RemoveAllTemporaryRules("left over from the last session");
        // Removes timed rules whose time passed while the app was closed and arms the expiry timer
        // for the next one.
        CheckExpiredRules();
        // With protection off, a timed pause is checked at once, so a pause that ran out while the
        // app was closed ends now; a pause with no end time leaves everything off.
        if (!Settings.ProtectionEnabled)
        {
            if (Settings.PausedUntil is not null)
            {
                _resumeTimer.Start();
                CheckResume();
            }
            return;
        }
        // A failure here is recorded in LastError instead of thrown, so the rest of the app still
        // starts.
        try
        {
            ApplyProtection();
        }
        catch (Exception ex)
        {
            SetError("Could not start protection: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The monitor and watcher go first so no new events arrive while pending questions are
    /// dropped; ClearPending closes the prompt as a dismissal, so exiting writes no rule, and the
    /// log is flushed last.
    /// </summary>
    public void Shutdown()
    {
        Updates.Stop();
        _signatureTimer.Stop();
        _monitor.Dispose();
        _tempWatcher.Dispose();
        ClearPending();
        if (_temporaryApps.Count > 0)
        {
            RemoveAllTemporaryRules("PacketHound is exiting");
        }
        ReleaseAllLocks();
        _activityTimer.Stop();
        _activityLog.Flush(true);
    }

    /// <summary>
    /// Clears both the visible list and the stored log.
    /// </summary>
    public void ClearActivity()
    {
        Activity.Clear();
        _activityLog.Clear();
    }

    /// <summary>
    /// An unchanged value returns without saving; 0 keeps activity for this session only.
    /// </summary>
    public void SetActivityKeepDays(int days)
    {
        if (days == Settings.ActivityKeepDays)
        {
            return;
        }
        Settings.ActivityKeepDays = days;
        SaveSettings();
        _activityLog.SetKeepDays(days);
        Log.Info(days == 0 ? "Activity kept for this session only" : $"Activity kept for {days} day(s)");
    }

    public void SetDefaultPromptDuration(PromptDuration duration)
    {
        if (duration == Settings.DefaultPromptDuration)
        {
            return;
        }
        Settings.DefaultPromptDuration = duration;
        SaveSettings();
    }

    /// <summary>
    /// ApplyProtection runs before any setting changes, so Settings.ProtectionEnabled only becomes
    /// true once it has succeeded; its exception is rethrown to the caller either way.
    /// </summary>
    public void EnableProtection()
    {
        // Anything ApplyProtection creates and can't undo stops the try, so keeping
        // it can't turn into a switch PacketHound thinks is off while it's on.
        try
        {
            ApplyProtection();
        }
        catch
        {
            // Only when protection was recorded as off is the partial start turned back by
            // SetPaused; if it was already on, the changes are left in place.
            if (!Settings.ProtectionEnabled)
            {
                try { SetPaused(); } catch (Exception undo) { Log.Error("Could not undo a failed start of protection", undo); }
            }
            throw;
        }
        // From here protection counts as on: a timed pause is cleared and its resume timer stopped
        // so it can't re-enable later, and an earlier error is cleared.
        Settings.ProtectionEnabled = true;
        Settings.FirstRunCompleted = true;
        Settings.PausedUntil = null;
        Settings.Save();
        _resumeTimer.Stop();
        LastError = null;
        Log.Info("Protection enabled");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs both for a fresh enable and for undoing a failed pause, so the originals below are
    /// recorded only when nothing is saved yet; otherwise a second run would store PacketHound's
    /// own block action as the original.
    /// </summary>
    private void ApplyProtection()
    {
        if (Settings.OriginalOutboundActions is null)
        {
            // Maps each profile to its current default outbound action, which
            // RestoreWindowsDefaults puts back.
            Settings.OriginalOutboundActions = FirewallManager.Profiles.ToDictionary(p => p, FirewallManager.GetDefaultOutboundAction);
            Settings.Save();
        }
        if (Settings.AuditFailureWasEnabled is null)
        {
            // A null answer from IsFailureAuditingEnabled counts as false.
            Settings.AuditFailureWasEnabled = AuditPolicy.IsFailureAuditingEnabled() == true;
            Settings.Save();
        }
        // Windows binaries get their allow rules before the default outbound action turns to
        // block, so they aren't cut off in between.
        SeedWindowsRules();
        // Without this, a future update check could ask before letting PacketHound check.
        try { if (Environment.ProcessPath is { } self) FirewallManager.EnsureSelfRule(self); }
        catch (Exception ex) { Log.Error("Could not create the update-check rule", ex); }
        AuditPolicy.SetFailureAuditing(true);
        // The monitor and temp watcher start before the default action changes, so connections
        // refused from the first moment are reported.
        _monitor.Start();
        _tempWatcher.Start();
        // Outbound uses deny as the fallback, so anything not otherwise allowed asks first.
        foreach (var profile in FirewallManager.Profiles)
        {
            FirewallManager.SetDefaultOutboundAction(profile, FirewallManager.ActionBlock);
        }
    }

    /// <summary>
    /// Mirrors EnableProtection: SetPaused runs first and the settings change only after it
    /// succeeds.
    /// </summary>
    public void PauseProtection(TimeSpan? duration = null)
    {
        try
        {
            SetPaused();
        }
        catch
        {
            // If protection was recorded as on, protection is applied again so a half-finished
            // pause doesn't leave outbound traffic allowed while the app shows protection as on;
            // the original exception is rethrown.
            if (Settings.ProtectionEnabled)
            {
                try { ApplyProtection(); } catch (Exception undo) { Log.Error("Could not undo a failed pause", undo); }
            }
            throw;
        }
        Settings.ProtectionEnabled = false;
        // Local time; null means paused until turned back on. For example a 15-minute pause at
        // 14:00 gives 14:15.
        Settings.PausedUntil = duration is null ? null : DateTime.Now + duration.Value;
        Settings.Save();
        // Pending questions are dropped while paused, since the firewall no longer blocks by
        // default.
        ClearPending();
        if (duration is not null)
        {
            _resumeTimer.Start();
        }
        else
        {
            _resumeTimer.Stop();
        }
        Log.Info(Settings.PausedUntil is { } until ? $"Protection paused until {until:HH:mm}" : "Protection paused");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops reporting and sets every profile's default outbound action to allow; existing rules
    /// stay in place.
    /// </summary>
    private void SetPaused()
    {
        _monitor.Stop();
        _tempWatcher.Stop();
        foreach (var profile in FirewallManager.Profiles)
        {
            FirewallManager.SetDefaultOutboundAction(profile, FirewallManager.ActionAllow);
        }
    }

    /// <summary>
    /// Runs every five seconds while a timed pause is waiting, and stops its own timer when
    /// protection is on or there is no end time.
    /// </summary>
    private void CheckResume()
    {
        if (Settings.ProtectionEnabled || Settings.PausedUntil is not { } until)
        {
            _resumeTimer.Stop();
            return;
        }
        if (DateTime.Now < until)
        {
            return;
        }
        try
        {
            // EnableProtection stops the resume timer itself on success.
            EnableProtection();
            Log.Info("Protection turned back on after a timed pause");
        }
        catch (Exception ex)
        {
            // Stopped on failure so the same error isn't raised again every five seconds.
            _resumeTimer.Stop();
            SetError("Could not turn protection back on after the pause: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Each profile gets back its saved outbound action, auditing is turned off unless it was on
    /// before, temporary and timed rules are removed, and with removeRules every PacketHound rule
    /// and remembered installer goes too. The saved originals are cleared so a later
    /// ApplyProtection records them afresh. Returns the number of rules removed, 0 when removeRules
    /// is false.
    /// </summary>
    public int RestoreWindowsDefaults(bool removeRules)
    {
        _monitor.Stop();
        _tempWatcher.Stop();
        ClearPending();
        _resumeTimer.Stop();
        Settings.PausedUntil = null;
        foreach (var profile in FirewallManager.Profiles)
        {
            // A profile missing from the saved dictionary, or no dictionary at all, falls back to
            // ActionAllow.
            var action = Settings.OriginalOutboundActions is not null
                      && Settings.OriginalOutboundActions.TryGetValue(profile, out var saved) ? saved : FirewallManager.ActionAllow;
            FirewallManager.SetDefaultOutboundAction(profile, action);
        }
        // A recorded null counts as "was not on", so auditing is turned off in that case too.
        if (Settings.AuditFailureWasEnabled != true)
        {
            AuditPolicy.SetFailureAuditing(false);
        }
        RemoveAllTemporaryRules("restoring Windows defaults");
        try
        {
            var expired = FirewallManager.RemoveTimedRules();
            if (expired.Count > 0) Log.Info($"Removed {expired.Count} timed rule(s): restoring Windows defaults");
        }
        catch (Exception ex) { Log.Error("Could not remove timed rules", ex); }
        _expiryTimer.Stop();
        ReleaseAllLocks();
        // Locks were released just above, so rules written for held files can be removed along
        // with the rest.
        var removed = removeRules ? FirewallManager.RemoveAllPacketHoundRules() : 0;
        if (removeRules) Settings.SignedCopyRules.Clear();
        try { AutoStart.Disable(); } catch (Exception ex) { Log.Error("Could not remove startup task", ex); }
        Settings.ProtectionEnabled = false;
        Settings.OriginalOutboundActions = null;
        Settings.AuditFailureWasEnabled = null;
        Settings.Save();
        InvalidateRules();
        Log.Info($"Windows defaults restored (removed {removed} rules)");
        StateChanged?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    /// <summary>
    /// Called from the constructor and again when the classifier options change; the classifier's
    /// cache is cleared after the options are set.
    /// </summary>
    public void ApplyClassifierSettings()
    {
        _classifier.TreatMicrosoftStoreAppsAsWindows = Settings.TreatMicrosoftStoreAppsAsWindows;
        _classifier.AskForScriptingTools = Settings.AskForScriptingTools;
        _classifier.ClearCache();
    }

    /// <summary>
    /// Names of profiles whose firewall is switched off; any failure gives an empty list, which
    /// reads the same as every profile being on.
    /// </summary>
    public List<string> DisabledFirewallProfiles()
    {
        try
        {
            return FirewallManager.Profiles.Where(p => !FirewallManager.IsFirewallEnabled(p)).Select(FirewallManager.ProfileName).ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// "System" is checked with the binaries from the system directory. A path is skipped when any
    /// rule already decides it or allows it, when its file is missing, or when the classifier
    /// doesn't call it a Windows component; each path has its own try so one failure doesn't stop
    /// the rest.
    /// </summary>
    private void SeedWindowsRules()
    {
        // Read directly rather than through Rules(), so a cached snapshot is never used here.
        var existing = RuleSnapshot.Take();
        var candidates = new List<string> { "System" };
        candidates.AddRange(SeedWindowsBinaries.Select(b => Path.Combine(Environment.SystemDirectory, b)));
        foreach (var path in candidates)
        {
            try
            {
                if (existing.HasDecision(path) || existing.HasAllowRule(path))
                {
                    continue;
                }
                // "System" names no file, so only real paths are checked on disk.
                if (path != "System" && !File.Exists(path))
                {
                    continue;
                }
                if (!_classifier.IsWindowsComponent(path))
                {
                    continue;
                }
                FirewallManager.SetAppRule(path, AppDetails.For(path).DisplayName, true, true);
            }
            catch (Exception ex)
            {
                Log.Error("Could not pre-allow " + path, ex);
            }
        }
        // The snapshot is dropped so later checks see the rules just added.
        InvalidateRules();
    }

    /// <summary>
    /// The catch keeps an exception from leaving this async void method, where it would be rethrown
    /// on the dispatcher.
    /// </summary>
    private async void OnBlocked(BlockedConnection c)
    {
        try { await HandleBlocked(c); }
        catch (Exception ex) { Log.Error("Could not handle a blocked connection from " + c.AppPath, ex); }
    }

    /// <summary>
    /// Checks run from cheapest to most expensive: protection off, loopback, an unmapped device
    /// path, an app-wide rule, a limited rule covering this connection, name rules needing a DNS
    /// lookup, a question already pending, a Windows component, a signed-copy rule, and only then a
    /// new question.
    /// </summary>
    private async Task HandleBlocked(BlockedConnection c)
    {
        if (!Settings.ProtectionEnabled)
        {
            return;
        }
        // Windows describes a connection to this computer as coming from the loopback address.
        if (System.Net.IPAddress.TryParse(c.RemoteAddress, out var parsed) && System.Net.IPAddress.IsLoopback(parsed))
        {
            return;
        }
        var path = c.AppPath;
        // A path still in device form didn't map to a drive path, so no rule can match it and no
        // question is asked.
        if (path.StartsWith("\\device\\", StringComparison.OrdinalIgnoreCase))
        {
            Log.Error("Could not map device path " + path, null);
            return;
        }
        var app = AppDetails.For(path);
        var snapshot = Rules();
        // The program already has an app-wide rule yet was refused; the message depends on whether
        // that rule allows it.
        if (snapshot.HasDecision(path))
        {
            // Where the activity log follows the firewall log, the rule may be why.
            if (!RecentlyDecided(path))
            {
                AddActivity(c, app, snapshot.HasAllowRule(path) ? "Blocked by another firewall rule" : "Blocked by your rule");
            }
            return;
        }
        // A rule limited to an address, protocol or port that covers exactly this connection.
        var existing = snapshot.LimitedRuleFor(path, c.RemoteAddress, c.Protocol, c.RemotePort);
        if (existing != null)
        {
            if (!RecentlyDecided(path))
            {
                AddActivity(c, app, existing.Allow ? "Blocked by another firewall rule" : "Blocked by your rule for " + existing.ScopeLabel);
            }
            return;
        }
        // The address isn't ours to compare against here, only the name.
        if (snapshot.NameRules(path, c.Protocol, c.RemotePort).Count > 0)
        {
            string? host = await HostNames.LookupAsync(c.RemoteAddress);
            // Protection may have been paused during the lookup.
            if (!Settings.ProtectionEnabled)
            {
                return;
            }
            // The lookup can take a moment, and the use being asked about may have
            // got its answer in the meantime.
            snapshot = Rules();
            if (snapshot.HasDecision(path) || snapshot.LimitedRuleFor(path, c.RemoteAddress, c.Protocol, c.RemotePort) != null)
            {
                return;
            }
            // Among the name rules whose name matches the host, a Host-scoped rule comes first;
            // next the longer target, so "cdn.example.com" (15 characters) beats "example.com"
            // (11); on a full tie the block rule wins, since false orders before true.
            var named = host is null ? null
                      : snapshot.NameRules(path, c.Protocol, c.RemotePort)
                          .Where(r => r.Destination!.Matches(host))
                          .OrderBy(r => r.Destination!.Scope == RuleScope.Host ? 0 : 1)
                          .ThenByDescending(r => r.Destination!.Target.Length)
                          .ThenBy(r => r.Allow)
                          .FirstOrDefault();
            if (named is not null)
            {
                // The refused address is added to the matching rule instead of asking again.
                ExtendRule(c, app, named, host!);
                return;
            }
        }
        // Another connection from a program already waiting: the request takes the newest details
        // and the host name is looked up for the new address.
        if (_pending.TryGetValue(path, out var request))
        {
            var previousPid = request.ProcessId;
            request.Update(c);
            LookUpHostName(request);
            // The command line belongs to a process, so it is only read again when the process id
            // changed.
            if (request.ShowsCommandLine && request.ProcessId != previousPid)
            {
                LookUpCommandLine(request);
            }
            // A snoozed request is logged but doesn't prompt.
            if (request.IsSnoozed)
            {
                AddActivity(c, app, request.QuietDeferred ? QuietResult : "Blocked · you chose to decide later");
                return;
            }
            // A request arriving in quiet mode that isn't on screen or queued is put aside instead
            // of shown.
            if (!_queue.Contains(request) && IsQuiet)
            {
                DeferQuietly(request);
                AddActivity(c, app, QuietResult);
                return;
            }
            AddActivity(c, app, "Blocked · waiting for your decision");
            // Ask only when not already queued, so repeated connections don't add duplicates.
            if (!_queue.Contains(request))
            {
                Ask(request);
            }
            return;
        }
        // Windows components get an allow rule without asking; a path whose rule failed once is
        // then dropped silently, so each connection doesn't raise the same error.
        if (_classifier.IsWindowsComponent(path))
        {
            if (_autoAllowFailed.Contains(path))
            {
                return;
            }
            try
            {
                FirewallManager.SetAppRule(path, app.DisplayName, true, true);
                InvalidateRules();
                // So the firewall-log copies of connections refused just before this rule aren't
                // shown as blocked by it.
                _justDecided[path] = DateTime.UtcNow;
                AddActivity(c, app, "Windows component · allowed automatically");
                RulesChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _autoAllowFailed.Add(path);
                SetError($"Could not allow Windows component {path}: {ex.Message}", ex);
            }
            return;
        }
        FileStream? fileLock = null;
        // The same installer usually makes several connections while it runs, and the
        // signature check covers its whole certificate chain.
        if (MightBeRemembered(path))
        {
            // Add returns false when a check for this path is already running; this connection is
            // then logged and dropped.
            if (!_signatureChecks.Add(path))
            {
                AddActivity(c, app, "Blocked · checking its signature");
                return;
            }
            string? signer;
            try
            {
                (fileLock, signer) = await Task.Run(() =>
                {
                    var l = TryLock(path);
                    return (l, l is null ? null : Signature.GetVerifiedSigner(path));
                });
            }
            finally
            {
                // In finally so a failed check can't leave the path marked as being checked.
                _signatureChecks.Remove(path);
            }
            // A rule written during the check answers this connection, so the lock isn't needed.
            if (Rules().HasDecision(path))
            {
                fileLock?.Dispose();
                return;
            }
            // Asked another question while this one was being checked: let that
            // question speak for it, and use the next connection as usual.
            if (Settings.ProtectionEnabled && !_pending.ContainsKey(path) && fileLock is not null)
            {
                // The first signed-copy rule in list order whose file name and signer match wins.
                var rule = Settings.SignedCopyRules.FirstOrDefault(r => r.Matches(path, signer));
                if (rule != null)
                {
                    // The lock is handed over; ApplySignedCopyRule keeps it with the rule or
                    // disposes it.
                    ApplySignedCopyRule(rule, app, c, hostName: null, fileLock);
                    return;
                }
            }
            // No rule, or gone by a different route while the check was running.
            fileLock?.Dispose();
            // When still protected and nothing is pending, control falls through to asking a new
            // question.
            if (!Settings.ProtectionEnabled || _pending.ContainsKey(path))
            {
                return;
            }
        }
        // PreviousVersion is looked for before the prompt opens, since it offers keeping that
        // version's rules.
        request = new PendingRequest(app, c) { PreviousVersion = FindPreviousVersion(path) };
        _pending[path] = request;
        LookUpHostName(request);
        // These lookups are async void and fill in the request later, while the prompt may already
        // be showing it.
        LookUpSigner(request);
        if (request.ShowsCommandLine)
        {
            LookUpCommandLine(request);
        }
        if (IsQuiet)
        {
            DeferQuietly(request);
            AddActivity(c, app, QuietResult);
            return;
        }
        AddActivity(c, app, "Blocked · waiting for your decision");
        Ask(request);
    }

    /// <summary>
    /// Any failure gives null, so the prompt simply offers no earlier version.
    /// </summary>
    private PreviousVersion? FindPreviousVersion(string path)
    {
        try
        {
            return ProgramVersions.Find(Rules(), path);
        }
        catch (Exception ex)
        {
            Log.Error("Could not look for an earlier version of " + path, ex);
            return null;
        }
    }

    /// <summary>
    /// The process id is taken before the await and passed back with the result, so the command
    /// line is tied to the process it was read from.
    /// </summary>
    private async void LookUpCommandLine(PendingRequest request)
    {
        var pid = request.ProcessId;
        try
        {
            var commandLine = await Task.Run(() => RunningPrograms.CommandLine(pid));
            request.SetCommandLine(pid, commandLine);
        }
        catch (Exception ex)
        {
            Log.Error($"Could not read the command line of process {pid}", ex);
        }
    }

    /// <summary>
    /// A cheap filter on folder and file name only; the signer is verified later under a lock.
    /// </summary>
    private bool MightBeRemembered(string path)
    {
        if (!TempFolders.Contains(path))
        {
            return false;
        }
        var fileName = Path.GetFileName(path);
        return Settings.SignedCopyRules.Any(r => string.Equals(r.FileName, fileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Locks the file so it can't change while the firewall uses it, or null when it's gone or being written.</summary>
    private static FileStream? TryLock(string path)
    {
        // FileShare.Read lets others read but not open the file for writing or delete it; an open
        // fails when someone has it open for writing, which returns null here.
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes an until-reboot rule with the signed-copy note, takes ownership of fileLock and
    /// tracks the program as temporary, so the rule and the lock are both dropped when it quits.
    /// inAdvance marks a rule made before any connection; InstallerAllowed is only raised for an
    /// allow rule that answers a refused connection.
    /// </summary>
    private void ApplySignedCopyRule(SignedCopyRule rule, AppDetails app, BlockedConnection? c, string? hostName, FileStream fileLock, bool inAdvance = false)
    {
        var path = app.Path;
        try
        {
            FirewallManager.SetAppRule(path, app.DisplayName, rule.Allow, false, untilReboot: true, note: $" (copy of {rule.FileName} signed by {rule.Signer})");
            // An older lock for the same path is disposed before the new one is stored in its
            // place.
            ReleaseLock(path);
            _locks[path] = fileLock;
            TrackTemporary(path);
            _justDecided[path] = DateTime.UtcNow;
            InvalidateRules();
            // A rule made in advance has no connection, so an empty one is logged.
            AddActivity(c ?? new BlockedConnection(), app,
                inAdvance ? (rule.Allow ? "Allowed" : "Blocked") + " in advance · installer/updater you " + (rule.Allow ? "allowed" : "blocked") + " before"
                : rule.Allow ? "Allowed automatically · installer/updater you allowed before, it may need to retry"
                : "Blocked automatically · installer/updater you blocked before", hostName);
            RulesChanged?.Invoke(this, EventArgs.Empty);
            if (!inAdvance && rule.Allow)
            {
                InstallerAllowed?.Invoke(this, app.DisplayName);
            }
        }
        catch (Exception ex)
        {
            // The lock is only in _locks once the rule was written, so it is disposed here only
            // when the failure came before that.
            if (!_locks.ContainsValue(fileLock))
            {
                fileLock.Dispose();
            }
            SetError("Could not create the firewall rule for " + app.DisplayName + ": " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Disposes and forgets the lock held for one path, if any.
    /// </summary>
    private void ReleaseLock(string path)
    {
        if (_locks.Remove(path, out var fileLock))
        {
            fileLock.Dispose();
        }
    }

    /// <summary>
    /// Disposes every held lock and empties the dictionary.
    /// </summary>
    private void ReleaseAllLocks()
    {
        foreach (var fileLock in _locks.Values)
        {
            fileLock.Dispose();
        }
        _locks.Clear();
    }

    /// <summary>
    /// Runs when a new executable appears in a temp folder: if a remembered installer rule matches
    /// it, its rule is written before it makes a connection.
    /// </summary>
    private async void OnTempExeAppeared(string path)
    {
        try
        {
            if (!Settings.ProtectionEnabled || !MightBeRemembered(path))
            {
                return;
            }
            if (!_preparing.Add(path))
            {
                return;
            }
            // Stays null until the background task returns, so finally only disposes a lock that
            // wasn't handed over.
            FileStream? fileLock = null;
            try
            {
                string? signer;
                (fileLock, signer) = await Task.Run(() =>
                {
                    var l = LockWhenWritten(path);
                    return (l, l is null ? null : Signature.GetVerifiedSigner(path));
                });
                // A null lock means the file vanished, was denied, or stayed busy through every
                // retry; protection may also have been paused meanwhile.
                if (fileLock is null || !Settings.ProtectionEnabled)
                {
                    return;
                }
                var rule = Settings.SignedCopyRules.FirstOrDefault(r => r.Matches(path, signer));
                if (rule is null)
                {
                    return;
                }
                // An existing rule or an open question for the path takes precedence over
                // preparing one.
                if (Rules().HasDecision(path) || _pending.ContainsKey(path))
                {
                    return;
                }
                ApplySignedCopyRule(rule, AppDetails.For(path), null, hostName: null, fileLock, inAdvance: true);
                // Ownership passed to ApplySignedCopyRule, so finally must not dispose it.
                fileLock = null;
            }
            finally
            {
                fileLock?.Dispose();
                _preparing.Remove(path);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Could not prepare a rule for " + path, ex);
        }
    }

    /// <summary>
    /// Runs on the thread pool via Task.Run, so sleeping doesn't block the dispatcher: 200 attempts
    /// 50 ms apart give about ten seconds. A missing file or folder or denied access returns null
    /// at once.
    /// </summary>
    private static FileStream? LockWhenWritten(string path)
    {
        for (var attempt = 0; attempt < 200; attempt++)
        {
            try
            {
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (IOException)
            {
                // Partly written, or under a move: look again for ten seconds.
            }
            Thread.Sleep(50);
        }
        return null;
    }

    /// <summary>
    /// expectNew is true for temp-folder programs and for new versions of known ones, and is passed
    /// to ProgramWarnings with the signature result.
    /// </summary>
    private async void LookUpSigner(PendingRequest request)
    {
        var path = request.AppPath;
        var expectNew = request.InTempFolder || request.PreviousVersion is not null;
        try
        {
            var (result, warnings) = await Task.Run(() =>
            {
                var r = Signature.Check(path);
                return (r, ProgramWarnings.For(path, r, expectNew));
            });
            request.SetSignature(result, warnings);
        }
        catch (Exception ex)
        {
            Log.Error("Could not check the signature of " + path, ex);
            // On failure the request still receives a result, with Unknown status and no warnings.
            request.SetSignature(new SignatureResult(null, SignatureStatus.Unknown), Array.Empty<string>());
        }
    }

    /// <summary>
    /// Remembers the temp-folder program just allowed as a signed-copy rule, replacing any rule
    /// with the same Key, then settles other pending requests that match it. Decide only calls this
    /// when the request's Signer is not null.
    /// </summary>
    private void RememberInstaller(PendingRequest request)
    {
        var rule = new SignedCopyRule
        {
            FileName = request.FileName,
            Signer = request.Signer!,
            DisplayName = request.DisplayName,
            Allow = true,
            Created = DateTime.Now
        };
        Settings.SignedCopyRules.RemoveAll(r => r.Key == rule.Key);
        Settings.SignedCopyRules.Add(rule);
        SaveSettings();
        Log.Info("Remembered installer/updater: " + rule.FileName + " signed by " + rule.Signer);
        // ToList so _pending and the queue can be changed inside the loop.
        foreach (var other in _pending.Values.Where(p => p != request && rule.Matches(p.AppPath, p.Signer)).ToList())
        {
            var otherLock = TryLock(other.AppPath);
            // Each other file is locked and its signer verified again before the rule is applied,
            // so the rule never rests on the request's earlier signer reading alone.
            if (otherLock is null || !rule.Matches(other.AppPath, Signature.GetVerifiedSigner(other.AppPath)))
            {
                otherLock?.Dispose();
                continue;
            }
            _queue.Remove(other);
            Deferred.Remove(other);
            _pending.Remove(other.AppPath);
            // The connection is rebuilt from the request so the activity entry shows its last
            // address, port and process.
            ApplySignedCopyRule(rule, other.App, new BlockedConnection { RemoteAddress = other.RemoteAddress, RemotePort = other.RemotePort, ProcessId = other.ProcessId }, other.HostName, otherLock);
        }
    }

    /// <summary>
    /// Sets the action of every rule with this key; settings are saved even when none matched.
    /// </summary>
    public void SetSignedCopyAction(string key, bool allow)
    {
        foreach (var rule in Settings.SignedCopyRules.Where(r => r.Key == key))
        {
            rule.Allow = allow;
        }
        SaveSettings();
        RulesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns quietly when no rule had this key, so nothing is saved or announced.
    /// </summary>
    public void RemoveSignedCopyRule(string key)
    {
        if (Settings.SignedCopyRules.RemoveAll(r => r.Key == key) == 0)
        {
            return;
        }
        SaveSettings();
        Log.Info("Signed-copy rule removed: " + key);
        RulesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A failure becomes LastError instead of an exception; EnableProtection and PauseProtection
    /// call Settings.Save directly, so their save failures propagate.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            Settings.Save();
        }
        catch (Exception ex)
        {
            SetError("Could not save settings: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Takes the request out of Deferred, clears its snooze and quiet marks and queues it. With
    /// next it goes right after the prompt on screen: queue [A, B, C] with A showing becomes [A, D,
    /// B, C]; with no prompt open it goes to the front.
    /// </summary>
    private void Ask(PendingRequest request, bool next = false)
    {
        Deferred.Remove(request);
        request.QuietDeferred = false;
        request.SnoozedUntil = null;
        if (next)
        {
            _queue.Insert(_prompt is not null && _queue.Count > 0 ? 1 : 0, request);
        }
        else
        {
            _queue.Add(request);
        }
        ShowNextPrompt();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns false when the path isn't pending. A deferred request is asked next; a queued one
    /// further back than index 1 moves to index 1 behind the prompt on screen, or to the front when
    /// no prompt is open.
    /// </summary>
    public bool DecideNow(string appPath)
    {
        if (!_pending.TryGetValue(appPath, out var request))
        {
            return false;
        }
        if (!_queue.Contains(request))
        {
            Ask(request, next: true);
        }
        else if (_queue.IndexOf(request) > 1)
        {
            _queue.Remove(request);
            _queue.Insert(_prompt is not null ? 1 : 0, request);
        }
        _prompt?.Activate();
        return true;
    }

    public bool IsUndecided(string appPath) => _pending.ContainsKey(appPath);

    /// <summary>
    /// Runs every 15 seconds while something is deferred. A request the firewall now decides leaves
    /// the list; one whose snooze is due is asked again if its program is running, put back aside
    /// in quiet mode, and otherwise loses its snooze and stays listed.
    /// </summary>
    private void CheckDeferred()
    {
        foreach (var request in Deferred.ToList())
        {
            if (Rules().HasDecision(request.AppPath))
            {
                Deferred.Remove(request);
                _pending.Remove(request.AppPath);
                StateChanged?.Invoke(this, EventArgs.Empty);
                continue;
            }
            if (request.SnoozedUntil is { } until && until <= DateTime.Now)
            {
                bool running;
                try
                {
                    // A failed check counts as not running.
                    running = RunningPrograms.IsRunning(request.AppPath);
                }
                catch (Exception ex)
                {
                    Log.Error("Could not check whether " + request.AppPath + " is running", ex);
                    running = false;
                }
                if (!running)
                {
                    // Asks again the next time the program is started.
                    request.SnoozedUntil = null;
                }
                else if (IsQuiet)
                {
                    DeferQuietly(request);
                }
                else
                {
                    Ask(request);
                }
            }
        }
        // Quiet-deferred requests keep a snooze of DateTime.MaxValue, so the timer keeps running
        // through quiet mode and still notices rules written meanwhile.
        if (!Deferred.Any(r => r.SnoozedUntil is not null))
        {
            _deferredTimer.Stop();
        }
    }

    /// <summary>A firewall rule may already be in Windows's log before PacketHound's copy arrives, so both wait five seconds for a match before being called separate.</summary>
    private bool RecentlyDecided(string path)
    {
        // Within five seconds of the rule this is true: written at 12:00:00, a log entry at
        // 12:00:03 is matched, one at 12:00:06 is not and the stale entry is removed.
        if (!_justDecided.TryGetValue(path, out var when)) return false;
        if (DateTime.UtcNow - when < TimeSpan.FromSeconds(5)) return true;
        _justDecided.Remove(path);
        return false;
    }

    /// <summary>
    /// Adds the refused address to a rule chosen by host name; the log entry is written whether or
    /// not the address was new, and _justDecided is only set when AddRemoteAddresses reports a
    /// change.
    /// </summary>
    private void ExtendRule(BlockedConnection c, AppDetails app, FirewallRuleInfo rule, string host)
    {
        var scope = rule.Destination!.Label;
        try
        {
            if (FirewallManager.AddRemoteAddresses(rule.Name, new[] { c.RemoteAddress }))
            {
                _justDecided[c.AppPath] = DateTime.UtcNow;
                NotifyRulesChanged();
            }
            AddActivity(c, app, rule.Allow ? $"New address for {scope} · allowed, the app may retry" : "Blocked by your rule for " + rule.ScopeLabel, host);
        }
        catch (Exception ex)
        {
            SetError($"Could not add {c.RemoteAddress} to the rule for {scope}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Runs after a name-based rule is created: the rule's target and the host name seen, with
    /// nulls dropped, are resolved and added to it. Failures are only logged, since the rule
    /// already exists.
    /// </summary>
    private async void AddResolvedAddresses(string ruleName, RuleDestination destination, string? hostName)
    {
        var names = new[] { destination.Target, hostName }.OfType<string>();
        var addresses = await ResolveAsync(names);
        try
        {
            if (addresses.Count > 0 && FirewallManager.AddRemoteAddresses(ruleName, addresses))
            {
                NotifyRulesChanged();
            }
        }
        catch (Exception ex)
        {
            Log.Error($"Could not add resolved addresses to rule '{ruleName}'", ex);
        }
    }

    /// <summary>
    /// Distinct names, compared case-insensitively, are looked up in parallel with three seconds
    /// each; a timeout or failure gives an empty list for that name, and the results are merged
    /// without repeats.
    /// </summary>
    private static async Task<List<string>> ResolveAsync(IEnumerable<string> names)
    {
        var lookups = names.Distinct(StringComparer.OrdinalIgnoreCase).Select(async name =>
        {
            try
            {
                var lookup = System.Net.Dns.GetHostAddressesAsync(name);
                if (await Task.WhenAny(lookup, Task.Delay(3000)) == lookup && lookup.IsCompletedSuccessfully)
                {
                    return lookup.Result.Select(a => a.ToString()).ToList();
                }
            }
            catch
            {
            }
            return new List<string>();
        });
        return (await Task.WhenAll(lookups)).SelectMany(a => a).Distinct().ToList();
    }

    /// <summary>
    /// The address is read before the await and passed with the name, so a request that moved to
    /// another address meanwhile receives the name with the address it belongs to.
    /// </summary>
    private async void LookUpHostName(PendingRequest request)
    {
        var address = request.RemoteAddress;
        var name = await HostNames.LookupAsync(address);
        request.SetHostName(address, name);
        if (name is null)
        {
            return;
        }
        // Backfilled into the log once its row has moved down the list.
        foreach (var entry in Activity.Take(50).Where(a => a.RemoteAddress == address && a.HostName is null))
        {
            entry.HostName = name;
        }
    }

    /// <summary>
    /// One prompt at a time: with a prompt open only its waiting count (queue minus the one on
    /// screen) is updated; otherwise a prompt opens for the first request. Callers that close the
    /// prompt clear the queue first, so the ShowNextPrompt in the Closed handler then finds
    /// nothing.
    /// </summary>
    private void ShowNextPrompt()
    {
        if (_prompt is not null)
        {
            _prompt.SetQueueCount(_queue.Count - 1);
            return;
        }
        if (_queue.Count == 0)
        {
            return;
        }
        var request = _queue[0];
        // With LastUsed the duration last chosen in a prompt is preselected; any other setting is
        // used as given.
        var mode = Settings.DefaultPromptDuration == PromptDuration.LastUsed ? Settings.LastPromptDuration : Settings.DefaultPromptDuration;
        var prompt = new PromptWindow(request, mode);
        prompt.SetQueueCount(_queue.Count - 1);
        prompt.Closed += (_, _) =>
        {
            _prompt = null;
            // Only an Allow or Block on a program outside the temp folders updates the remembered
            // duration.
            if (prompt.Decision is PromptDecision.Allow or PromptDecision.Block && !request.InTempFolder && prompt.Duration != Settings.LastPromptDuration)
            {
                Settings.LastPromptDuration = prompt.Duration;
                SaveSettings();
            }
            Decide(request, prompt.Decision, prompt.Scope, prompt.Port, prompt.UntilQuit, prompt.Expires);
            ShowNextPrompt();
        };
        _prompt = prompt;
        prompt.Show();
    }

    private void Decide(PendingRequest request, PromptDecision decision, ScopeOption? scope, RulePort? port, bool untilQuit, DateTime? expires)
    {
        if (decision == PromptDecision.Dismiss)
        {
            // Closed without answering: ask again the next time this program is started.
            return;
        }
        // Keeping earlier rules that can't be kept becomes a snooze instead.
        if (decision == PromptDecision.SameAsBefore && !request.CanKeepPreviousRules)
        {
            decision = PromptDecision.Later;
        }
        _queue.Remove(request);
        if (decision == PromptDecision.Later)
        {
            // The snooze lasts at least a minute: SnoozeMinutes of 0 or less gives 1, a value of
            // 10 gives ten minutes from now.
            request.SnoozedUntil = DateTime.Now.AddMinutes(Math.Max(1, Settings.SnoozeMinutes));
            Deferred.Add(request);
            _deferredTimer.Start();
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        // From here the request is no longer pending, so a later connection would ask afresh.
        _pending.Remove(request.AppPath);
        // Decisions other than Allow and Block write no new rule; only SameAsBefore with an
        // earlier version copies that version's rules.
        if (decision is not (PromptDecision.Allow or PromptDecision.Block))
        {
            if (decision == PromptDecision.SameAsBefore && request.PreviousVersion is { } previous)
            {
                ApplyPreviousVersion(request, previous);
            }
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        var allow = decision == PromptDecision.Allow;
        var destination = scope?.Destination;
        var note = FirewallManager.SignerNote(request.Signer);
        try
        {
            // No destination and no port gives an app-wide rule; anything narrower becomes a
            // limited rule.
            if (destination is null && port is null)
            {
                FirewallManager.SetAppRule(request.AppPath, request.DisplayName, allow, false, untilReboot: untilQuit, until: expires, note: note);
            }
            else
            {
                // A name always takes whatever address the name points at now with, a specific connection just the one being refused.
                var addresses = destination is null ? null : request.AddressesFor(destination, scope!.Address);
                var name = FirewallManager.SetLimitedRule(request.AppPath, request.DisplayName, allow, destination, port, addresses, untilReboot: untilQuit, expires: expires, note);
                // A name-based destination gets its current addresses resolved in the background
                // and added to the rule named by SetLimitedRule.
                if (destination is not null && destination.Scope != RuleScope.Address)
                {
                    AddResolvedAddresses(name, destination, scope!.HostName);
                }
            }
            if (untilQuit)
            {
                TrackTemporary(request.AppPath);
            }
            // Rescheduling makes the expiry timer also wake for this rule's end.
            if (expires is not null)
            {
                CheckExpiredRules();
            }
            _justDecided[request.AppPath] = DateTime.UtcNow;
            InvalidateRules();
            var scopeText = RuleScopeText.For(destination, port, "this app");
            // An app-wide rule logs the refused address, a scoped one the address chosen in the
            // prompt.
            var address = destination is null ? request.RemoteAddress : scope!.Address;
            var duration = untilQuit ? " until it quits" : expires is { } until ? " until " + TimeText.When(until) : "";
            AddActivity(new BlockedConnection { RemoteAddress = address, RemotePort = request.PortFor(address), ProcessId = request.ProcessId },
                request.App, $"You {(allow ? "allowed" : "blocked")} {scopeText}{duration}",
                destination is null ? request.HostName : scope!.HostName);
            // A plain app-wide allow for a signed temp-folder program is remembered as an
            // installer rule; any allow of a temp-folder program raises InstallerAllowed.
            if (request.InTempFolder)
            {
                if (allow && destination is null && port is null && request.Signer is not null)
                {
                    RememberInstaller(request);
                }
                if (allow)
                {
                    InstallerAllowed?.Invoke(this, request.DisplayName);
                }
            }
            RulesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // The request has already left _pending, so the program's next refused connection asks
            // again.
            SetError("Could not create the firewall rule for " + request.DisplayName + ": " + ex.Message, ex);
            MessageBox.Show("PacketHound could not create the firewall rule for " + request.DisplayName + ".\n\n" + ex.Message,
                "PacketHound", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Copies each rule of the earlier version to the new path as a permanent rule, app-wide rules
    /// before limited ones; when the earlier program no longer exists its rules are removed
    /// afterwards, making it a move instead of a copy.
    /// </summary>
    private void ApplyPreviousVersion(PendingRequest request, PreviousVersion previous)
    {
        try
        {
            var note = FirewallManager.SignerNote(request.Signer);
            // Copies first, so a failure partway through can never have deleted the old ones.
            foreach (var rule in previous.Rules.OrderBy(r => r.IsLimited ? 1 : 0))
            {
                if (rule.IsLimited)
                {
                    FirewallManager.SetLimitedRule(request.AppPath, request.DisplayName, rule.Allow, rule.Destination,
                        rule.Port, rule.Addresses, untilReboot: false, expires: null, note: note);
                }
                else
                {
                    FirewallManager.SetAppRule(request.AppPath, request.DisplayName, rule.Allow, false, untilReboot: false, note: note);
                }
            }
            if (!previous.StillExists)
            {
                foreach (var rule in previous.Rules)
                {
                    FirewallManager.RemoveRule(rule.Name);
                }
            }
            _justDecided[request.AppPath] = DateTime.UtcNow;
            InvalidateRules();
            Log.Info($"Rules of {previous.Path} {(previous.StillExists ? "copied" : "moved")} to {request.AppPath}");
            AddActivity(new BlockedConnection { RemoteAddress = request.RemoteAddress, RemotePort = request.RemotePort, ProcessId = request.ProcessId },
                request.App, $"You kept the rules of the earlier version ({previous.FolderName})", request.HostName);
            RulesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // The old rules may already be off by now; the list starts over otherwise.
            NotifyRulesChanged();
            SetError("Could not copy the earlier version's rules to " + request.DisplayName + ": " + ex.Message, ex);
            MessageBox.Show("PacketHound could not copy the earlier version's rules to " + request.DisplayName + ".\n\n" + ex.Message,
                "PacketHound", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Brings the open prompt forward; does nothing when none is open.
    /// </summary>
    public void ShowPrompt() => _prompt?.Activate();

    public void StartQuiet(TimeSpan? duration)
    {
        // A 30-minute choice at 14:00 gives 14:30; no length gives DateTime.MaxValue, which
        // ScheduleQuietEnd treats as no end. Calling again while quiet only replaces the end time.
        QuietUntil = duration is { } d ? DateTime.Now + d : DateTime.MaxValue;
        // Everything waiting is put aside rather than decided, so the same offer isn't silently rejected again and again while the session lasts.
        foreach (var request in _queue.ToList())
        {
            DeferQuietly(request);
        }
        // The queue is emptied before the prompt closes, so its Closed handler has nothing to show
        // next.
        _queue.Clear();
        ClosePrompt();
        ScheduleQuietEnd();
        Log.Info(duration is null ? "Quiet mode on" : $"Quiet mode on until {QuietUntil:HH:mm}");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing when quiet mode isn't on. Requests put aside by quiet mode become due now,
    /// while ones snoozed with "later" keep their own time.
    /// </summary>
    public void StopQuiet()
    {
        if (QuietUntil is null)
        {
            return;
        }
        QuietUntil = null;
        _quietTimer.Stop();
        // The list clears on its own: anything still undecided in it asks again, once for each time its program starts.
        foreach (var request in Deferred.Where(r => r.QuietDeferred).ToList())
        {
            request.QuietDeferred = false;
            request.SnoozedUntil = DateTime.Now;
        }
        Log.Info("Quiet mode off");
        // Handles the now-due requests at once: those whose program is running are asked, the rest
        // lose their snooze.
        CheckDeferred();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A snooze of DateTime.MaxValue is never due, so only StopQuiet releases these requests; the
    /// timer still starts so CheckDeferred drops any that a rule answers meanwhile.
    /// </summary>
    private void DeferQuietly(PendingRequest request)
    {
        _queue.Remove(request);
        request.QuietDeferred = true;
        request.SnoozedUntil = DateTime.MaxValue;
        if (!Deferred.Contains(request))
        {
            Deferred.Add(request);
        }
        _deferredTimer.Start();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The timer is capped at ten minutes, so a tick before the end time only schedules the next
    /// wait.
    /// </summary>
    private void CheckQuiet()
    {
        if (QuietUntil is { } until && until <= DateTime.Now)
        {
            StopQuiet();
            return;
        }
        ScheduleQuietEnd();
    }

    private void ScheduleQuietEnd()
    {
        _quietTimer.Stop();
        // No end time, or DateTime.MaxValue, leaves the timer stopped.
        if (QuietUntil is not { } until || until == DateTime.MaxValue)
        {
            return;
        }
        _quietTimer.Interval = ClampWait(until - DateTime.Now);
        _quietTimer.Start();
    }

    /// <summary>
    /// Removes timed rules whose time has passed, notes each in the activity list, then arms the
    /// timer for the earliest remaining expiry; with none left it stays stopped. After a failure it
    /// tries again in one minute.
    /// </summary>
    private void CheckExpiredRules()
    {
        _expiryTimer.Stop();
        try
        {
            var removed = FirewallManager.RemoveTimedRules(DateTime.Now);
            foreach (var rule in removed)
            {
                var scope = rule.Destination is null ? "" : " for " + rule.Destination.Label;
                AddNote(rule.DisplayName, rule.ApplicationName, $"Time's up · {(rule.Allow ? "Allow" : "Block")} rule{scope} removed");
            }
            if (removed.Count > 0)
            {
                Log.Info($"Removed {removed.Count} timed rule(s) whose time was up");
                NotifyRulesChanged();
            }
            // Min over nullable values of an empty sequence gives null, so no timed rules means no
            // next time.
            var next = FirewallManager.GetPacketHoundRules().Select(r => r.Expires).Where(e => e is not null).Min();
            if (next is not { } when)
            {
                return;
            }
            _expiryTimer.Interval = ClampWait(when - DateTime.Now);
            _expiryTimer.Start();
        }
        catch (Exception ex)
        {
            SetError("Could not remove timed rules: " + ex.Message, ex);
            _expiryTimer.Interval = TimeSpan.FromMinutes(1);
            _expiryTimer.Start();
        }
    }

    /// <summary>
    /// Keeps each wait between one second and ten minutes: a time already passed waits 1 s, 25
    /// minutes waits 10 and is then scheduled again from a fresh reading of the clock.
    /// </summary>
    private static TimeSpan ClampWait(TimeSpan wait) =>
        wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) :
        wait > TimeSpan.FromMinutes(10) ? TimeSpan.FromMinutes(10) : wait;

    /// <summary>
    /// Tracking the same path again replaces its entry and restarts its grace period.
    /// </summary>
    private void TrackTemporary(string path)
    {
        _temporaryApps[path] = new TemporaryApp();
        _temporaryTimer.Start();
    }

    /// <summary>
    /// A program found running is marked as seen; one never seen running is left alone for the
    /// grace minute. Otherwise tracking ends, its lock is released and its until-quit rules are
    /// removed, with a log note only when rules were actually removed.
    /// </summary>
    private void CheckTemporaryRules()
    {
        foreach (var (path, status) in _temporaryApps.ToList())
        {
            try
            {
                if (RunningPrograms.IsRunning(path))
                {
                    status.SeenRunning = true;
                    continue;
                }
                if (!status.SeenRunning && DateTime.UtcNow - status.Made < TemporaryGrace)
                {
                    continue;
                }
                // The entry is removed before the rules, so an exception from RemoveTemporaryRules
                // ends this timer's handling of the path.
                _temporaryApps.Remove(path);
                ReleaseLock(path);
                var removed = FirewallManager.RemoveTemporaryRules(path);
                if (removed == 0)
                {
                    continue;
                }
                Log.Info($"{path} quit: removed {removed} temporary rule(s)");
                AddActivity(new BlockedConnection(), AppDetails.For(path), "App quit · temporary rule removed");
                NotifyRulesChanged();
            }
            catch (Exception ex)
            {
                SetError("Could not remove the temporary rule for " + path + ": " + ex.Message, ex);
            }
        }
        if (_temporaryApps.Count == 0)
        {
            _temporaryTimer.Stop();
        }
    }

    /// <summary>
    /// A null path removes every temporary rule; tracking and locks are cleared even when that
    /// fails.
    /// </summary>
    private void RemoveAllTemporaryRules(string reason)
    {
        try
        {
            var removed = FirewallManager.RemoveTemporaryRules(null);
            if (removed > 0)
            {
                Log.Info($"Removed {removed} temporary rule(s): {reason}");
            }
        }
        catch (Exception ex)
        {
            Log.Error("Could not remove temporary rules", ex);
        }
        _temporaryApps.Clear();
        _temporaryTimer.Stop();
        ReleaseAllLocks();
    }

    private void ClosePrompt()
    {
        if (_prompt is null)
        {
            return;
        }
        // Dismiss, so stopping protection or exiting never writes a firewall rule.
        _prompt.Decision = PromptDecision.Dismiss;
        _prompt.Close();
        _prompt = null;
    }

    /// <summary>
    /// The queue is emptied before the prompt closes, so the Closed handler's ShowNextPrompt finds
    /// nothing to open.
    /// </summary>
    private void ClearPending()
    {
        _queue.Clear();
        _pending.Clear();
        Deferred.Clear();
        _deferredTimer.Stop();
        ClosePrompt();
    }

    /// <summary>
    /// Returns a cached snapshot younger than five seconds. When reading fails, the last good
    /// snapshot is kept, or an empty one is used when there was none, in which case every program
    /// looks undecided.
    /// </summary>
    private RuleSnapshot Rules()
    {
        if (_snapshot is null || DateTime.UtcNow - _snapshot.TakenUtc > SnapshotLifetime)
        {
            try
            {
                _snapshot = RuleSnapshot.Take();
            }
            catch (Exception ex)
            {
                SetError("Could not read firewall rules: " + ex.Message, ex);
                _snapshot ??= new RuleSnapshot(Array.Empty<FirewallRuleInfo>());
            }
        }
        return _snapshot;
    }

    /// <summary>
    /// Called after every rule write so the next Rules() reads Windows again instead of using the
    /// cache.
    /// </summary>
    public void InvalidateRules() => _snapshot = null;

    /// <summary>Replaces a rule, which in Windows's firewall means adding the new one before taking the old one away.</summary>
    public async Task<string> EditRuleAsync(FirewallRuleInfo original, RuleEdit edit)
    {
        // Display name and signer note come from the original rule's program, so the replacement
        // keeps them.
        var app = AppDetails.For(original.ApplicationName);
        var note = FirewallManager.SignerNote(original.Signer);
        string name;
        try
        {
            // A lifetime that is added or changed is written with the rule afresh; in place the rule only changes its action or becomes permanent.
            var lifetimeKept = (edit.Temporary == original.IsTemporary && edit.Expires == original.Expires) || (!edit.Temporary && edit.Expires is null);
            // Same destination, port and kept lifetime: the rule is changed in place. The action
            // is rewritten when it differs and also for a rule marked IsWindowsAuto; a temporary
            // or timed rule becomes permanent when the edit drops that.
            if (RuleDestination.Same(original.Destination, edit.Destination) && Equals(original.Port, edit.Port) && lifetimeKept)
            {
                if (original.Allow != edit.Allow || original.IsWindowsAuto)
                {
                    FirewallManager.ChangeRuleAction(original.Name, edit.Allow);
                }
                if ((original.IsTemporary && !edit.Temporary) || (original.Expires is not null && edit.Expires is null))
                {
                    FirewallManager.MakePermanent(original.Name);
                }
                name = original.Name;
            }
            else if (edit.Destination is null && edit.Port is null)
            {
                name = FirewallManager.SetAppRule(original.ApplicationName, app.DisplayName, edit.Allow, false, untilReboot: edit.Temporary, until: edit.Expires, note: note);
            }
            else
            {
                List<string>? addresses = null;
                if (edit.Destination is { } destination)
                {
                    addresses = new List<string>();
                    // A rule for a subnet or range owns its addresses outright: the ones it was already holding get looked up, and a rule switched from one shape to another keeps the addresses it was given by hand.
                    if (destination.Scope != RuleScope.Address && original.Destination is { } existing && destination.Covers(existing))
                    {
                        // Addresses already on the original are carried over when the new
                        // name-based destination covers the old one; the target's current
                        // addresses are added below.
                        addresses.AddRange(original.Addresses);
                    }
                    // The lookup has three seconds; with no address at all the method throws
                    // before any rule is written.
                    addresses.AddRange(await ResolveAsync(new[] { destination.Target }));
                    if (addresses.Count == 0)
                    {
                        throw new InvalidOperationException($"No IP addresses were found for {destination.Target}, and Windows Firewall needs at least one. Check the name, or try again once this PC is online.");
                    }
                }
                // Other rules for the same program with the same destination and port are
                // collected before writing, so they can be removed once the new rule exists.
                var others = FirewallManager.GetPacketHoundRules().Where(r => FirewallManager.PathEquals(r.ApplicationName, original.ApplicationName) && r.Name != original.Name
                    && RuleDestination.Same(r.Destination, edit.Destination) && Equals(r.Port, edit.Port)).ToList();
                name = FirewallManager.SetLimitedRule(original.ApplicationName, app.DisplayName, edit.Allow, edit.Destination, edit.Port, addresses, untilReboot: edit.Temporary, expires: edit.Expires, note: note);
                foreach (var other in others.Where(r => r.Name != name))
                {
                    FirewallManager.RemoveRule(other.Name);
                }
                // The original goes only after its replacement exists, unless SetLimitedRule
                // reused its name.
                if (original.Name != name)
                {
                    FirewallManager.RemoveRule(original.Name);
                }
            }
        }
        finally
        {
            // In finally because a failure may come after some rules were already written or
            // removed.
            NotifyRulesChanged();
        }
        // Reached only on success: the program is tracked when temporary, the expiry timer is
        // rescheduled, and the change is logged.
        if (edit.Temporary)
        {
            TrackTemporary(original.ApplicationName);
        }
        CheckExpiredRules();
        _justDecided[original.ApplicationName] = DateTime.UtcNow;
        var duration = edit.Temporary ? " until it quits" : edit.Expires is { } until ? " until " + TimeText.When(until) : "";
        AddActivity(new BlockedConnection(), app, $"You changed the rule · {(edit.Allow ? "allow" : "block")} {RuleScopeText.For(edit.Destination, edit.Port, "any connection")}{duration}");
        // The question this rule answers may already be waiting, from a connection that
        // arrived while a rule was still missing enough.
        DropAnsweredRequest(original.ApplicationName);
        return name;
    }

    /// <summary>
    /// Drops a pending question for a program that now has an app-wide rule; a question for a
    /// program without one stays.
    /// </summary>
    private void DropAnsweredRequest(string path)
    {
        if (!_pending.TryGetValue(path, out var request) || !Rules().HasDecision(path))
        {
            return;
        }
        // The prompt already on screen for it is left to finish; the next use of
        // the program is decided by the rule.
        if (_prompt is not null && _queue.Count > 0 && _queue[0] == request)
        {
            return;
        }
        _queue.Remove(request);
        Deferred.Remove(request);
        _pending.Remove(path);
        ShowNextPrompt();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Removes rules whose program is no longer in place.</summary>
    public int RemoveMissingProgramRules(IEnumerable<FirewallRuleInfo> rules)
    {
        var removed = 0;
        try
        {
            foreach (var rule in rules)
            {
                FirewallManager.RemoveRule(rule.Name);
                removed++;
                var scope = rule.Destination is null ? "" : " (" + rule.Destination.Label + ")";
                AddNote(rule.DisplayName, rule.ApplicationName, "Program no longer exists · rule" + scope + " removed");
            }
        }
        finally
        {
            Log.Info($"Removed {removed} rule(s) for programs that no longer exist");
            NotifyRulesChanged();
        }
        return removed;
    }

    /// <summary>Restores a backup: its rules and the remembered installers/updaters go back in their place, without adding another copy of anything that's already there.</summary>
    public RestoreResult RestoreRules(RuleBackup backup)
    {
        var now = DateTime.Now;
        var restorable = backup.Rules.Where(r => r.IsRestorable).ToList();
        // The two filters are exact complements, so each restorable rule is either counted as
        // expired here or kept below.
        var expired = restorable.Count(r => FirewallManager.ExpiresFrom(r.Description) <= now);
        var rules = restorable
            .Where(r => !(FirewallManager.ExpiresFrom(r.Description) <= now))
            .GroupBy(r => r.Name).Select(g => g.Last()).ToList();
        // The programs these rules cover: their current rules are replaced, and any question
        // pending for them is re-checked at the end.
        var apps = rules.Select(r => FirewallManager.NormalizePath(r.Application))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Everything is turned into Windows's terms before anything is taken away, so nothing missing or misspelt leaves a program with no rule at all.
        var prepared = new List<object>();
        foreach (var rule in rules)
        {
            try
            {
                prepared.Add(FirewallManager.PrepareSavedRule(rule));
            }
            catch (Exception ex)
            {
                // Thrown before anything is removed, so a backup with one bad rule changes
                // nothing.
                throw new InvalidDataException($"The backup's rule “{rule.Name}” can't be made again ({ex.Message}). Nothing was changed.", ex);
            }
        }
        var restored = 0;
        try
        {
            // Temporary rules count too, so a backup taken mid-session doesn't collide with PacketHound's own list on top of being missing from it.
            foreach (var rule in FirewallManager.GetPacketHoundRules().Where(r => apps.Contains(r.ApplicationName)))
            {
                FirewallManager.RemoveRule(rule.Name);
            }
            foreach (var rule in prepared)
            {
                FirewallManager.AddPreparedRule(rule);
                restored++;
            }
        }
        finally
        {
            // Logged in finally so a restore that stopped partway still reports how many rules
            // went back.
            Log.Info($"Restored {restored} of {rules.Count} rule(s) from a backup");
            NotifyRulesChanged();
        }

        // Installer rules need both a file name and a signer; each replaces any rule with the same
        // Key.
        var installers = backup.InstallerRules.Where(r => r.FileName.Length > 0 && r.Signer.Length > 0).ToList();
        foreach (var rule in installers)
        {
            Settings.SignedCopyRules.RemoveAll(r => r.Key == rule.Key);
            Settings.SignedCopyRules.Add(rule);
        }
        if (installers.Count > 0)
        {
            SaveSettings();
            RulesChanged?.Invoke(this, EventArgs.Empty);
        }
        // Restored timed rules need the expiry timer scheduled for them.
        CheckExpiredRules();
        foreach (var path in apps)
        {
            DropAnsweredRequest(path);
        }
        return new RestoreResult(restored, installers.Count, expired);
    }

    /// <summary>
    /// Drops the cached snapshot before telling listeners, so anything they read is current.
    /// </summary>
    public void NotifyRulesChanged()
    {
        InvalidateRules();
        RulesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Works out each allowed program's signer again and keeps what it finds next to what was recorded when the rule was made.</summary>
    public async void CheckSignatures()
    {
        // A call while a check is in progress returns at once.
        if (_checkingSignatures)
        {
            return;
        }
        _checkingSignatures = true;
        var again = false;
        try
        {
            // Each program's own recorded signer is what it's compared against, never another rule's: a wrong signature is one program's signature, and 
            // the permanent rules that are checked always have one, recorded when their own rule was made.
            var expected = FirewallManager.GetPacketHoundRules()
                .Where(r => !r.IsWindowsAuto && r.Enabled && r.Allow && !r.IsTemporary && r.Signer is not null)
                .GroupBy(r => r.ApplicationName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(r => r.Signer!).Distinct().Order(StringComparer.Ordinal).ToList(),
                              StringComparer.OrdinalIgnoreCase);
            // Anything that changes while the check runs marks the old answer obsolete, so the check is run again rather than left the wrong way round.
            var accepted = _signaturesAccepted;
            // The expected signers cover enabled, permanent allow rules with a recorded signer and
            // not marked IsWindowsAuto, one ordinal-sorted list of distinct signers per program;
            // two rules for one program recording "A" and "B" give ["A", "B"].
            var found = await Task.Run(() => _signatureMonitor.Check(expected));
            // When an accept happened during the check, its result is discarded and the check runs
            // once more after the guard is cleared.
            if (accepted != _signaturesAccepted)
            {
                again = true;
            }
            else
            {
                ApplySignatureCheck(found);
            }
            // Shortens the next tick to two minutes only while the timer runs and isn't already
            // shortened; that tick sets the interval back to ten minutes.
            if (_signatureMonitor.HasUnconfirmed && _signatureTimer.IsEnabled && _signatureTimer.Interval != SignatureConfirmDelay)
            {
                // A file changed between looking and looking, so the next look comes around quickly.
                _signatureTimer.Stop();
                _signatureTimer.Interval = SignatureConfirmDelay;
                _signatureTimer.Start();
            }
        }
        catch (Exception ex)
        {
            Log.Error("Could not check the signatures of allowed programs", ex);
        }
        finally
        {
            _checkingSignatures = false;
        }
        // Runs after finally has cleared the guard, so the repeated check isn't turned away by it.
        if (again)
        {
            CheckSignatures();
        }
    }

    /// <summary>
    /// A change is new when its path wasn't flagged before or its details differ from the earlier
    /// change; a path flagged before and missing now counts as gone.
    /// </summary>
    private void ApplySignatureCheck(Dictionary<string, SignatureChange> found)
    {
        // Word is only sent when a path's own answer has moved on, an appearance/disappearance sets RulesChanged instead.
        var newlyChanged = found.Values.Where(c => !_signatureChanges.TryGetValue(c.Path, out var old) || !old.Equals(c)).ToList();
        var goneUnseen = _signatureChanges.Keys.Any(path => !found.ContainsKey(path));
        _signatureChanges = found;
        foreach (var change in newlyChanged)
        {
            Log.Info($"Signature of {change.Path} changed: was {change.RecordedText}, now it {change.NowText}");
            AddNote(AppDetails.For(change.Path).DisplayName, change.Path, $"{change.StateText} · was {change.RecordedText}, now it {change.NowText}");
        }
        if (newlyChanged.Count > 0 || goneUnseen)
        {
            RulesChanged?.Invoke(this, EventArgs.Empty);
        }
        if (newlyChanged.Count > 0)
        {
            SignaturesChanged?.Invoke(this, newlyChanged);
        }
    }

    /// <summary>Starts knowing the program as it is now, which puts it back to normal and leaves the rule's own action alone.</summary>
    public void AcceptSignature(string path)
    {
        // Does nothing for a path with no change on record.
        if (!_signatureChanges.TryGetValue(path, out var change))
        {
            return;
        }
        // Bumped before writing so a check already running discards its answer, which could still
        // flag this path.
        _signaturesAccepted++;
        try
        {
            foreach (var rule in FirewallManager.GetPacketHoundRules().Where(r => FirewallManager.PathEquals(r.ApplicationName, path) && r.Signer is not null))
            {
                // Every rule for the path that records a signer gets the signer found now; when
                // that is null and is recorded as such, the rule drops out of CheckSignatures,
                // which only looks at rules with a signer.
                FirewallManager.SetRecordedSigner(rule.Name, change.Now.Signer);
            }
            _signatureChanges.Remove(path);
        }
        finally
        {
            NotifyRulesChanged();
        }
        AddNote(AppDetails.For(path).DisplayName, path,
            change.Now.Signer is { } signer ? "You accepted the new signature · signed by " + signer
                                            : "You accepted it without a valid signature · its signature is no longer checked");
    }

    /// <summary>
    /// An entry matching the newest one in app, address, port and result within 30 seconds either
    /// way is skipped: a second refusal from the same program to the same address 10 seconds later
    /// adds nothing.
    /// </summary>
    private void AddActivity(BlockedConnection c, AppDetails app, string result, string? hostName = null)
    {
        if (Activity.Count > 0)
        {
            var newest = Activity[0];
            if (newest.AppPath == app.Path && newest.RemoteAddress == c.RemoteAddress && newest.RemotePort == c.RemotePort
                && newest.Result == result && (c.Time - newest.Time).Duration() < TimeSpan.FromSeconds(30))
            {
                return;
            }
        }
        Insert(new ActivityEntry
        {
            Time = c.Time,
            AppName = app.DisplayName,
            AppPath = app.Path,
            RemoteAddress = c.RemoteAddress,
            RemotePort = c.RemotePort,
            Protocol = c.Protocol == 0 ? "" : c.ProtocolName,
            Result = result,
            HostName = hostName
        });
    }

    /// <summary>
    /// For events with no connection, such as removed rules or signature changes; the time is now.
    /// </summary>
    private void AddNote(string appName, string appPath, string result)
    {
        Insert(new ActivityEntry { Time = DateTime.Now, AppName = appName, AppPath = appPath, Result = result });
    }

    /// <summary>
    /// Newest first; beyond MaxActivity the oldest entries leave the visible list, and every entry
    /// is also handed to the activity log.
    /// </summary>
    private void Insert(ActivityEntry entry)
    {
        Activity.Insert(0, entry);
        while (Activity.Count > MaxActivity)
        {
            Activity.RemoveAt(Activity.Count - 1);
        }
        _activityLog.Add(entry);
    }

    /// <summary>
    /// Logs the error, keeps its message as LastError and tells listeners so the state can be
    /// shown.
    /// </summary>
    private void SetError(string message, Exception? ex = null)
    {
        Log.Error(message, ex);
        LastError = message;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises StateChanged only when there was an error to clear.
    /// </summary>
    public void ClearError()
    {
        if (LastError is null)
        {
            return;
        }
        LastError = null;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
