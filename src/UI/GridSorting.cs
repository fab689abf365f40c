using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using PacketHound.Core;

namespace PacketHound.UI;

/// <summary>
/// Keeps a grid's sort between runs: the column the person sorted by, and which way, is saved in
/// <see cref="Settings.GridSorts"/> and put back on the grid each time its items are replaced.
/// </summary>
public sealed class GridSorting
{
    private readonly DataGrid _grid;
    private readonly Settings _settings;
    private readonly string _key;
    private readonly SortSetting _fallback;

    public GridSorting(DataGrid grid, Settings settings, string key, SortSetting fallback)
    {
        _grid = grid;
        _settings = settings;
        _key = key;
        _fallback = fallback;
        grid.Sorting += OnSorting;
    }

    private void OnSorting(object? sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        if (string.IsNullOrEmpty(e.Column.SortMemberPath)) return;

        // A column sorted one way turns the other; any other column starts ascending.
        _settings.GridSorts[_key] = new SortSetting(e.Column.SortMemberPath, e.Column.SortDirection == ListSortDirection.Ascending);
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            Log.Error("Could not save the sort order", ex);
        }
        Apply();
    }

    /// <summary>Puts the saved sort, or the fallback, on the grid's items and its column's arrow.</summary>
    public void Apply()
    {
        if (_grid.ItemsSource is null) return;
        var sort = _settings.GridSorts.GetValueOrDefault(_key) ?? _fallback;
        var direction = sort.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        var view = CollectionViewSource.GetDefaultView(_grid.ItemsSource);
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(sort.Member, direction));
        }
        foreach (var column in _grid.Columns)
        {
            column.SortDirection = column.SortMemberPath == sort.Member ? direction : null;
        }
    }
}
