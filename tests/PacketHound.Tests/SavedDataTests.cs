/*
 * Runs ActivityLog and Settings against the real files in Settings.DataDirectory. The constructor
 * makes the folder and deletes both files before each test, and Dispose deletes them after. The
 * folder is shared, so these tests depend on the assembly's setting that turns off parallel runs.
 */
using PacketHound.Core;
using Xunit;

namespace PacketHound.Tests;

/// <summary>What is kept between runs in PacketHound's data folder: the activity list and the settings.</summary>
public sealed class SavedDataTests : IDisposable
{
    private static readonly string ActivityFile = Path.Combine(Settings.DataDirectory, "activity.jsonl");
    private static readonly string SettingsFile = Path.Combine(Settings.DataDirectory, "settings.json");

    public SavedDataTests()
    {
        Directory.CreateDirectory(Settings.DataDirectory);
        // Starting with Dispose clears files left by an earlier run; File.Delete doesn't throw for
        // a file that isn't there.
        Dispose();
    }

    public void Dispose()
    {
        File.Delete(ActivityFile);
        File.Delete(SettingsFile);
    }

    private static ActivityEntry Entry(DateTime time, string result) =>
        new() { Time = time, AppName = "Tool", AppPath = @"C:\Tool\tool.exe", RemoteAddress = "203.0.113.7", RemotePort = 443, Protocol = "TCP", Result = result, HostName = "example.com" };

    [Fact]
    public void TheActivityListComesBackWithoutOldOrUnreadableLines()
    {
        var log = new ActivityLog();
        // Loading with 7 days means that on the reload the eight-day-old entry is dropped, along
        // with the line that isn't JSON.
        log.Load(7, 100);
        log.Add(Entry(DateTime.Now.AddDays(-8), "too old"));
        log.Add(Entry(DateTime.Now.AddMinutes(-1), "kept"));
        // Flush(all: true) writes the pending entries, so the file exists before the broken line
        // is appended.
        log.Flush(all: true);
        File.AppendAllText(ActivityFile, "{ not a line\n");

        var entry = Assert.Single(new ActivityLog().Load(7, 100));
        // Destination is built as host, address in brackets, then " : " and the port.
        Assert.Equal(("kept", "example.com (203.0.113.7) : 443", "TCP"), (entry.Result, entry.Destination, entry.Protocol));
    }

    [Fact]
    public void KeepingNoDaysOrClearingDeletesTheActivityList()
    {
        var log = new ActivityLog();
        log.Load(1, 100);
        log.Add(Entry(DateTime.Now, "kept"));
        log.Flush(all: true);
        Assert.True(File.Exists(ActivityFile));

        // Clear deletes the file. Loading with 0 days also deletes it and returns nothing.
        log.Clear();
        Assert.False(File.Exists(ActivityFile));

        log.Add(Entry(DateTime.Now, "kept"));
        log.Flush(all: true);
        Assert.Empty(new ActivityLog().Load(0, 100));
        Assert.False(File.Exists(ActivityFile));
    }

    [Fact]
    public void SettingsComeBackAsTheyWereSaved()
    {
        var settings = new Settings
        {
            Theme = ThemeChoice.Dark,
            DefaultPromptDuration = PromptDuration.OneHour,
            OriginalOutboundActions = new() { [1] = 0, [2] = 1, [4] = 1 },
            SignedCopyRules = [new SignedCopyRule { FileName = "setup.exe", Signer = "Tool Corp", DisplayName = "Setup", Allow = true }],
            GridSorts = { ["Rules"] = new SortSetting("AppName", true) },
        };
        settings.Save();

        var text = File.ReadAllText(SettingsFile);
        // Enums are saved as their names rather than numbers.
        Assert.Contains("\"Dark\"", text);
        Assert.Contains("\"OneHour\"", text);
        var loaded = Settings.Load();
        Assert.Equal((ThemeChoice.Dark, PromptDuration.OneHour), (loaded.Theme, loaded.DefaultPromptDuration));
        Assert.Equal(settings.OriginalOutboundActions, loaded.OriginalOutboundActions);
        // Key joins the file name and the lowercased signer with "|".
        Assert.Equal("setup.exe|tool corp", Assert.Single(loaded.SignedCopyRules).Key);
        Assert.Equal(new SortSetting("AppName", true), loaded.GridSorts["Rules"]);
    }

    [Fact]
    public void AnUnreadableSettingsFileGivesTheDefaults()
    {
        // The settings text stops partway, and Load gives the defaults: System theme, one day of
        // activity kept, and update checks on.
        File.WriteAllText(SettingsFile, "{ \"Theme\": 12, ");

        var loaded = Settings.Load();
        Assert.Equal((ThemeChoice.System, 1, true), (loaded.Theme, loaded.ActivityKeepDays, loaded.CheckForUpdates));
    }
}
