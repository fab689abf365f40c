/*
 * Tests HostsFile on a hosts file and undo file in a fresh temp folder for each test, removed with
 * all its contents by Dispose. Write puts the text on disk and loads it. Each change returns a
 * HostsFile for the changed file, so tests reassign file after every call and pick entries from
 * the result. Sample mixes plain comments, a turned-off entry, a blank line, an active blocking
 * entry, and a turned-off entry separated by a tab.
 */
using PacketHound.Core;
using Xunit;

namespace PacketHound.Tests;

/// <summary>The Hosts tab's job, on a hosts file of the test's own.</summary>
public sealed class HostsFileTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so tests never share a hosts file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("hosts").FullName;
    private string HostsPath => Path.Combine(_folder, "hosts");
    private string UndoPath => Path.Combine(_folder, "undo");

    public void Dispose() => Directory.Delete(_folder, true);

    private HostsFile Write(string text)
    {
        File.WriteAllText(HostsPath, text);
        return HostsFile.Load(HostsPath, UndoPath);
    }

    private const string Sample =
        "# Copyright (c) 1993-2009 Microsoft Corp.\r\n" +
        "#\r\n" +
        "#      102.54.94.97     rhino.acme.com          # source server\r\n" +
        "\r\n" +
        "0.0.0.0 ads.example.com tracker.example.com # ads\r\n" +
        "#\t127.0.0.1       localhost\r\n";

    [Fact]
    public void ReadsEntriesTurnedOffEntriesAndLeavesCommentsAlone()
    {
        var file = Write(Sample);

        Assert.Collection(file.Entries,
            e => { Assert.Equal((2, false, "102.54.94.97", "source server"), (e.Line, e.Enabled, e.Address, e.Comment)); Assert.Equal(["rhino.acme.com"], e.Names); },
            e => { Assert.Equal((4, true, "Blocked"), (e.Line, e.Enabled, e.Effect)); Assert.Equal(["ads.example.com", "tracker.example.com"], e.Names); },
            e => { Assert.Equal((5, false, "This PC"), (e.Line, e.Enabled, e.Effect)); Assert.Empty(e.Comment); });
        Assert.Equal("Sent to 102.54.94.97", file.Entries[0].Effect);
    }

    [Fact]
    public void ChangesTouchOnlyTheirEntriesAndKeepEveryOtherLine()
    {
        var file = Write(Sample);

        file = file.Add(new HostsEdit("0.0.0.0", ["bad.example"], "", true));
        file = file.Replace(file.Entries[1], new HostsEdit("10.0.0.5", ["ads.example.com"], "moved", true));
        file = file.SetEnabled([file.Entries[3]], false);
        file = file.SetEnabled([file.Entries[2]], true);
        file = file.Remove([file.Entries[0]]);

        Assert.Equal(
            "# Copyright (c) 1993-2009 Microsoft Corp.\r\n" +
            "#\r\n" +
            "\r\n" +
            "10.0.0.5 ads.example.com # moved\r\n" +
            "127.0.0.1 localhost\r\n" +
            "# 0.0.0.0 bad.example\r\n",
            File.ReadAllText(HostsPath));
        // Entries are renumbered from the changed file, so localhost is now index 1.
        Assert.Equal(["localhost"], file.Entries[1].Names);
    }

    [Fact]
    public void MoreThanNineNamesAreWrittenOnSeveralLinesWithTheFilesOwnLineEndings()
    {
        // The file uses only \n endings, and the added lines must follow it.
        var file = Write("# unix\n");
        var names = Enumerable.Range(1, 10).Select(i => $"n{i}.example").ToList();

        // Ten names are written as two lines, giving two entries that still list all ten names in
        // order.
        file = file.Add(new HostsEdit("0.0.0.0", names, "", true));

        Assert.Equal(2, file.Entries.Count);
        Assert.Equal(names, file.Entries.SelectMany(e => e.Names));
        Assert.DoesNotContain("\r", File.ReadAllText(HostsPath));
    }

    [Fact]
    public void UndoPutsBackTheLastChangeAndUndoAgainGoesBack()
    {
        var file = Write(Sample);
        // There is no undo file until something has changed.
        Assert.False(file.HasBackup);

        file = file.Remove([file.Entries[1]]);
        var changed = File.ReadAllText(HostsPath);
        Assert.True(file.HasBackup);

        // RestoreBackup swaps the two texts, so the undo file then holds the changed text and a
        // second call brings it back.
        file = file.RestoreBackup();
        Assert.Equal(Sample, File.ReadAllText(HostsPath));

        file.RestoreBackup();
        Assert.Equal(changed, File.ReadAllText(HostsPath));
    }

    [Fact]
    public void AFileChangedByAnotherProgramIsNotWrittenOver()
    {
        var file = Write(Sample);
        // An append by another program leaves the loaded HostsFile out of date.
        File.AppendAllText(HostsPath, "1.2.3.4 other.example\r\n");

        // The change is refused. The other program's line stays and no undo copy is written.
        Assert.Throws<HostsChangedException>(() => file.Add(new HostsEdit("0.0.0.0", ["bad.example"], "", true)));
        Assert.EndsWith("1.2.3.4 other.example\r\n", File.ReadAllText(HostsPath));
        Assert.False(file.HasBackup);
    }

    [Fact]
    public void RestoresABackupCopy()
    {
        var file = Write(Sample);
        var copy = Path.Combine(_folder, "copy.txt");
        file.SaveCopy(copy);
        file = file.Remove(file.Entries);

        // The copy was saved before every entry was removed, so it differs from file. After
        // Restore they match and the disk holds Sample again.
        var backup = HostsFile.ReadBackup(copy);
        Assert.False(backup.SameAs(file));
        file = file.Restore(backup);

        Assert.True(file.SameAs(backup));
        Assert.Equal(Sample, File.ReadAllText(HostsPath));
    }

    [Fact]
    public void FindsNamesAlreadyInOtherEnabledEntries()
    {
        var file = Write(Sample);

        // Matching ignores case and returns each name as asked with its entry. rhino is turned
        // off, so it isn't found. Passing the ads entry as except leaves that entry out.
        var found = file.FindNames(["ADS.example.com", "rhino.acme.com", "new.example"], except: null);
        Assert.Equal([("ADS.example.com", 4)], found.Select(f => (f.Item1, f.Item2.Line)));
        Assert.Empty(file.FindNames(["ads.example.com"], file.Entries[1]));
    }

    [Fact]
    public void TellsAddressesAndBlockingAddressesApart()
    {
        // A bare "1" isn't an address. Any 127.x address and both IPv6 forms count as blocking
        // addresses, while a private LAN address doesn't.
        Assert.True(HostsFile.IsAddress("2001:db8::1"));
        Assert.False(HostsFile.IsAddress("1"));
        Assert.False(HostsFile.IsAddress("example.com"));
        Assert.All(["0.0.0.0", "127.0.0.2", "::", "::1"], a => Assert.True(HostsFile.IsBlockAddress(a)));
        Assert.False(HostsFile.IsBlockAddress("192.168.1.1"));
    }
}
