/*
 * Shows the hosts file's entries in a grid, filtered by search terms, and sends each edit through
 * Change. Change applies a function that returns a new HostsFile and then redisplays that file
 * through Show. Loading waits until the view first becomes visible or AddNames is called; a failed
 * read leaves _file null, so later actions return early. Show rebuilds the collection view each
 * time and carries over the sort order and either the previous selection or the entries matching
 * given names. Backup and restore use file dialogs, and a restore also goes through Change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PacketHound.Core;

namespace PacketHound.UI;

/// <summary>
/// Lists the entries of Windows' hosts file and lets them be added, edited, turned off,
/// deleted, backed up and restored. An entry turned off with its switch is kept but
/// stops counting.
/// </summary>
public partial class HostsView
{
    /// <summary>
    /// Null until a read succeeds, and reset to null when a read fails; nearly every action checks
    /// it first and does nothing while it is null.
    /// </summary>
    HostsFile? _file;
    /// <summary>
    /// Rebuilt on each Show, and its SortDescriptions are where the next Show copies the sort order
    /// from.
    /// </summary>
    ListCollectionView? _view;
    /// <summary>
    /// Search terms split on whitespace. When the array is empty, Matches accepts every entry,
    /// because All over an empty sequence is true.
    /// </summary>
    string[] _terms = Array.Empty<string>();

    /// <summary>
    /// Filter pairs in description|pattern form, shared by the backup and restore dialogs.
    /// </summary>
    const string BackupFilter = "Hosts file backup (*.txt)|*.txt|All files (*.*)|*.*";

    public HostsView()
    {
        InitializeComponent();
        // Loads when the view is first shown. Later visibility changes do nothing once _file is
        // set, because EnsureLoaded checks it.
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) EnsureLoaded(); };

        Loaded += (_, _) =>
        {
            // Only text columns get the CellText style, and only if that resource is found;
            // otherwise the columns keep their default style.
            if (TryFindResource("CellText") is Style cell)
                foreach (var column in EntriesGrid.Columns.OfType<DataGridTextColumn>())
                    column.ElementStyle = cell;
        };
    }

    /// <summary>Show the hosts file if it isn't already; done when the view becomes visible.</summary>
    public void EnsureLoaded()
    {
        // While _file is null after a failed read, each call tries the read again.
        if (_file is null) Load();
    }

    /// <summary>Add names to a new entry.</summary>
    public void AddNames(IEnumerable<string> names)
    {
        EnsureLoaded();
        // If the load fails, the names are dropped and no dialog opens.
        if (_file is not null) Add(names);
    }

    // --- loading and filtering ---

    void Load()
    {
        try
        {
            // A null selection keeps the lines that were selected before.
            Show(HostsFile.Load(), null);
            ErrorText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.Error("Could not read the hosts file", ex);
            // Clearing both the file and the grid makes UpdateCount show empty text and makes
            // later actions return early.
            _file = null;
            EntriesGrid.ItemsSource = null;
            ErrorText.Text = $"Could not read the hosts file ({HostsFile.DefaultPath}): {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
            UpdateCount();
        }
    }

    void Show(HostsFile file, IReadOnlyCollection<string>? select = null)
    {
        // Taken before ItemsSource is replaced. Entries from the new file are matched to the old
        // ones by their Line value, not by instance.
        var selectedLines = EntriesGrid.SelectedItems.OfType<HostsEntry>().Select(e => e.Line).ToHashSet();
        // The sort order carries over from the previous view.
        var sort = _view?.SortDescriptions.ToList()
            ?? new List<SortDescription> { new("Line", ListSortDirection.Ascending) };

        _file = file;
        // The entries are copied into a list, and the Filter is set again so the current search
        // terms still apply after each reload.
        _view = new ListCollectionView(file.Entries.ToList()) { Filter = Matches };
        foreach (var description in sort) _view.SortDescriptions.Add(description);
        EntriesGrid.ItemsSource = _view;
        // A column shows a sort arrow only if its SortMemberPath is in the sort list. The null
        // check on PropertyName tells the default value returned by FirstOrDefault apart from a
        // real match.
        foreach (var column in EntriesGrid.Columns)
            column.SortDirection = sort.FirstOrDefault(s => s.PropertyName == column.SortMemberPath) is { PropertyName: not null } s
                ? s.Direction : null;

        // With names given, any entry that lists one of them, in any letter case, is selected. For
        // example, adding example.com also selects an older entry that lists EXAMPLE.com.
        var selected = file.Entries.Where(e => select is not null
            ? e.Names.Any(n => select.Contains(n, StringComparer.OrdinalIgnoreCase)) : selectedLines.Contains(e.Line)).ToList();
        foreach (var entry in selected)
            EntriesGrid.SelectedItems.Add(entry);
        // Scrolls to the first selected entry in file order, which is not necessarily the first
        // entry in the sorted grid.
        if (selected.Count > 0)
            EntriesGrid.ScrollIntoView(selected[0]);

        UndoButton.IsEnabled = file.HasBackup;
        FooterText.Text = $"{file.Path}. Changes are saved straight away and apply to every program on this PC. " +
                          "PacketHound keeps the version before its last change, so Undo puts it back. " +
                          "Turn an entry off with its switch to keep it without it counting.";
        UpdateCount();
        UpdateButtons();
    }

    /// <summary>
    /// The view's Count is the filtered count, so 3 matches out of 1250 entries shows "3 of 1,250".
    /// </summary>
    void UpdateCount()
        => CountText.Text = _file is null || _view is null
            ? ""
            : $"{_view.Count:N0} of {_file.Entries.Count:N0}";

    /// <summary>
    /// Edit needs exactly one selected entry. Delete and the switches work on any number.
    /// </summary>
    void UpdateButtons()
        => EditButton.IsEnabled = EntriesGrid.SelectedItems.Count == 1;

    /// <summary>
    /// Each term must appear in at least one of the four fields, so the terms combine with AND. A
    /// search for "127 ads" needs both words somewhere in the entry.
    /// </summary>
    bool Matches(object item) => item is HostsEntry entry && _terms.All(term =>
        entry.NamesText.Contains(term, StringComparison.OrdinalIgnoreCase) ||
        entry.Address.Contains(term, StringComparison.OrdinalIgnoreCase) ||
        entry.Comment.Contains(term, StringComparison.OrdinalIgnoreCase) ||
        entry.Effect.Contains(term, StringComparison.OrdinalIgnoreCase));

    void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the gaps
        // left by repeated spaces.
        _terms = SearchBox.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        _view?.Refresh();
        UpdateCount();
    }

    void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    /// <summary>
    /// Ordered by Line, so the order in which rows were clicked doesn't matter. Each read builds a
    /// new list.
    /// </summary>
    List<HostsEntry> Selected => EntriesGrid.SelectedItems.OfType<HostsEntry>().OrderBy(e => e.Line).ToList();

    // --- changing the file ---

    /// <summary>Applies a change to the hosts file and reloads it. <paramref name="select"/>
    /// leaves the entries that mention those names selected afterwards - how a new or
    /// edited entry is left on screen - otherwise the same lines as before stay selected.</summary>
    void Change(Func<HostsFile, HostsFile> change, string failure, IReadOnlyCollection<string>? select = null)
    {
        if (_file is null) return;
        try
        {
            // Show runs only if the change returns without throwing, so a failed change leaves the
            // grid bound to the old view until the reload below.
            Show(change(_file), select);
        }
        catch (HostsChangedException ex)
        {
            // Something else rewrote the file since this view read it.
            Load();
            // Load runs first, so the grid already shows the other program's version behind this
            // message.
            MessageBox.Show(Window.GetWindow(this), ex.Message, "PacketHound",
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log.Error(failure, ex);
            // The extra hint is added only when access is denied; other errors show just their own
            // message.
            var hint = ex is UnauthorizedAccessException
                ? "\n\nSecurity software (Microsoft Defender included) can stop programs changing the hosts file; check whether it blocked PacketHound."
                : "";
            MessageBox.Show(Window.GetWindow(this), $"{failure}.\n\n{ex.Message}{hint}", "PacketHound",
                            MessageBoxButton.OK, MessageBoxImage.Error);
            // Reloading after a failure makes the grid match what is actually on disk, whatever
            // part of the change went through.
            Load();
        }
    }

    void Add(IEnumerable<string>? names = null)
    {
        if (_file is null) return;
        // A null entry opens the dialog for a new entry, with the given names filled in.
        var window = new HostsEntryWindow(_file, null, names) { Owner = Window.GetWindow(this) };
        // Both conditions are needed: the dialog must be accepted and must also have produced a
        // result.
        if (window.ShowDialog() == true && window.Result is { } edit)
            Change(f => f.Add(edit), "Could not add the entry", edit.Names);
    }

    void Edit(HostsEntry entry)
    {
        if (_file is null) return;
        var window = new HostsEntryWindow(_file, entry, null) { Owner = Window.GetWindow(this) };
        // The original entry is passed along so the file knows which line the edit replaces.
        if (window.ShowDialog() == true && window.Result is { } edit)
            Change(f => f.Replace(entry, edit), "Could not change the entry", edit.Names);
    }

    void Add_Click(object sender, RoutedEventArgs e) => Add();

    void Edit_Click(object sender, RoutedEventArgs e)
    {
        // The list pattern matches only when exactly one entry is selected.
        if (Selected is [var entry]) Edit(entry);
    }

    void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click on the switch doesn't open the entry.
        if (FindAncestor<CheckBox>(e.OriginalSource) is not null) return;
        // Only a double-click inside a row opens an entry; clicks on headers or empty space find
        // no row.
        if (FindAncestor<DataGridRow>(e.OriginalSource)?.Item is HostsEntry entry) Edit(entry);
    }

    /// <summary>Turns one or more entries on or off. The selection is left as it was,
    /// so a whole set can be switched off and then switched back together.</summary>
    void SetEnabled(List<HostsEntry> entries, bool enabled)
    {
        // Nothing is written when every entry already has the requested state, for example turning
        // off a set that is all off already.
        if (!entries.Any(e => e.Enabled != enabled)) return;
        // No names are passed, so Show keeps the same lines selected.
        Change(f => f.SetEnabled(entries, enabled), enabled ? "Could not turn the entry on" : "Could not turn the entry off");
    }

    void EnabledSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: HostsEntry entry }) return;
        // A switch is for the entry it's on, unless that entry is part of the selection.
        var entries = Selected.Contains(entry) ? Selected : new List<HostsEntry> { entry };
        // The new state comes from the clicked entry. In a mixed selection, every entry is set to
        // the opposite of the clicked switch's current state.
        SetEnabled(entries, !entry.Enabled);
    }

    void Delete_Click(object sender, RoutedEventArgs e)
    {
        var entries = Selected;
        if (entries.Count == 0) return;
        // Lists at most ten entries. Thirteen entries show ten lines followed by "… and 3 more".
        var list = string.Join("\n", entries.Take(10).Select(x => $"Line {x.LineNumber}: {x.Address} {Shorten(x.NamesText)}"))
                 + (entries.Count > 10 ? $"\n… and {entries.Count - 10} more" : "");
        var noun = entries.Count == 1 ? "this entry" : $"these {entries.Count} entries";
        if (MessageBox.Show(Window.GetWindow(this),
                $"Delete {noun} from the hosts file?\n\n{list}\n\n" +
                "To keep an entry but stop it counting, turn it off with its switch instead.",
                "Delete hosts entries", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        Change(f => f.Remove(entries), "Could not delete the entries");
    }

    /// <summary>
    /// Names longer than 70 characters are cut to 67 characters plus an ellipsis, so a
    /// 100-character line shows 68 characters.
    /// </summary>
    static string Shorten(string text) => text.Length <= 70 ? text : text[..67] + "…";

    void Reload_Click(object sender, RoutedEventArgs e) => Load();

    void Undo_Click(object sender, RoutedEventArgs e)
    {
        // Undo can only act when the loaded file reports a saved earlier version.
        if (_file is not { HasBackup: true }) return;
        if (MessageBox.Show(Window.GetWindow(this),
                "Put back the hosts file as it was before PacketHound last changed it?\n\n" +
                "Changes made since then, by PacketHound or another program, are undone too. " +
                "Clicking Undo again goes back to how it is now.",
                "Undo last change", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        Change(f => f.RestoreBackup(), "Could not put back the earlier hosts file");
    }

    // --- backups ---
    //
    // Undo only reaches back to the last change PacketHound made; a backup can be
    // saved and put back at any time.

    static string Describe(HostsFile file)
    {
        // Counts turned-off entries separately, so the text reads like "12 entries (2 turned
        // off)".
        var turnedOff = file.Entries.Count(e => !e.Enabled);
        return (file.Entries.Count == 1 ? "1 entry" : $"{file.Entries.Count:N0} entries")
             + (turnedOff > 0 ? $" ({turnedOff:N0} turned off)" : "");
    }

    void Backup_Click(object sender, RoutedEventArgs e)
    {
        if (_file is null) return;
        var owner = Window.GetWindow(this);
        // The default file name carries today's date in year-month-day order, so saved backups
        // sort by name in time order.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Back up the hosts file",
            Filter = BackupFilter,
            FileName = $"hosts backup {DateTime.Now:yyyy-MM-dd}.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog(owner) != true) return;
        try
        {
            // Saves the file as it was last loaded by this view, which may differ from the disk if
            // another program changed it since.
            _file.SaveCopy(dialog.FileName);
            Log.Info($"Backed up the hosts file ({_file.Entries.Count} entries) to {dialog.FileName}");
            MessageBox.Show(owner,
                $"Saved the hosts file, with {Describe(_file)}, to\n{dialog.FileName}\n\n" +
                "It's a copy of the file itself, so it can also be opened in Notepad.",
                "PacketHound", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log.Error("Could not back up the hosts file", ex);
            MessageBox.Show(owner, $"Could not back up the hosts file.\n\n{ex.Message}",
                            "PacketHound", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_file is null) return;
        var owner = Window.GetWindow(this);
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Restore the hosts file",
            Filter = BackupFilter,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog(owner) != true) return;

        HostsFile backup;
        try { backup = HostsFile.ReadBackup(dialog.FileName); }
        catch (Exception ex)
        {
            Log.Error("Could not read the hosts file backup", ex);
            MessageBox.Show(owner, $"Could not read the backup.\n\n{ex.Message}",
                            "PacketHound", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // When nothing would change, the user is told so and the confirmation step is skipped.
        if (backup.SameAs(_file))
        {
            MessageBox.Show(owner, "The hosts file is already the same as this backup.",
                            "PacketHound", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // An empty backup adds a warning line and switches the dialog to the warning icon.
        var empty = backup.Entries.Count == 0
            ? "\n\nThis backup has no entries, so nothing would be blocked or redirected any more."
            : "";
        var answer = MessageBox.Show(owner,
            $"Replace the hosts file with this backup?\n\n{dialog.FileName}\n" +
            $"Saved {File.GetLastWriteTime(dialog.FileName):g}, with {Describe(backup)}.\n\n" +
            $"The hosts file now has {Describe(_file)}; all of it is replaced.{empty}\n\n" +
            "Undo puts the current one back.",
            "Restore the hosts file", MessageBoxButton.OKCancel,
            empty.Length > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;

        // The search is cleared so that the old terms don't hide any of the restored entries.
        SearchBox.Text = "";
        Change(f => f.Restore(backup), "Could not restore the hosts file");
    }
}
