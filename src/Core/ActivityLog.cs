using System.IO;
using System.Text.Json;

namespace PacketHound.Core;

/// <summary>
/// The saved copy of the Activity list, as a newline-delimited JSON file next to the rest of the data,
/// so the history survives a restart.
/// </summary>
public sealed class ActivityLog
{
    /// <summary>
    /// How long an entry waits in memory before it's written, so a burst of connections doesn't
    /// open and close the file for each one.
    /// </summary>
    private static readonly TimeSpan WriteDelay = TimeSpan.FromSeconds(5);

    private static readonly TimeSpan PruneEvery = TimeSpan.FromHours(1);

    private const int MaxLines = 50_000;

    /// <summary>The only fields the list is ever rebuilt from, each a plain value.</summary>
    private sealed record Line(DateTime Time, string App, string Path, string Address, int Port, string Protocol, string Result, string? Host);

    private readonly List<(ActivityEntry Entry, DateTime Queued)> _unwritten = new();
    private DateTime _lastPrune = DateTime.MinValue;

    private static string FilePath => Path.Combine(Settings.DataDirectory, "activity.jsonl");

    public int KeepDays { get; private set; }

    /// <summary>
    /// Reads the saved entries that are still within <paramref name="keepDays"/>, oldest first, trims the
    /// file down to them and returns at most the newest <paramref name="max"/>.
    ///
    /// Returns an empty list when the file couldn't be read, and leaves the file as it is.
    /// </summary>
    public List<ActivityEntry> Load(int keepDays, int max)
    {
        KeepDays = keepDays;
        if (keepDays <= 0)
        {
            Delete();
            return [];
        }

        _lastPrune = DateTime.Now;
        var entries = ReadKept();
        if (entries == null) return [];

        // Trim the file to what's kept while nothing else is writing to it.
        Rewrite(entries);
        return entries.Count <= max ? entries : entries.GetRange(entries.Count - max, max);
    }

    /// <summary>Queues an entry, or does nothing at all when the list isn't being saved.</summary>
    public void Add(ActivityEntry entry)
    {
        if (KeepDays <= 0) return;

        _unwritten.Add((entry, DateTime.Now));
    }

    /// <summary>
    /// Writes the queued entries, everything when <paramref name="all"/> is set (shutdown, and changing
    /// the setting) and otherwise only the ones that have waited long enough to be worth the open.
    /// Entries arrive in time order, so the stale ones are all at the front.
    /// </summary>
    public void Flush(bool all = false)
    {
        if (KeepDays <= 0)
        {
            _unwritten.Clear();
            return;
        }

        var now = DateTime.Now;
        var count = all ? _unwritten.Count : _unwritten.TakeWhile(u => now - u.Queued >= WriteDelay).Count();
        if (count > 0)
        {
            try
            {
                Directory.CreateDirectory(Settings.DataDirectory);
                File.AppendAllLines(FilePath, _unwritten.Take(count).Select(u => Serialize(u.Entry)));
                _unwritten.RemoveRange(0, count);
            }
            catch (Exception ex)
            {
                Log.Error("Could not save the Activity list", ex);
            }
        }

        // Every so often rather than on every flush, which runs every few seconds.
        if (now - _lastPrune > PruneEvery)
        {
            _lastPrune = now;
            Trim();
        }
    }

    /// <summary>Called when the setting changes. Shortening it drops the older entries at once.</summary>
    public void SetKeepDays(int days)
    {
        KeepDays = days;
        if (days <= 0) { Clear(); return; }

        Flush(all: true);
        Trim();
        _lastPrune = DateTime.Now;
    }

    /// <summary>Drops the queued entries and deletes the saved file.</summary>
    public void Clear()
    {
        _unwritten.Clear();
        Delete();
    }

    private static string Serialize(ActivityEntry e) => JsonSerializer.Serialize(
        new Line(e.Time, e.AppName, e.AppPath, e.RemoteAddress, e.RemotePort, e.Protocol, e.Result, e.HostName));

    private void Trim()
    {
        var entries = ReadKept();
        if (entries != null) Rewrite(entries);
    }

    /// <summary>
    /// Every line that both parses and is within <see cref="KeepDays"/>. A line that can't be read is
    /// skipped rather than taking the rest of the file with it.
    /// </summary>
    private List<ActivityEntry>? ReadKept()
    {
        var entries = new List<ActivityEntry>();
        try
        {
            if (!File.Exists(FilePath)) return entries;

            var cutoff = DateTime.Now.AddDays(-KeepDays);
            foreach (var text in File.ReadLines(FilePath))
            {
                Line? line;
                try { line = JsonSerializer.Deserialize<Line>(text); }
                catch (JsonException) { continue; }
                if (line == null || line.Time < cutoff) continue;

                entries.Add(new ActivityEntry
                {
                    Time = line.Time,
                    AppName = line.App,
                    AppPath = line.Path,
                    RemoteAddress = line.Address,
                    RemotePort = line.Port,
                    Protocol = line.Protocol,
                    Result = line.Result,
                    HostName = line.Host,
                });
            }
        }
        catch (Exception ex)
        {
            Log.Error("Could not read the saved Activity list", ex);
            return null;
        }

        // Sorted by time, so a clock change or a hand-edited file can't put lines out of order.
        entries.Sort((a, b) => a.Time.CompareTo(b.Time));
        return entries;
    }

    private static void Rewrite(List<ActivityEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(Settings.DataDirectory);

            // Only the newest MaxLines are kept, written to a temporary file and moved over the old one.
            var path = FilePath + ".tmp";
            File.WriteAllLines(path, entries.Skip(Math.Max(0, entries.Count - MaxLines)).Select(Serialize));
            File.Move(path, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Error("Could not trim the saved Activity list", ex);
        }
    }

    private static void Delete()
    {
        try { File.Delete(FilePath); }
        catch (Exception ex) { Log.Error("Could not delete the saved Activity list", ex); }
    }
}
