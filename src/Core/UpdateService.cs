using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;

namespace PacketHound.Core;

/// <summary>What the version endpoint reported. Immutable.</summary>
public sealed record UpdateInfo(Version Version, string? Released, IReadOnlyList<string> Notes);

/// <summary>
/// Tells the user when a newer PacketHound exists — and only tells them. Nothing is downloaded
/// or installed on their behalf: PacketHound holds administrator rights, so every action it
/// takes on its own is one the user never asked for.
///
/// <c>GET https://updates.example/version.php</c> — that is all it ever sends, and it sends no
/// information about the person or their computer.
/// </summary>
public sealed class UpdateService
{
    /// <summary>The product's website.</summary>
    public static readonly Uri Website = new("https://updates.example/");

    /// <summary>
    /// Resolved relative to Website. Because Website ends with '/', this gives .../version.php;
    /// without the slash, the last path segment would be replaced.
    /// </summary>
    private static readonly Uri VersionUrl = new(Website, "version.php");

    /// <summary>
    /// Where to send someone. A fixed, known URL — never one read from the version response, so
    /// a compromised or intercepted reply cannot redirect the user anywhere else.
    /// </summary>
    public static readonly Uri DownloadPage = new(Website,
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "download.php?arch=arm64" : "download.php");

    /// <summary>How often a background check may run.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromDays(7);

    /// <summary>
    /// One client shared by every check, holding the timeout and headers set in CreateClient.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMinutes(2)
    };
    private readonly Settings _settings;

    public string Status { get; private set; } = "";

    /// <summary>
    /// What the running build actually is. The revision is not part of it: this product's
    /// versions are MAJOR.MINOR.BUILD, so any fourth part is build metadata.
    /// </summary>
    public static Version CurrentVersion
    {
        get
        {
            // With no version, 0.0.0 is used, so any published release compares as newer.
            Version raw = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return new Version(raw.Major, raw.Minor, Math.Max(raw.Build, 0));
        }
    }

    /// <summary>The latest release, if it is newer than this build; otherwise null.</summary>
    public UpdateInfo? Available { get; private set; }

    public bool IsChecking { get; private set; }

    /// <summary>The result of a check changed.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Fires once per newer version, and only for a scheduled check — a check the user asked
    /// for says what it found itself, so announcing it again would be noise.
    /// </summary>
    public event EventHandler<UpdateInfo>? Announce;

    public UpdateService(Settings settings)
    {
        _settings = settings;
        // The first tick comes two minutes after Start, then hourly. Each tick only checks once a
        // week has passed since the last successful check, or if none is recorded.
        _timer.Tick += async (_, _) =>
        {
            _timer.Interval = TimeSpan.FromHours(1);
            if (_settings.CheckForUpdates && !IsChecking &&
                (_settings.LastUpdateCheckUtc is not { } last || DateTime.UtcNow - last >= Interval))
            {
                await CheckAsync(manual: false);
            }
        };
    }

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();

    /// <summary>
    /// Asks the website whether there is a newer build. Never throws: a check that fails
    /// (offline, blocked, the site down) is the expected outcome on an air-gapped machine, and
    /// it must never bother anyone or show up as a crash.
    /// </summary>
    public async Task CheckAsync(bool manual)
    {
        // The timer and a manual request both come through here. The flag lets only one check run
        // at a time.
        if (IsChecking) return;
        IsChecking = true;
        Status = "Checking…";
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            var info = await FetchLatestAsync();
            // Recorded only after a reply parses. A failed check is therefore retried on the next
            // hourly tick, not a week later.
            _settings.LastUpdateCheckUtc = DateTime.UtcNow;

            if (info.Version > CurrentVersion)
            {
                Available = info;
                Status = $"PacketHound {info.Version} is available. You have {CurrentVersion}.";
                // Heard of once, not shouted about on every launch.
                if (!manual && _settings.AnnouncedVersion != info.Version.ToString())
                {
                    _settings.AnnouncedVersion = info.Version.ToString();
                    Announce?.Invoke(this, info);
                }
            }
            else
            {
                Available = null;
                Status = $"You have the latest version ({CurrentVersion}). Checked {DateTime.Now:g}.";
            }
            // Saving errors are logged inside SaveSettings. A write failure does not turn a
            // successful check into "Couldn't check".
            SaveSettings();
            Log.Info($"Update check: latest {info.Version}, running {CurrentVersion}");
        }
        catch (Exception ex)
        {
            Status = "Couldn't check for updates: " + Describe(ex);
            Log.Error("Update check failed", ex);
        }
        finally
        {
            // In finally so a failure still clears the flag. Otherwise every later check would
            // return at once.
            IsChecking = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Opens the website in the user's browser. They choose whether to download.</summary>
    public static void OpenDownloadPage() =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{DownloadPage}\"") { UseShellExecute = false });

    private static async Task<UpdateInfo> FetchLatestAsync()
    {
        using var response = await Http.GetAsync(VersionUrl);
        // Throws HttpRequestException carrying StatusCode, which Describe reports as the error
        // number.
        response.EnsureSuccessStatusCode();

        string body = await response.Content.ReadAsStringAsync();
        // A reply that is not a JSON object, such as an HTML page, gets a readable message instead
        // of a parser exception.
        if (!body.TrimStart().StartsWith('{'))
            throw new InvalidOperationException("the website sent an unexpected reply");

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // A missing "version" property throws KeyNotFoundException, which CheckAsync reports like
        // any other failure.
        if (!Version.TryParse(root.GetProperty("version").GetString(), out var version))
            throw new InvalidOperationException("the website sent an invalid version number");

        var released = root.TryGetProperty("released", out var r) ? r.GetString() : null;
        // Null and empty entries are dropped. A missing or non-array "notes" gives an empty list.
        var notes = root.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.Array
            ? n.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
            : [];

        return new UpdateInfo(
            new Version(version.Major, version.Minor, Math.Max(version.Build, 0)),
            released, notes);
    }

    /// <summary>
    /// The status-code case must stay above the bare HttpRequestException. A timeout from the
    /// 15-second client limit arrives as TaskCanceledException.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        TaskCanceledException => "the website didn't answer in time.",
        HttpRequestException { StatusCode: { } code } => $"the website replied with error {(int)code}.",
        HttpRequestException => "couldn't reach the website. Check your internet connection, and that PacketHound's own rule isn't set to Block.",
        _ => ex.Message + "."
    };

    private void SaveSettings()
    {
        try { _settings.Save(); }
        catch (Exception ex) { Log.Error("Could not save update-check settings", ex); }
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"PacketHound/{CurrentVersion} (update check; +{Website})");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }
}
