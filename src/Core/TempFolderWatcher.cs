using System.IO;

namespace PacketHound.Core;

/// <summary>
/// Watches the places programs actually unpack themselves before running: their own AppData
/// folder — where Chrome, Discord and the like install — and %TEMP%. Chrome downloads its new
/// version to <c>C:\Users\&lt;you&gt;\AppData\Local\Google\Chrome\User Data\Temp</c>, which is
/// also where it keeps a copy of itself, so an update shows up there too.
/// </summary>
public sealed class TempFolderWatcher : System.IDisposable
{
    private readonly List<FileSystemWatcher> _watchers = [];

    /// <summary>A new <c>.exe</c> has appeared under a watched temp folder.</summary>
    public event Action<string>? ExeAppeared;

    public bool IsRunning => _watchers.Count > 0;

    public void Start()
    {
        // Start can be called again. If no folder could be watched, IsRunning stays false, so a
        // later call retries every folder.
        if (IsRunning) return;
        foreach (var folder in TempFolders.Existing())
        {
            try
            {
                // 64 KB is the largest buffer FileSystemWatcher accepts. A burst of new files that
                // overflows it raises Error instead of Created events.
                var watcher = new FileSystemWatcher(folder, "*.exe")
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName,
                    InternalBufferSize = 64 * 1024
                };
                watcher.Created += (_, e) => ExeAppeared?.Invoke(e.FullPath);
                // A file renamed into place is reported the same way as one created directly.
                watcher.Renamed += (_, e) => ExeAppeared?.Invoke(e.FullPath);
                watcher.Error += (_, e) => Log.Error($"Temp folder watcher error in {folder}", e.GetException());
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception ex)
            {
                Log.Error($"Could not watch {folder}", ex);
            }
        }
    }

    public void Stop()
    {
        // Clearing the list makes IsRunning false, so a later Start builds new watchers.
        foreach (var w in _watchers) w.Dispose();
        _watchers.Clear();
    }

    public void Dispose() => Stop();
}
