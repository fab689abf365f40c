namespace PacketHound.Core;

using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

/// <summary>What about the file behind a connection should make the person stop and think.</summary>
/// <remarks>
/// Most connections come from programs in <c>Program Files</c>, and for those this says
/// nothing. What it says is about a file in <c>Downloads</c>, one that was just created, or
/// one named <c>svchost.exe</c> somewhere that isn't Windows.
/// </remarks>
public static class ProgramWarnings
{
    /// <summary>Names of Windows programs, which malware uses so they're overlooked.</summary>
    /// <remarks>
    /// Only used when the file <i>is</i> elsewhere — the real ones aren't warned about, or
    /// every connection from Windows would carry a warning.
    /// </remarks>
    private static readonly HashSet<string> WindowsNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost.exe", "lsass.exe", "csrss.exe", "winlogon.exe", "wininit.exe", "services.exe",
        "smss.exe", "explorer.exe", "spoolsv.exe", "taskhostw.exe", "dllhost.exe", "conhost.exe",
        "rundll32.exe", "regsvr32.exe", "RuntimeBroker.exe", "sihost.exe", "ctfmon.exe",
        "SearchIndexer.exe", "SearchProtocolHost.exe", "taskmgr.exe", "wuauclt.exe", "userinit.exe",
        "dwm.exe", "fontdrvhost.exe", "audiodg.exe", "WerFault.exe", "wermgr.exe"
    };

    /// <summary>
    /// The usual places to land a program that was just downloaded and never installed.
    /// </summary>
    /// <remarks>
    /// The Downloads or Desktop folder of a user profile, also inside a OneDrive folder.
    /// </remarks>
    private static readonly Regex ProfileFolder = new(
        @"^[a-z]:\\users\\[^\\]+\\(?:onedrive[^\\]*\\)?(downloads|desktop)\\",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Somewhere every user of this PC can change, which nothing legitimate runs from.</summary>
    private static readonly Regex PublicFolder = new(
        @"^[a-z]:\\users\\public\\",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <param name="path">The file behind the program, already resolved to a full path.</param>
    /// <param name="signature">Its own signer and trust, because the folder isn't proof.</param>
    /// <param name="expectNew">
    /// Whether the file is expected to have just been created or changed, so its age isn't worth a warning.
    /// </param>
    /// <returns>Each true thing to say about the file, in the order they're checked.</returns>
    public static List<string> For(string path, SignatureResult signature, bool expectNew)
    {
        var warnings = new List<string>();

        // The Windows operating system itself isn't a file anyone installed.
        if (path.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            return warnings;
        }

        if (signature.Status == SignatureStatus.Invalid)
        {
            // Only an invalid signature is warned about: many legitimate programs aren't signed at all.
            warnings.Add(signature.Problem is { } problem
                ? $"Its signature isn't valid: {problem}."
                : "Its signature isn't valid.");
        }

        // The lookup is on the file name alone, and the set ignores case, so SVCHOST.EXE matches
        // too.
        string name = Path.GetFileName(path);
        if (WindowsNames.Contains(name) && !IsInWindowsFolder(path))
        {
            warnings.Add($"It's named like the Windows program {name}, but it isn't in the Windows folder. " +
                         "Malware often uses the names of Windows programs.");
        }

        // Only one place is ever reported, because each check below returns as soon as it matches.
        if (UnusualLocation(path) is { } place)
        {
            warnings.Add(place);
        }

        // A file expected to be new isn't worth a warning for being new.
        if (!expectNew && Age(path) is { } age)
        {
            warnings.Add(age);
        }

        return warnings;
    }

    /// <summary>Whether the file is in the Windows folder.</summary>
    private static bool IsInWindowsFolder(string path)
    {
        // The trailing separator is forced so that C:\Windows2\svchost.exe doesn't count as inside
        // C:\Windows; trimming first avoids a doubled one.
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
        return path.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Where the file sits, if somewhere a program usually doesn't start from.</summary>
    private static string? UnusualLocation(string path)
    {
        // A UNC path is on another machine.
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return "It runs from a network location, not from a folder where programs are installed.";
        }

        try
        {
            // A relative path has no root, so the drive check is skipped rather than asking
            // DriveInfo about it.
            string? root = Path.GetPathRoot(path);
            if (!string.IsNullOrEmpty(root))
            {
                var drive = new DriveInfo(root).DriveType;
                if (drive == DriveType.Removable)
                {
                    return "It runs from a removable drive, not from a folder where programs are installed.";
                }
                if (drive == DriveType.Network)
                {
                    return "It runs from a network location, not from a folder where programs are installed.";
                }
            }
        }
        catch (Exception e) when (e is ArgumentException or IOException)
        {
            // Drive types aren't worth guessing at
        }

        // Both the pattern and the known folder are tried: the pattern covers every user's
        // profile, while the known folder is only the current user's and may sit outside the
        // profile path.
        var profile = ProfileFolder.Match(path);
        string? downloads = KnownFolder(DownloadsFolder);
        if ((profile.Success && profile.Groups[1].Value.Equals("downloads", StringComparison.OrdinalIgnoreCase)) ||
            IsUnder(path, downloads))
        {
            return "It runs from a Downloads folder, so it was probably downloaded and run without being installed.";
        }

        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Any Downloads match has already returned, so a profile match that reaches here is always
        // a Desktop.
        if (profile.Success || IsUnder(path, desktop))
        {
            return "It runs from a Desktop, not from a folder where programs are installed.";
        }

        // C:\Users\Public\Downloads\x.exe matches the profile pattern above first, so it is
        // reported as a Downloads folder, not as Public.
        if (PublicFolder.IsMatch(path))
        {
            return "It runs from the Public folder, which every user of this PC can change.";
        }

        if (path.Contains(@"\$Recycle.Bin\", StringComparison.OrdinalIgnoreCase))
        {
            return "It runs from the Recycle Bin.";
        }

        return null;
    }

    /// <summary>
    /// Adding one separator makes C:\Users\me\Desktop match its own files but not
    /// C:\Users\me\Desktop2. A null or empty folder, one that couldn't be found, never matches.
    /// </summary>
    private static bool IsUnder(string path, string? folder)
    {
        return !string.IsNullOrEmpty(folder) && path.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>How recently the file was put in place, read from how it was created or changed.</summary>
    /// <remarks>
    /// Creation is checked first, then the last change.
    /// </remarks>
    private static string? Age(string path)
    {
        // Within the last hour, and not in the future.
        static bool IsRecent(TimeSpan age) => age >= TimeSpan.Zero && age < Recent;

        try
        {
            var info = new FileInfo(path);
            // A missing file gives no age warning rather than an error.
            if (!info.Exists)
            {
                return null;
            }

            var now = DateTime.UtcNow;
            // A creation time ahead of now gives a negative age, which IsRecent turns down, as it
            // does anything an hour old or more. Created at 10:00 and asked at 10:59 is 59
            // minutes, so it is recent.
            var created = now - info.CreationTimeUtc;
            if (IsRecent(created))
            {
                return $"The file was created {Ago(created)}.";
            }

            // Only reached when creation isn't recent, so a file both created and changed within
            // the hour is described by its creation.
            var changed = now - info.LastWriteTimeUtc;
            if (IsRecent(changed))
            {
                return $"The file was changed {Ago(changed)}.";
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // It went away or changed while this was being asked, which is fine.
        }

        return null;
    }

    /// <summary>How long ago, in words.</summary>
    private static string Ago(TimeSpan t)
    {
        if (t < TimeSpan.FromMinutes(1))
        {
            return "less than a minute ago";
        }
        // Minutes are cut down to whole ones: 1m59s reads "1 minute ago", 59m59s reads "59 minutes
        // ago".
        return t < TimeSpan.FromMinutes(2) ? "1 minute ago" : $"{(int)t.TotalMinutes} minutes ago";
    }

    /// <summary>A known folder's path, for where <c>Environment</c> doesn't cover it.</summary>
    /// <remarks>
    /// Downloads has no <c>Environment.SpecialFolder</c>.
    /// </remarks>
    private static string? KnownFolder(Guid id)
    {
        // p starts at zero so the free in finally does nothing when the call never set it.
        nint p = 0;
        try
        {
            // Zero means success; any other result gives null, so the Downloads check falls back
            // to the pattern alone.
            return SHGetKnownFolderPath(id, 0, 0, out p) == 0 ? Marshal.PtrToStringUni(p) : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            Marshal.FreeCoTaskMem(p);
        }
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
        uint dwFlags,
        nint hToken,
        out nint ppszPath);

    /// <summary>The known-folder id of Downloads, which <see cref="System.Environment.SpecialFolder"/> has no name for.</summary>
    private static readonly Guid DownloadsFolder = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>How long after a file is put in place that it is still treated as just arrived.</summary>
    private static readonly TimeSpan Recent = TimeSpan.FromHours(1);
}
