/*
 * Main settings and status window. It shows protection state, the rules list, the activity log,
 * update status and maintenance actions, all read from and written through a shared Controller and
 * FirewallManager. Controller events (StateChanged, RulesChanged, Updates.Changed) drive
 * UpdateStatus, LoadRules and UpdateUpdates, and are detached when the window closes. The rules
 * grid is rebuilt from the firewall on each LoadRules, while the activity grid is a filtered live
 * view over the controller's Activity collection. Most actions confirm first, then run the change
 * inside a try, show any error, and refresh or notify the controller.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

using Microsoft.Win32;

using PacketHound.Core;

namespace PacketHound.UI;

/// <summary>PacketHound's main window.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shared with the rest of the app; every setting, rule change and event subscription goes
    /// through it.
    /// </summary>
    private readonly Controller _controller;
    /// <summary>
    /// Sorting for each grid is kept under its own settings key ("Rules" or "Activity"), with a
    /// fallback sort on the creation or time column.
    /// </summary>
    private readonly GridSorting _rulesSort;
    private readonly GridSorting _activitySort;
    /// <summary>
    /// Hides the "Copied" notice three seconds after the latest copy; CopyText restarts it on each
    /// copy.
    /// </summary>
    private readonly DispatcherTimer _copiedTimer = new() { Interval = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Null until LoadRules first succeeds; it is the default view of the row list LoadRules last
    /// built, so it is replaced on every reload and carries the rules filter.
    /// </summary>
    private System.ComponentModel.ICollectionView? _rulesView;

    /// <summary>
    /// A filtered view over controller.Activity; entries stay in the collection when the filter
    /// hides them.
    /// </summary>
    private readonly ListCollectionView _activityView;
    /// <summary>
    /// Whitespace-separated words from the activity search box; every term must match an entry for
    /// it to show.
    /// </summary>
    private string[] _activityTerms = [];
    /// <summary>
    /// Whether the window was maximized the last time it was not minimized; saved with the
    /// placement so a window closed while minimized reopens as it was.
    /// </summary>
    private bool _maximized;

    public MainWindow(Controller controller)
    {
        InitializeComponent();
        ThemeManager.Attach(this);
        Title = $"PacketHound v{UpdateService.CurrentVersion}";
        _controller = controller;

        // Runs before the StateChanged handler is attached, so a maximized restore sets _maximized
        // directly inside RestorePlacement.
        RestorePlacement();
        StateChanged += (_, _) =>
        {
            // Minimizing is ignored so it doesn't clear the maximized flag; un-minimizing back to
            // maximized keeps it true.
            if (WindowState != WindowState.Minimized) _maximized = WindowState == WindowState.Maximized;
        };
        Closing += (_, _) => SavePlacement();

        // Same reading in every table.
        var style = (Style)FindResource("CellText");
        // Applies the CellText style to every text column in both grids; other column types keep
        // their own templates.
        foreach (var column in RulesGrid.Columns.Concat(ActivityGrid.Columns).OfType<DataGridTextColumn>())
            column.ElementStyle = style;

        _rulesSort = new GridSorting(RulesGrid, controller.Settings, "Rules",
            new SortSetting(nameof(RuleRow.CreatedDate), false));
        _activitySort = new GridSorting(ActivityGrid, controller.Settings, "Activity",
            new SortSetting(nameof(ActivityEntry.Time), false));

        // Filtering happens against the collection itself, so it's as fast whether
        // or not the window is open - and turning it off throws nothing away.
        _activityView = new ListCollectionView(controller.Activity) { Filter = FilterActivity };
        // With live filtering on Destination, an entry whose Destination changes after it was
        // added is filtered again without a full Refresh.
        _activityView.LiveFilteringProperties.Add(nameof(ActivityEntry.Destination));
        _activityView.IsLiveFiltering = true;
        ((System.Collections.Specialized.INotifyCollectionChanged)_activityView).CollectionChanged += (_, _) => UpdateActivityCount();
        ActivityGrid.ItemsSource = _activityView;
        // Sorting is applied after ItemsSource is set, since it works on the grid's current items.
        _activitySort.Apply();

        DeferredList.ItemsSource = controller.Deferred;

        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer.Stop();
            CopiedText.Visibility = Visibility.Collapsed;
        };

        controller.StateChanged += OnStateChanged;
        controller.RulesChanged += OnRulesChanged;
        controller.Updates.Changed += OnUpdatesChanged;
        // Unhooks the controller events so the controller neither keeps this window alive nor
        // calls into it after it closes.
        Closed += (_, _) =>
        {
            controller.StateChanged -= OnStateChanged;
            controller.RulesChanged -= OnRulesChanged;
            controller.Updates.Changed -= OnUpdatesChanged;
            // The view listens to the activity collection; detach it so a
            // closed window isn't kept alive while logging carries on.
            ActivityGrid.ItemsSource = null;
            _activityView.DetachFromSourceCollection();
        };

        // Fills every control from the settings, then draws the status and loads the rules.
        Reload();
    }

    /// <summary>Reads the settings into the controls.</summary>
    public void Reload()
    {
        // Setting IsChecked from code doesn't raise Click, so these checkboxes don't write the
        // settings straight back.
        StoreAppsAsWindows.IsChecked = _controller.Settings.TreatMicrosoftStoreAppsAsWindows;
        AskForTools.IsChecked = _controller.Settings.AskForScriptingTools;

        CheckForUpdates.IsChecked = _controller.Settings.CheckForUpdates;
        // Each theme item's Tag holds an enum name and is compared with the setting's ToString();
        // with no match the first item is chosen. Setting SelectedItem here raises Theme_Changed.
        ThemeBox.SelectedItem = ThemeBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag! == _controller.Settings.Theme.ToString())
            ?? ThemeBox.Items[0];
        PromptDurationBox.SelectedItem = PromptDurationBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag! == _controller.Settings.DefaultPromptDuration.ToString())
            ?? PromptDurationBox.Items[0];
        // Picks the first item whose Tag (a day count) is at least the stored value, or the last
        // item if none is. With tags of 7, 30 and 90, a stored 10 selects 30 and a stored 120
        // selects 90; ActivityKeep_Changed then passes the chosen item's value to the controller.
        var keep = _controller.Settings.ActivityKeepDays;
        ActivityKeepBox.SelectedItem = ActivityKeepBox.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => int.Parse((string)i.Tag!) >= keep)
            ?? ActivityKeepBox.Items[^1];
        UpdateUpdates();

        try
        {
            // If the startup task can't be read, the box shows unchecked instead of the error
            // reaching the caller.
            StartAtLogon.IsChecked = AutoStart.IsEnabled();
        }
        catch
        {
            StartAtLogon.IsChecked = false;
        }

        UpdateStatus();
        LoadRules();
    }

    // Puts the window back where it was.
    private void RestorePlacement()
    {
        var placement = _controller.Settings.MainWindowPlacement;
        // No saved placement leaves the size and position from the XAML.
        if (placement is null) return;

        // A saved size smaller than the window's minimum is raised to it.
        Width = Math.Max(MinWidth, placement.Width);
        Height = Math.Max(MinHeight, placement.Height);

        // Only if a chunk of the title bar would still be on screen. That's
        // what keeps unplugging a monitor from leaving this window out of
        // reach, with no borders to grab it by.
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // The strip tested is 30 pixels tall at the saved top edge, inset 40 pixels on each side.
        // A window saved at Left -1900, Top 100 and 1200 wide gives a strip from -1860 to -740;
        // with the virtual screen starting at 0 they don't meet, so the window opens at its
        // default startup location, still with the saved size.
        var bar = new Rect(placement.Left + 40, placement.Top,
            Math.Max(0, Width - 80), 30);
        if (screen.IntersectsWith(bar))
        {
            // Manual startup location is required for Left and Top to be used instead of the
            // XAML's startup location.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = placement.Left;
            Top = placement.Top;
        }

        if (placement.Maximized) WindowState = WindowState.Maximized;
        _maximized = placement.Maximized;
    }

    /// <summary>
    /// Runs on Closing, while Left, Top and the actual sizes are still valid.
    /// </summary>
    private void SavePlacement()
    {
        // RestoreBounds is the size it goes back to when un-maximized, so
        // maximizing doesn't swap out the remembered height.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        // An empty or zero-sized rectangle is not saved, which keeps the previous placement.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return;

        _controller.Settings.MainWindowPlacement =
            new WindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height, _maximized);
        // A save failure is only logged, so closing the window still goes ahead.
        try { _controller.Settings.Save(); }
        catch (Exception ex) { Log.Error("Could not save the window size", ex); }
    }

    /// <summary>
    /// Called from the controller's events; UpdateStatus and LoadRules each re-read everything they
    /// show.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs e) => UpdateStatus();
    private void OnRulesChanged(object? sender, EventArgs e) => LoadRules();

    // Everything on the status card and the top of the window.
    private void UpdateStatus()
    {
        // The text and visibility of every element below come from these two reads and a few more
        // controller properties; nothing on the card keeps its own state between calls.
        var on = _controller.ProtectionEnabled;
        var pausedUntil = _controller.PausedUntil;

        // A resource reference, not a fixed brush, so the dot follows a theme change.
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, on ? "Success" : "Warning");
        // Paused with an end time shows the time in short format ("t"); paused without one shows
        // the plain text.
        StatusTitle.Text = on ? "Protection is on"
            : pausedUntil is { } until ? $"Protection is paused until {until:t}"
            : "Protection is paused";
        StatusDetail.Text = on
            ? "Apps you haven't decided about yet are blocked, and PacketHound asks you about them. Windows itself is allowed automatically."
            : "Apps without a rule can connect freely. Your Block rules still apply." +
              (pausedUntil is not null ? " Protection turns back on by itself." : "");

        ToggleButton.Content = on ? "Pause protection ▾" : "Turn protection on";
        // When protection is off, the button takes the primary style as the suggested action.
        ToggleButton.Style = (Style)FindResource(on ? "BaseButton" : "PrimaryButton");

        // Quiet mode only counts while protection is on; the button is Hidden rather than
        // Collapsed when off, so the layout keeps its space.
        var quiet = on && _controller.IsQuiet;
        QuietButton.Visibility = on ? Visibility.Visible : Visibility.Hidden;
        QuietButton.Content = quiet ? "Stop quiet mode" : "Quiet mode ▾";
        QuietText.Visibility = quiet ? Visibility.Visible : Visibility.Hidden;
        if (quiet)
        {
            var quietUntil = _controller.QuietUntil;
            // A null or DateTime.MaxValue end is treated as having no end time, so no time is
            // shown.
            var untilText = quietUntil is null || quietUntil == DateTime.MaxValue
                ? "Quiet mode is on"
                : "Quiet mode until " + TimeText.When(quietUntil.Value);
            QuietText.Text = untilText + ": new apps are blocked without asking, and listed so you can decide later.";
        }

        // Windows' own firewall must be on for the rules to do anything;
        // this says so instead of pretending things work.
        var errors = new List<string>();
        // Each name in the returned list is one profile with the firewall off; they are joined
        // into a single sentence.
        var disabled = _controller.DisabledFirewallProfiles();
        if (disabled.Count > 0)
            errors.Add($"Windows Firewall is turned off for the {string.Join(", ", disabled)} profile(s), " +
                "so nothing can be filtered there. Turn it on in Windows Security.");
        if (_controller.LastError is not null)
            errors.Add(_controller.LastError);

        // The error line is rebuilt from scratch each time, so old errors and Dismiss links don't
        // pile up.
        ErrorText.Inlines.Clear();
        if (errors.Count > 0)
        {
            // Errors are joined with two spaces, and two more separate the last one from the
            // Dismiss link.
            ErrorText.Inlines.Add(string.Join("  ", errors) + "  ");
            var dismiss = new Hyperlink(new Run("Dismiss"));
            // The link only clears the controller's error; the line itself changes the next time
            // UpdateStatus runs.
            dismiss.Click += (_, _) => _controller.ClearError();
            ErrorText.Inlines.Add(dismiss);
        }

        ErrorText.Visibility = ErrorText.Inlines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // "1 app" is singular; zero or any other count uses the plural, and at zero the line is
        // collapsed.
        var pending = _controller.PendingCount;
        PendingRun.Text = pending == 1 ? "1 app is waiting for your decision" : $"{pending} apps are waiting for your decision";
        PendingText.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;

        var deferred = _controller.Deferred.Count;
        DeferredRun.Text = deferred == 1 ? "1 app you chose to decide later" : $"{deferred} apps you chose to decide later";
        DeferredText.Visibility = deferred > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The decide-later list is shown exactly when its summary line is.
        DeferredPanel.Visibility = DeferredText.Visibility;

        try
        {
            // One entry per firewall profile, joined by four spaces, each giving on or OFF and the
            // outbound default action.
            FirewallInfo.Text = string.Join("    ", FirewallManager.Profiles.Select(p =>
                $"{FirewallManager.ProfileName(p)}: {(FirewallManager.IsFirewallEnabled(p) ? "on" : "OFF")}, " +
                $"outbound default {(FirewallManager.GetDefaultOutboundAction(p) == FirewallManager.ActionBlock ? "block" : "allow")}"));
        }
        catch (Exception ex)
        {
            // A failure to read any profile replaces the whole line with the error message instead
            // of throwing.
            FirewallInfo.Text = "Could not read firewall state: " + ex.Message;
        }
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        // When protection is off the click turns it on at once; when it's on, the click only opens
        // the pause menu.
        if (!_controller.ProtectionEnabled)
        {
            ChangeProtection(() => _controller.EnableProtection());
            return;
        }

        var menu = new ContextMenu { PlacementTarget = ToggleButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Each menu entry pauses for its own duration from Controller.PauseChoices, through
        // ChangeProtection.
        foreach (var (label, duration) in Controller.PauseChoices)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => ChangeProtection(() => _controller.PauseProtection(duration));
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    private void Quiet_Click(object sender, RoutedEventArgs e)
    {
        // When quiet mode is on the click ends it; otherwise it opens a menu of durations from
        // Controller.QuietChoices.
        if (_controller.IsQuiet)
        {
            _controller.StopQuiet();
            return;
        }

        var menu = new ContextMenu { PlacementTarget = QuietButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var (label, duration) in Controller.QuietChoices)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => _controller.StartQuiet(duration);
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    /// <summary>
    /// Runs a protection change under the wait cursor, reports a failure instead of throwing, then
    /// redraws the status and rules whether or not the change worked.
    /// </summary>
    private void ChangeProtection(Action change)
    {
        try
        {
            using (new WaitCursor()) change();
        }
        catch (Exception ex)
        {
            ShowError("Could not change protection", ex);
        }

        UpdateStatus();
        LoadRules();
    }

    private void ShowPrompt_Click(object sender, RoutedEventArgs e) => _controller.ShowPrompt();
    private void ShowDeferred_Click(object sender, RoutedEventArgs e) => ShowDeferred();

    /// <summary>Switches to the rules tab, where the decide-later list is.</summary>
    public void ShowDeferred() => Tabs.SelectedItem = RulesTab;

    // From the Decide later list.
    private void DecideNow_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the decide-later list entry it sits in; any other sender
        // does nothing.
        if (sender is System.Windows.FrameworkElement { DataContext: PendingRequest request })
            _controller.DecideNow(request.AppPath);
    }

    private void LoadRules()
    {
        try
        {
            // Each program's presence is checked once per refresh, however
            // many rules it has. Keeping the selection across the refresh
            // matters: accepting a signature refreshes the list, and losing
            // what you had selected to that gets in the way of batching.
            var selected = RulesGrid.SelectedItems.Cast<RuleRow>().Select(r => r.Name).ToHashSet();
            // Caches presence by application path, ignoring case, so a program with many rules is
            // checked on disk only once per reload.
            var programs = new Dictionary<string, ProgramState>(StringComparer.OrdinalIgnoreCase);
            var signatures = _controller.SignatureChanges;
            var rows = FirewallManager.GetPacketHoundRules()
                .Select(r => new RuleRow
                {
                    Rule = r,
                    // A Windows rule has no single program or signature to check.
                    Program = programs.TryGetValue(r.ApplicationName, out var cached)
                        ? cached : programs[r.ApplicationName] = ProgramPresence.Check(r.ApplicationName),
                    SignatureChange = r.IsWindowsAuto ? null : signatures.GetValueOrDefault(r.ApplicationName),
                })
                .ToList();

            // Rules for signed copies are kept apart from the firewall rules;
            // they're listed here too.
            rows.AddRange(_controller.SignedCopyRules.Select(s => new RuleRow { SignedCopy = s }));

            // A new list each time; the default view obtained next belongs to that list, so its
            // filter has to be set again on every reload.
            RulesGrid.ItemsSource = rows;
            _rulesView = CollectionViewSource.GetDefaultView(rows);
            _rulesView.Filter = FilterRule;
            // Sorting is applied again because the new view doesn't carry the previous one's sort.
            _rulesSort.Apply();
            // Selection is restored after sorting and filtering, so only rows that are still
            // visible end up selected.
            foreach (var row in rows.Where(r => selected.Contains(r.Name)))
                RulesGrid.SelectedItems.Add(row);
            UpdateRemoveMissing();
        }
        catch (Exception ex)
        {
            // Any failure while reading or building the rows leaves the previous list in the grid.
            ShowError("Could not read firewall rules", ex);
        }
    }

    private bool FilterRule(object o)
    {
        var r = (RuleRow)o;
        // Windows auto rules are hidden unless "Show Windows rules" is checked, whatever the
        // search text.
        if (r.IsWindowsAuto && ShowWindowsRules.IsChecked != true) return false;

        // An empty or all-space search passes every row; otherwise a row passes if its app name,
        // path or "applies to" text contains the search, ignoring case.
        var search = SearchBox.Text.Trim();
        return search.Length == 0 ||
               r.AppName.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
               r.Path.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
               r.AppliesTo.Contains(search, StringComparison.CurrentCultureIgnoreCase);
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => RefreshRulesView();
    private void Filter_Changed(object sender, RoutedEventArgs e) => RefreshRulesView();

    /// <summary>
    /// Refilters the current rows without reading the firewall again, then updates the
    /// missing-programs button, since its count depends on the filter.
    /// </summary>
    private void RefreshRulesView()
    {
        _rulesView?.Refresh();
        UpdateRemoveMissing();
    }

    /// <summary>
    /// Only rows that pass the current filter are counted and removed, so a search narrows what
    /// Remove missing deletes. With no view yet, the list is empty.
    /// </summary>
    private List<RuleRow> VisibleMissingRules()
    {
        return _rulesView?.Cast<RuleRow>().Where(r => r.IsMissing).ToList() ?? [];
    }

    private void UpdateRemoveMissing()
    {
        var missing = VisibleMissingRules().Count;
        RemoveMissingButton.Content = $"Remove missing ({missing})";
        RemoveMissingButton.Visibility = missing > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RemoveMissing_Click(object sender, RoutedEventArgs e)
    {
        var rows = VisibleMissingRules();
        if (rows.Count == 0) return;

        // At most ten rows are listed; 13 missing rows show ten lines and "…and 3 more".
        var list = string.Join("\n", rows.Take(10).Select(r => $"•  {r.AppName}  ({r.Path})"));
        if (rows.Count > 10) list += $"\n…and {rows.Count - 10} more";
        var what = rows.Count == 1 ? "the rule for a program that is" : $"{rows.Count} rules for programs that are";

        if (MessageBox.Show(this,
                $"Delete {what} no longer on this PC?\n\n{list}\n\n" +
                "If you reinstall one, PacketHound will ask about it again.",
                "Remove missing programs", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        try
        {
            // Rows for signed copies have no firewall rule, and OfType drops those nulls, so only
            // firewall rules are passed on.
            _controller.RemoveMissingProgramRules(rows.Select(r => r.Rule).OfType<FirewallRuleInfo>());
        }
        catch (Exception ex)
        {
            ShowError("Could not delete all of the rules", ex);
        }
    }

    /// <summary>
    /// The order matters: the controller's rule data is invalidated before LoadRules reads it.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // A refresh re-reads what's on disk, which is what changed if an update
        // or installer just put a new version in.
        _controller.InvalidateRules();
        LoadRules();
        UpdateStatus();
        // Started after the list is drawn, so the rows show first.
        _controller.CheckSignatures();
    }

    // One change per program: the selection can hold several of a program's
    // copies, and each would be the same prompt.
    private List<SignatureChange> SelectedSignatureChanges()
    {
        // Rows without a pending signature change drop out here, and copies of one program
        // collapse to one change by path, ignoring case.
        return RulesGrid.SelectedItems.Cast<RuleRow>()
            .Select(r => r.SignatureChange)
            .OfType<SignatureChange>()
            .DistinctBy(c => c.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void AcceptSignature_Click(object sender, RoutedEventArgs e)
    {
        var changes = SelectedSignatureChanges();
        if (changes.Count == 0) return;

        var list = string.Join("\n\n", changes.Select(c =>
            $"•  {AppDetails.For(c.Path).DisplayName}  ({c.Path})\n" +
            $"    Was {c.RecordedText}; now it {c.NowText}."));
        // The extra sentence is added when any selected program now has no valid signer.
        var switching = changes.Any(c => c.Now.Signer is null)
            ? "\n\nA program without a valid signature isn't checked again after this."
            : "";

        if (MessageBox.Show(this,
                $"Accept {(changes.Count == 1 ? "this program" : "these programs")} as {(changes.Count == 1 ? "it is" : "they are")} now?\n\n{list}\n\n" +
                $"Only do this if you expected the change, such as an update from the same company under a new name.{switching}",
                "Accept new signature", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        try
        {
            // Accepts one program at a time; a failure stops the loop, so programs after it are
            // left unaccepted.
            foreach (var change in changes) _controller.AcceptSignature(change.Path);
        }
        catch (Exception ex)
        {
            ShowError("Could not accept the new signature", ex);
        }
    }

    private void Allow_Click(object sender, RoutedEventArgs e) => ChangeSelected(allow: true);
    private void Block_Click(object sender, RoutedEventArgs e) => ChangeSelected(allow: false);

    // The switch: flipping it is a rule change, and it takes effect now.
    private void RuleSwitch_Click(object sender, RoutedEventArgs e)
    {
        // By the time Click fires the checkbox has already flipped, so IsChecked is the state the
        // user wants.
        if (sender is not CheckBox { DataContext: RuleRow row } box) return;

        try
        {
            SetAction(row, box.IsChecked == true);
        }
        catch (Exception ex)
        {
            ShowError("Could not change the rule", ex);
        }

        // The controller is notified after the try whether or not SetAction threw.
        _controller.NotifyRulesChanged();
    }

    private void ChangeSelected(bool allow)
    {
        var rows = RulesGrid.SelectedItems.Cast<RuleRow>().ToList();
        if (rows.Count == 0) return;

        try
        {
            // The first failure ends the loop, so rows after it keep their old action.
            foreach (var r in rows) SetAction(r, allow);
        }
        catch (Exception ex)
        {
            ShowError("Could not change the rule", ex);
        }

        _controller.NotifyRulesChanged();
    }

    private void SetAction(RuleRow row, bool allow)
    {
        // Signed-copy rows are stored by the controller under their key; every other row is a
        // firewall rule changed by name.
        if (row.SignedCopy is { } copy)
        {
            _controller.SetSignedCopyAction(copy.Key, allow);
            return;
        }

        FirewallManager.ChangeRuleAction(row.Name, allow);
    }

    private void RulesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = RulesGrid.SelectedItems.Cast<RuleRow>().ToList();
        // The Accept button shows while any selected row has a signature change, even in a mixed
        // selection.
        AcceptSignatureButton.Visibility = selected.Any(r => r.SignatureChange is not null) ? Visibility.Visible : Visibility.Collapsed;

        // Edit needs exactly one selected row that can be edited; the tooltip says which condition
        // failed, or gives the row's own reason.
        EditButton.IsEnabled = selected.Count == 1 && selected[0].CanEdit;
        EditButton.ToolTip = selected.Count switch
        {
            > 1 => "Select just one rule to edit.",
            0 => "Select a rule to edit.",
            _ => selected[0].CannotEditReason ?? "Change what this rule allows or blocks.",
        };
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Checks the same conditions as the button's enabled state, so a click that arrives anyway
        // does nothing unless they hold.
        if (RulesGrid.SelectedItems.Count == 1 && RulesGrid.SelectedItem is RuleRow { CanEdit: true } row)
            EditRule(row);
    }

    private void RulesGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The toggle handles its own clicks; double-clicking it shouldn't
        // also open the editor.
        var clicked = e.OriginalSource;
        // A double-click inside a row's switch is ignored; the switch handles its own clicks.
        if (FindAncestor<CheckBox>(clicked) is not null) return;

        if (FindAncestor<DataGridRow>(clicked)?.Item is RuleRow { CanEdit: true } row)
            EditRule(row);
    }

    private void EditRule(RuleRow row)
    {
        // Signed-copy rows have no firewall rule and cannot be edited here.
        var listed = row.Rule;
        if (listed is null) return;

        List<FirewallRuleInfo> rulesForProgram;
        try
        {
            // All of this program's rules are read fresh, compared by FirewallManager.PathEquals,
            // and handed to the editor together with the rule being edited.
            rulesForProgram = FirewallManager.GetPacketHoundRules()
                .Where(r => FirewallManager.PathEquals(r.ApplicationName, listed.ApplicationName))
                .ToList();
        }
        catch (Exception ex)
        {
            ShowError("Could not read firewall rules", ex);
            return;
        }

        // Re-read by name, so the editor works on the rule that's really
        // there and not on a stale copy of it.
        var current = rulesForProgram.FirstOrDefault(r => r.Name == listed.Name);
        // The rule can disappear between the list being drawn and the double-click; the list is
        // then reloaded so the row goes away.
        if (current is null)
        {
            MessageBox.Show(this, "This rule no longer exists.", "PacketHound", MessageBoxButton.OK, MessageBoxImage.Information);
            LoadRules();
            return;
        }

        var editor = new RuleEditWindow(_controller, current, rulesForProgram) { Owner = this };
        // Nothing more happens if the dialog was cancelled or reports no saved name.
        if (editor.ShowDialog() != true || editor.SavedRuleName is not { } name) return;

        // A rename takes the old name's rule away and lands under a new one.
        if (_rulesView?.Cast<RuleRow>().FirstOrDefault(r => r.Name == name) is { } saved)
        {
            RulesGrid.SelectedItems.Clear();
            RulesGrid.SelectedItem = saved;
            RulesGrid.ScrollIntoView(saved);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var rows = RulesGrid.SelectedItems.Cast<RuleRow>().ToList();
        if (rows.Count == 0) return;

        var what = rows.Count == 1 ? "the rule for " + rows[0].AppName : $"{rows.Count} rules";
        if (MessageBox.Show(this,
                $"Delete {what}? PacketHound will ask again the next time the app connects.",
                "Delete rules", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        try
        {
            // Signed-copy rows are removed through the controller by key, others from the firewall
            // by name; the first failure stops the rest.
            foreach (var r in rows)
                if (r.SignedCopy is { } copy) _controller.RemoveSignedCopyRule(copy.Key);
                else FirewallManager.RemoveRule(r.Name);
        }
        catch (Exception ex)
        {
            ShowError("Could not delete the rule", ex);
        }

        _controller.NotifyRulesChanged();
    }

    private void ClearActivity_Click(object sender, RoutedEventArgs e) => _controller.ClearActivity();

    private void ActivitySearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A null separator array splits on any whitespace, and empty entries are dropped, so "  a
        // b " gives the two terms a and b.
        _activityTerms = ActivitySearchBox.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        _activityView.Refresh();
        UpdateActivityCount();
    }

    private bool FilterActivity(object o)
    {
        var entry = (ActivityEntry)o;
        // Every term must match (AND). "chrome :443" keeps entries that mention chrome in any text
        // field and have remote port 443.
        foreach (var term in _activityTerms)
        {
            // ':443' means exactly port 443, not "contains 443".
            if (term.Length > 1 && term[0] == ':' && int.TryParse(term.AsSpan(1), out var port))
            {
                if (entry.RemotePort != port) return false;
                continue;
            }

            if (entry.AppName.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                entry.AppPath.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                entry.Destination.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                entry.Protocol.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                entry.Result.Contains(term, StringComparison.CurrentCultureIgnoreCase))
                continue;

            // A term that matched none of the five fields hides the entry.
            return false;
        }

        return true;
    }

    private void UpdateActivityCount()
    {
        // No count is shown when there is no search; otherwise it reads, for example, "1,204 of
        // 5,000", with group separators from the current culture.
        ActivityCountText.Text = _activityTerms.Length == 0
            ? ""
            : $"{_activityView.Count:N0} of {_controller.Activity.Count:N0}";
    }

    private void ActivityGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<DataGridRow>(e.OriginalSource)?.Item is ActivityEntry entry) CopyAddress(entry);
    }

    private void ActivityGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Right-clicking a row selects it first, like every other list in Windows.
        var row = FindAncestor<DataGridRow>(e.OriginalSource);
        // Marking the event handled when no entry row is under the mouse stops the menu from
        // opening on empty space or headers.
        if (row?.Item is not ActivityEntry entry) { e.Handled = true; return; }

        // A row that is already selected keeps the whole multi-selection, which Block host then
        // works on; an unselected row replaces it.
        if (!row.IsSelected)
        {
            ActivityGrid.SelectedItems.Clear();
            row.IsSelected = true;
        }

        // Each item is enabled only when its action has something to work on: an open question for
        // the app, an address, or a host name.
        DecideNowItem.IsEnabled = _controller.IsUndecided(entry.AppPath);
        CopyAddressItem.IsEnabled = entry.RemoteAddress.Length > 0;
        CopyHostItem.IsEnabled = entry.HostName is not null;
        BlockHostItem.IsEnabled = entry.HostName is not null;
    }

    // The same thing as the button on the Decide later list: ask now instead
    // of waiting. Only for something with a question still open.
    private void ActivityDecideNow_Click(object sender, RoutedEventArgs e)
    {
        if (ActivityGrid.SelectedItem is ActivityEntry entry)
            _controller.DecideNow(entry.AppPath);
    }

    private void ActivityCopy_Click(object sender, RoutedEventArgs e)
    {
        if (ActivityGrid.SelectedItem is ActivityEntry entry) CopyAddress(entry);
    }

    private void ActivityCopyHost_Click(object sender, RoutedEventArgs e)
    {
        if (ActivityGrid.SelectedItem is ActivityEntry { HostName: { } host })
            CopyText(host);
    }

    private void ActivityBlockHost_Click(object sender, RoutedEventArgs e)
    {
        // Gathers the host names of every selected entry, skipping entries without one and
        // dropping duplicates regardless of case.
        var names = ActivityGrid.SelectedItems.OfType<ActivityEntry>()
            .Select(a => a.HostName).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (names.Count == 0) return;

        // The names go to the Hosts tab, which is brought into view.
        Tabs.SelectedItem = HostsTab;
        HostsPanel.AddNames(names);
    }

    private void CopyAddress(ActivityEntry entry)
    {
        // Entries with an empty remote address copy nothing and show no notice.
        if (entry.RemoteAddress.Length > 0) CopyText(entry.RemoteAddress);
    }

    private void CopyText(string text)
    {
        // The clipboard can be in use by another program; a failure here
        // shouldn't take the double-click and context-menu handling with it.
        try
        {
            Clipboard.SetText(text);
            CopiedText.Text = "Copied " + text;
        }
        catch (Exception ex)
        {
            Log.Error("Could not copy to the clipboard", ex);
            // The notice is still shown, with the failure text, and the timer still runs to hide
            // it.
            CopiedText.Text = "Couldn't copy, try again";
        }

        CopiedText.Visibility = Visibility.Visible;
        // Stopping before starting restarts the countdown, so the notice stays three seconds after
        // the latest copy.
        _copiedTimer.Stop();
        _copiedTimer.Start();
    }

    private void StartAtLogon_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // IsChecked has already flipped by the time Click runs, so it gives the requested
            // state.
            if (StartAtLogon.IsChecked == true) AutoStart.Enable();
            else AutoStart.Disable();
        }
        catch (Exception ex)
        {
            ShowError("Could not change the startup task", ex);
        }

        // Showing the real state beats showing what was clicked.
        try { StartAtLogon.IsChecked = AutoStart.IsEnabled(); } catch { }
    }

    private void OnUpdatesChanged(object? sender, EventArgs e) => UpdateUpdates();

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while a check runs, through UpdateUpdates reading IsChecking.
        await _controller.Updates.CheckAsync(manual: true);
    }

    private void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        try { UpdateService.OpenDownloadPage(); }
        catch (Exception ex) { ShowError("Could not open the download page", ex); }
    }

    private void UpdateUpdates()
    {
        var updates = _controller.Updates;
        // The banner and its download button are shown exactly when an update is available.
        UpdateBanner.Visibility = updates.Available is not null ? Visibility.Visible : Visibility.Collapsed;
        if (updates.Available is { } update)
            UpdateBannerRun.Text = $"PacketHound {update.Version} is available. ";
        DownloadUpdateButton.Visibility = UpdateBanner.Visibility;

        CheckNowButton.IsEnabled = !updates.IsChecking;
        // A non-empty status from the update service takes precedence; otherwise the current
        // version is shown, plus the last check time converted from UTC to local time if there is
        // one.
        UpdateCheckText.Text = updates.Status.Length > 0 ? updates.Status
            : $"Version {UpdateService.CurrentVersion}." +
              (_controller.Settings.LastUpdateCheckUtc is { } lastCheck
                  ? $" Last checked {lastCheck.ToLocalTime():g}."
                  : "");
    }

    private void ActivityKeep_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Also fires when Reload sets SelectedItem, so the chosen item's value is passed to the
        // controller then as well.
        if (ActivityKeepBox.SelectedItem is ComboBoxItem { Tag: string tag })
            _controller.SetActivityKeepDays(int.Parse(tag));
    }

    private void PromptDuration_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Tags that don't parse as a PromptDuration are ignored.
        if (PromptDurationBox.SelectedItem is ComboBoxItem { Tag: string tag } &&
            Enum.TryParse<PromptDuration>(tag, out var duration))
            _controller.SetDefaultPromptDuration(duration);
    }

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ThemeBox.SelectedItem is not ComboBoxItem { Tag: string tag } || !Enum.TryParse<ThemeChoice>(tag, out var theme)) return;
        // Reload sets SelectedItem and so raises this handler; the equality check keeps an
        // unchanged theme from being saved and applied again.
        if (theme == _controller.Settings.Theme) return;
        _controller.Settings.Theme = theme;
        // The setting is saved before the theme is applied, so a failure while applying still
        // leaves the choice saved.
        _controller.Settings.Save();
        ThemeManager.Set(theme);
    }

    private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        _controller.Settings.CheckForUpdates = CheckForUpdates.IsChecked == true;
        _controller.Settings.Save();
    }

    private void ClassifierSetting_Click(object sender, RoutedEventArgs e)
    {
        _controller.Settings.TreatMicrosoftStoreAppsAsWindows = StoreAppsAsWindows.IsChecked == true;
        _controller.Settings.AskForScriptingTools = AskForTools.IsChecked == true;
        _controller.Settings.Save();
        // Both checkboxes are saved together whichever one was clicked, and the controller then
        // applies them.
        _controller.ApplyClassifierSettings();
    }

    private void OpenWfMsc_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("wf.msc") { UseShellExecute = true });
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer opens it instead of failing on a path that
        // doesn't exist yet; the path is quoted in case it has spaces.
        Directory.CreateDirectory(Settings.DataDirectory);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Settings.DataDirectory}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// File dialog filter: pairs of display text and pattern separated by "|", with JSON backups
    /// first and any file second.
    /// </summary>
    private const string BackupFilter = "PacketHound rules backup (*.json)|*.json|All files (*.*)|*.*";

    private void BackupRules_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Back up PacketHound rules",
            Filter = BackupFilter,
            FileName = $"PacketHound rules {DateTime.Now:yyyy-MM-dd}.json",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            RuleBackup backup;
            using (new WaitCursor())
            {
                // Builds the backup from the current firewall rules and the controller's
                // signed-copy rules, then writes it; both happen under the wait cursor.
                backup = RuleBackup.FromCurrent(_controller.SignedCopyRules);
                backup.Save(dialog.FileName);
            }

            Log.Info($"Backed up {backup.Rules.Count} rule(s) and {backup.InstallerRules.Count} installer rule(s) to {dialog.FileName}");
            MessageBox.Show(this,
                $"Saved {Count(backup.Rules.Count, "rule")}{InstallerCount(backup.InstallerRules.Count)} to\n{dialog.FileName}",
                "PacketHound", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("Could not back up the rules", ex);
        }
    }

    private void RestoreRules_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Restore PacketHound rules",
            Filter = BackupFilter,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(this) != true) return;

        RuleBackup backup;
        try
        {
            // A backup that can't be read ends the restore before anything is shown or changed.
            backup = RuleBackup.Load(dialog.FileName);
        }
        catch (Exception ex)
        {
            ShowError("Could not read the backup", ex);
            return;
        }

        // Only rules marked restorable are counted and shown; programs are counted by normalized
        // path, ignoring case, so two spellings of one path count once.
        var restorable = backup.Rules.Where(r => r.IsRestorable).ToList();
        var programs = restorable.Select(r => FirewallManager.NormalizePath(r.Application)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Stops only when there are neither restorable rules nor installer rules; a backup with
        // only installer rules still goes ahead.
        if (restorable.Count == 0 && backup.InstallerRules.Count == 0)
        {
            MessageBox.Show(this, "This backup has no rules in it.", "PacketHound", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(this,
            $"This backup from {backup.Created:g} has {Count(restorable.Count, "rule")} for {Count(programs, "program")}{InstallerCount(backup.InstallerRules.Count)}.\n\n" +
            $"The rules you have now for those programs are replaced by the backup's. Other programs' rules stay as they are.\n\nRestore it?",
            "Restore rules", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        try
        {
            RestoreResult result;
            using (new WaitCursor())
            {
                result = _controller.RestoreRules(backup);
            }

            // Timed rules whose time had already run out are reported separately: one gives "1
            // timed rule skipped: its time was already up."
            var expired = result.Expired > 0
                ? $"\n\n{Count(result.Expired, "timed rule")} skipped: {(result.Expired == 1 ? "its" : "their")} time was already up."
                : "";
            MessageBox.Show(this,
                $"Restored {Count(result.Rules, "rule")}{InstallerCount(result.InstallerRules)}.{expired}",
                "PacketHound", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("Could not restore all of the rules", ex);
        }
    }

    /// <summary>
    /// 1 gives "1 rule"; any other count gives the plural with group separators, so 1500 gives
    /// "1,500 rules" and 0 gives "0 rules".
    /// </summary>
    private static string Count(int n, string what) => n == 1 ? "1 " + what : $"{n:N0} {what}s";

    // Nothing when there are none, so backups written before this rule set
    // still restore without the line lying about having zero of them.
    private static string InstallerCount(int n) => n == 0 ? "" : " and " + Count(n, "installer/updater rule");

    private void RestoreKeep_Click(object sender, RoutedEventArgs e) => Restore(removeRules: false);
    private void RestoreRemove_Click(object sender, RoutedEventArgs e) => Restore(removeRules: true);

    /// <summary>
    /// Confirms, asks for the Windows sign-in, then has the controller restore the defaults; any
    /// failure at the sign-in step ends it before anything changes.
    /// </summary>
    private void Restore(bool removeRules)
    {
        var what = "This turns PacketHound's protection off and puts Windows Firewall's outbound default and audit settings back to how they were before PacketHound" +
            (removeRules ? ", and deletes every rule PacketHound created." : ". Your PacketHound rules stay in Windows Firewall.");
        if (MessageBox.Show(this, $"{what}\n\nContinue?", "Restore Windows defaults",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

        // The Windows sign-in is asked for first, so this can't be done by
        // just anyone at an unlocked session.
        try
        {
            if (!ConfirmIdentity.Ask(this, removeRules
                    ? "Sign in to restore Windows defaults and delete all PacketHound rules."
                    : "Sign in to restore Windows defaults."))
                return;
        }
        catch (Exception ex)
        {
            ShowError("Could not check your Windows sign-in", ex);
            return;
        }

        try
        {
            int removed;
            // The returned count of removed rules is only shown when rules were asked to be
            // removed.
            using (new WaitCursor()) removed = _controller.RestoreWindowsDefaults(removeRules);
            // Set from code, which doesn't raise Click, so the startup task itself is not touched
            // here.
            StartAtLogon.IsChecked = false;
            MessageBox.Show(this, removeRules ? $"Done. {removed} rules removed." : "Done.", "PacketHound",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("Could not restore the defaults", ex);
        }

        // Runs after both success and failure, so the window shows whatever state the firewall is
        // actually in.
        UpdateStatus();
        LoadRules();
    }

    /// <summary>
    /// Every failure is logged with its exception as well as shown; the message box shows only the
    /// exception's Message.
    /// </summary>
    private void ShowError(string what, Exception ex)
    {
        Log.Error(what, ex);
        MessageBox.Show(this, $"{what}.\n\n{ex.Message}", "PacketHound", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    // Shows the wait cursor for as long as the block runs, and puts it back
    // however the block ends.
    private sealed class WaitCursor : IDisposable
    {
        /// <summary>
        /// Only the override is changed while the block runs; Dispose clears the override instead
        /// of restoring a previous value, so any earlier override is not brought back.
        /// </summary>
        public WaitCursor() => Mouse.OverrideCursor = Cursors.Wait;
        public void Dispose() => Mouse.OverrideCursor = null;
    }
}
