/*
 * Shows a dialog that asks whether a program's network connection should be allowed or blocked,
 * and how widely and for how long. The constructor fills the scope, port and duration lists from
 * the PendingRequest and subscribes to its change notifications. Each notification rebuilds the
 * lists and notes while keeping the current selection. Each selection change rewrites the
 * explanatory note. An answer button calls Finish, which copies the selections into the public
 * properties and closes; the Closing handler refuses any other close unless Decision is Dismiss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using PacketHound.Core;

namespace PacketHound.UI;

public partial class PromptWindow : Window
{
    /// <summary>
    /// The request shown here; its properties feed every list and note, and its PropertyChanged
    /// event drives rebuilding.
    /// </summary>
    private readonly PendingRequest _request;
    /// <summary>
    /// Set only by Finish; while false, the Closing handler cancels closing unless Decision is
    /// Dismiss.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Records that a rebuild was skipped because a list was open, so Options_DropDownClosed can
    /// run it later.
    /// </summary>
    private bool _rebuildWhenClosed;
    /// <summary>
    /// Puts the copy link back to "Copy" two seconds after the last copy attempt.
    /// </summary>
    private readonly DispatcherTimer _copiedTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// The duration passed in is matched against each item's Tag string; an unknown value falls
    /// back to the first item.
    /// </summary>
    public PromptWindow(PendingRequest request, PromptDuration duration)
    {
        InitializeComponent();
        ThemeManager.Attach(this);
        _request = request;
        DataContext = request;

        UntilQuitItem.Content = $"Until {request.DisplayName} quits";

        // Choose the duration the person asked for last time.
        DurationBox.SelectedItem = DurationBox.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => (string)i.Tag == duration.ToString())
            ?? DurationBox.Items[0];

        // An installer in a temp folder is forced to until-quit and cannot change it, so Finish
        // then reports UntilQuit as true.
        if (request.InTempFolder)
        {
            TempNote.Visibility = Visibility.Visible;
            DurationBox.SelectedItem = UntilQuitItem;
            DurationBox.Visibility = DurationLabel.Visibility = Visibility.Collapsed;
        }

        if (request.ShowsCommandLine)
        {
            CommandLabel.Visibility = CommandBox.Visibility = Visibility.Visible;
        }

        // BuildOptions must run first, because UpdateTempNote reads the selected scope and port
        // from the lists it fills.
        BuildOptions();
        UpdateWarnings();
        UpdateTempNote();
        UpdatePreviousNote();

        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer.Stop();
            CopyRun.Text = "Copy";
        };

        // Stopping on close keeps a pending tick from touching the closed window.
        Closed += (_, _) => _copiedTimer.Stop();

        request.PropertyChanged += OnRequestChanged;
        // Unsubscribing on close stops the request from keeping this window alive or updating it
        // after it has closed.
        Closed += (_, _) => request.PropertyChanged -= OnRequestChanged;

        // The native handle exists only from SourceInitialized on, and both native calls need it.
        SourceInitialized += (_, _) =>
        {
            RemoveCloseButton();
            Flash();
        };

        // The window closes only through an answer, or when it is dismissed.
        Closing += (_, e) => e.Cancel = !_finished && Decision != PromptDecision.Dismiss;
    }

    /// <summary>
    /// The answer properties are filled by Finish and are meant to be read after the window has
    /// closed.
    /// </summary>
    public PromptDecision Decision { get; set; }
    /// <summary>
    /// Holds the whole chosen option, including its address and host, not just its destination.
    /// </summary>
    public ScopeOption? Scope { get; private set; }
    public RulePort? Port { get; private set; }
    public bool UntilQuit { get; private set; }
    /// <summary>
    /// An hour from now for the hour item, the next local midnight for the today item, otherwise
    /// null.
    /// </summary>
    public DateTime? Expires { get; private set; }
    public PromptDuration Duration { get; private set; }

    /// <summary>
    /// Every property change triggers a full refresh, whichever property it was.
    /// </summary>
    private void OnRequestChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The name is resolved in the background, so it may arrive while the window
        // is open. Rebuilding with the same options keeps the current answer.
        BuildOptions();
        UpdateWarnings();
        UpdateTempNote();
        UpdatePreviousNote();
    }

    private void UpdateWarnings()
    {
        IReadOnlyList<string> warnings = _request.Warnings;
        // On the first call ItemsSource is null, so the list is always set once; after that it is
        // replaced only when the warnings differ.
        if (WarningList.ItemsSource is IEnumerable<string> current
            && current.SequenceEqual(warnings))
        {
            return;
        }

        WarningList.ItemsSource = warnings;
        WarningNote.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private RuleDestination? SelectedDestination => (ScopeBox.SelectedItem as ScopeOption)?.Destination;
    private RulePort? SelectedPort => (PortBox.SelectedItem as PortOption)?.Port;

    private void UpdatePreviousNote()
    {
        // The note is never hidden again once shown, since a later call with no previous version
        // returns early.
        if (_request.PreviousVersion is not { } previous)
        {
            return;
        }

        PreviousNote.Visibility = Visibility.Visible;

        IReadOnlyList<FirewallRuleInfo> rules = previous.Rules;
        string made;
        // A single unlimited rule gives the short sentence; otherwise at most three rules are
        // described, so five rules give three descriptions followed by " and 2 more."
        if (rules.Count == 1 && !rules[0].IsLimited)
        {
            made = $"You {(rules[0].Allow ? "allowed" : "blocked")} the earlier version ({previous.FolderName}) for any connection.";
        }
        else
        {
            made = $"You made {(rules.Count == 1 ? "a rule" : $"{rules.Count} rules")} for the earlier version ({previous.FolderName}): " +
                string.Join(", ", rules.Take(3).Select(r =>
                    (r.Allow ? "allow" : "block") + " " + RuleScopeText.For(r.Destination, r.Port, "any connection"))) +
                (rules.Count > 3 ? $" and {rules.Count - 3} more." : ".");
        }

        // An unsigned earlier version never counts as changed; a change needs a known earlier
        // signer, a finished check and a different current signer.
        bool signatureChanged = previous.Signer != null && _request.SignerChecked
            && _request.Signer != previous.Signer;

        // When the signer differs the shortcut is hidden, so the person has to choose again.
        SameAsBeforeButton.Visibility = signatureChanged ? Visibility.Collapsed : Visibility.Visible;
        SameAsBeforeButton.IsEnabled = _request.CanKeepPreviousRules;

        PreviousText.Text = "This looks like an update. " + made +
            (signatureChanged
                ? $" But that one was signed by {previous.Signer}, and this one {(_request.Signer != null ? "by " + _request.Signer : "isn't signed")}, so decide again."
                : previous.StillExists
                    ? " That version is still installed, and its rules stay."
                    : " Its rules move to this version.");
    }

    private void SameAsBefore_Click(object sender, RoutedEventArgs e) => Finish(PromptDecision.SameAsBefore);

    private void UpdateTempNote()
    {
        // The note applies only to programs run from a temp folder.
        if (!_request.InTempFolder)
        {
            return;
        }

        // Allowing an installer also remembers who made it, so its post-install steps
        // do not stop at this same prompt. A block or a narrower rule keeps the old
        // behaviour, where the person decides about each run.
        bool remembered = _request.Signer != null
            && SelectedDestination is null
            && SelectedPort is null;

        TempText.Text = "This looks like an installer or updater." +
            (remembered ? " If you allow it, PacketHound will remember that the next time it runs." : "");
    }

    // The lists are rebuilt when the program first reports a connection and again when
    // its name has been worked out, but never while one of them is open, so that
    // choosing from a list cannot pull an item out from under the mouse.
    private void BuildOptions()
    {
        if (ScopeBox.IsDropDownOpen || PortBox.IsDropDownOpen)
        {
            _rebuildWhenClosed = true;
            return;
        }

        BuildScopeOptions();
        BuildPortOptions();
    }

    private void BuildPortOptions()
    {
        // "Any port" always comes first with a null port, so Finish reports no port when it is
        // chosen.
        var ports = new List<PortOption> { new("Any port", null) };
        ports.AddRange(_request.Ports.Select(p => new PortOption("Only " + p.Label, p)));

        // Offering one port to choose from is just "any port".
        PortLabel.Visibility = PortBox.Visibility = ports.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        // Leaving an identical list in place keeps the selection and avoids firing a selection
        // change.
        if (PortBox.ItemsSource is IEnumerable<PortOption> current && current.SequenceEqual(ports))
        {
            return;
        }

        var picked = SelectedPort;
        PortBox.ItemsSource = ports;
        // The choice is remembered by port value; if that port is gone, selection falls back to
        // "Any port".
        PortBox.SelectedItem = ports.FirstOrDefault(o => Equals(o.Port, picked)) ?? ports[0];
    }

    private void BuildScopeOptions()
    {
        // "Any connection" always comes first with a null destination, and is the fallback
        // selection.
        var options = new List<ScopeOption> { new("Any connection", null, "", null) };

        // Duplicates are judged by RuleDestination.Same, so the first label added for a
        // destination is the one kept.
        void Add(string label, RuleDestination destination, string address, string? host)
        {
            if (!options.Any(o => RuleDestination.Same(o.Destination, destination)))
            {
                options.Add(new(label, destination, address, host));
            }
        }

        // Every address and name this run has actually used, in the order it was
        // first seen. The current one is among them.
        foreach (var seen in _request.Destinations)
        {
            // An address that does not normalize is skipped together with its host name.
            var ip = FirewallManager.NormalizeAddress(seen.Address);
            if (ip is null)
            {
                continue;
            }

            // Trimming the trailing dot and lowercasing makes "Example.com." and "example.com" the
            // same host option.
            string? name = seen.HostName?.TrimEnd('.').ToLowerInvariant();
            Add("Only " + ip, new(RuleScope.Address, ip), ip, name);
            if (name != null)
            {
                Add("Only " + name, new(RuleScope.Host, name), ip, name);

                // A domain option is added only when DomainOf finds a domain for the name.
                string? domain = RuleDestination.DomainOf(name);
                if (domain != null)
                {
                    Add($"Only {domain} and its subdomains", new(RuleScope.Domain, domain), ip, name);
                }
            }
        }

        if (ScopeBox.ItemsSource is IEnumerable<ScopeOption> current
            && current.SequenceEqual(options))
        {
            return;
        }

        // The choice is remembered by what it would produce rather than by its
        // position, since a new address can add a line above the current one.
        var picked = SelectedDestination;

        ScopeBox.ItemsSource = options;
        ScopeBox.SelectedItem = options.FirstOrDefault(o => RuleDestination.Same(o.Destination, picked))
            ?? options[0];
    }

    private void Options_DropDownClosed(object? sender, EventArgs e)
    {
        // Nothing to do when no rebuild was deferred.
        if (!_rebuildWhenClosed)
        {
            return;
        }

        // The flag is cleared before rebuilding, so BuildOptions can set it again if the other
        // list is still open.
        _rebuildWhenClosed = false;
        BuildOptions();
    }

    // These can run while InitializeComponent is still connecting the XAML.
    private void Options_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (NoteText is null || ScopeBox is null || PortBox is null
            || DurationBox is null || TempText is null)
        {
            return;
        }

        // The scope and port choice decide whether an installer would be remembered, so that note
        // changes with the selection.
        UpdateTempNote();

        var port = SelectedPort;
        // An address scope covers one IP; any other destination, such as a host or domain, is
        // explained as a name whose addresses get added; no destination covers everything, or one
        // port when one is chosen.
        string broadened = SelectedDestination switch
        {
            { Scope: RuleScope.Address } => "Your choice covers only this IP address" +
                (port is null ? "" : ", on " + port.Label) + ". Connections anywhere else will ask again.",
            { } => "Windows Firewall only matches IP addresses, so PacketHound adds this name's " +
                "addresses to the rule as the program connects to them." +
                (port is null ? "" : " Only " + port.Label + " is covered.") +
                " Connections anywhere else will ask again.",
            null when port is null => "Your choice is saved as a Windows Firewall rule for every connection this program makes.",
            null => "Your choice covers only connections to " + port.Label + ". Connections to other ports will ask again."
        };

        string lifetime;
        // For a temp-folder program the until-quit item gives no lifetime text, because ExpiresFor
        // returns null for it.
        if (DurationBox.SelectedItem == UntilQuitItem && !_request.InTempFolder)
        {
            lifetime = " The rule is removed when " + _request.DisplayName + " quits, or when PacketHound exits.";
        }
        else if (ExpiresFor(DurationBox.SelectedItem) is { } until)
        {
            lifetime = " The rule is removed at " + TimeText.When(until) +
                ", and PacketHound asks again after that.";
        }
        else
        {
            lifetime = "";
        }

        NoteText.Text = broadened + lifetime + " If you allow it, the program may need to retry.";
    }

    /// <summary>
    /// The menu opens to the right of the link's parent element.
    /// </summary>
    private void CopyLink_Click(object sender, RoutedEventArgs e)
        => OpenCopyMenu(CopyLink.Parent as UIElement, System.Windows.Controls.Primitives.PlacementMode.Right);

    private void CopyArea_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled keeps it from travelling on to ancestor elements.
        e.Handled = true;
        OpenCopyMenu(sender as UIElement, System.Windows.Controls.Primitives.PlacementMode.Mouse);
    }

    private void OpenCopyMenu(UIElement? target, System.Windows.Controls.Primitives.PlacementMode placement)
    {
        // The menu is built fresh on each open, so it always reflects the request's current
        // address, host and command line.
        var menu = new ContextMenu
        {
            PlacementTarget = target,
            Placement = placement
        };

        // Items appear only for values the request has; the program path is always offered.
        if (_request.RemoteAddress.Length > 0)
        {
            Item("Copy IP address  (" + _request.RemoteAddress + ")", _request.RemoteAddress);
        }
        if (_request.HostName is { } host)
        {
            Item("Copy host name  (" + Shorten(host) + ")", host);
        }
        Item("Copy program path", _request.AppPath);
        if (_request.CommandLine is { } line)
        {
            Item("Copy command line", line);
        }

        menu.IsOpen = true;

        // Each item captures its own value, so clicking copies exactly the text that item was
        // built for.
        void Item(string label, string value)
        {
            var item = new MenuItem { Header = new TextBlock { Text = label } };
            item.Click += (_, _) => Copy(value);
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Trims long names for the menu label only; an 80-character name becomes its first 57
    /// characters plus an ellipsis.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 60 ? text : text[..57] + "…";

    private void Copy(string text)
    {
        try
        {
            // Setting the clipboard can throw, so a failure is logged and shown on the link
            // instead.
            Clipboard.SetText(text);
            CopyRun.Text = "Copied";
        }
        catch (Exception ex)
        {
            Log.Error("Could not copy to the clipboard", ex);
            CopyRun.Text = "Couldn't copy, try again";
        }

        // Stopping before starting restarts the two-second countdown, so repeated copies keep the
        // message up.
        _copiedTimer.Stop();
        _copiedTimer.Start();
    }

    /// <summary>
    /// Zero hides the text; one gets the singular wording.
    /// </summary>
    public void SetQueueCount(int othersWaiting)
    {
        QueueText.Text = othersWaiting == 1
            ? "1 more app is waiting"
            : $"{othersWaiting} more apps are waiting";
        QueueText.Visibility = othersWaiting > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Allow_Click(object sender, RoutedEventArgs e) => Finish(PromptDecision.Allow);
    private void Block_Click(object sender, RoutedEventArgs e) => Finish(PromptDecision.Block);
    private void Later_Click(object sender, RoutedEventArgs e) => Finish(PromptDecision.Later);

    /// <summary>
    /// The today item yields tomorrow's date at midnight, local time; until-quit and forever both
    /// yield null.
    /// </summary>
    private DateTime? ExpiresFor(object? durationItem) =>
        durationItem == HourItem ? DateTime.Now.AddHours(1) :
        durationItem == TodayItem ? DateTime.Today.AddDays(1) : null;

    private void Finish(PromptDecision decision)
    {
        Decision = decision;
        Scope = ScopeBox.SelectedItem as ScopeOption;
        Port = SelectedPort;
        UntilQuit = DurationBox.SelectedItem == UntilQuitItem;
        Expires = ExpiresFor(DurationBox.SelectedItem);
        // A selected item without a parseable Tag counts as Forever.
        Duration = DurationBox.SelectedItem is ComboBoxItem { Tag: string tag } && Enum.TryParse(tag, out PromptDuration parsed)
            ? parsed
            : PromptDuration.Forever;
        // The flag must be set before Close, or the Closing handler would cancel it.
        _finished = true;
        Close();
    }

    // ------------------------------------------------------------------ //
    // Native bits: no close button and taskbar flashing.
    // ------------------------------------------------------------------ //

    private void RemoveCloseButton()
    {
        // Clearing WS_SYSMENU removes the window's system menu, which also takes away the
        // title-bar close button.
        var hwnd = new WindowInteropHelper(this).Handle;
        SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
    }

    private void Flash()
    {
        // cbSize must hold the structure's own size; the flags flash the caption and taskbar
        // button until the window comes to the foreground.
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = new WindowInteropHelper(this).Handle,
            dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG
        };
        FlashWindowEx(ref info);
    }

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    private const int GWL_STYLE = -16;
    private const int WS_SYSMENU = 0x00080000;
    private const uint FLASHW_ALL = 3;
    private const uint FLASHW_TIMERNOFG = 0x0000000C;

    /// <summary>
    /// The fields are declared in the order FlashWindowEx expects, since the structure is passed to
    /// it by reference.
    /// </summary>
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
}
