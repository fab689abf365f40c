using System.IO;
using System.Text.RegularExpressions;

namespace PacketHound.Core;

/// <summary>Folders where a program has no business living. A program running out of one is the
/// same file, to Windows, as one that has always been there.</summary>
public static class TempFolders
{
    static readonly string WinDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Each root ends in a backslash, so a sibling such as Temp2 fails the prefix test.
    /// </summary>
    static readonly string[] Roots =
    [
        Path.Combine(WinDir, "Temp") + '\\',
        Path.Combine(WinDir, "SystemTemp") + '\\',
        Path.GetTempPath(),
    ];

    static readonly Regex UserTemp = new(@"^[a-z]:\\Users\\[^\\]+\\AppData\\Local\\Temp\\", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool Contains(string path)
    {
        foreach (var root in Roots)
            if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
        // GetTempPath covers only the current user, so other profiles' temp folders are matched by
        // pattern.
        return UserTemp.IsMatch(path);
    }

    /// <summary>Every folder above that exists on this machine, including each user's own temp folder.</summary>
    public static List<string> Existing()
    {
        var all = new List<string>(Roots);
        try
        {
            // Trimming first makes GetDirectoryName return the folder holding all profiles.
            var users = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\'));
            if (users != null)
                foreach (var profile in Directory.EnumerateDirectories(users))
                    all.Add(WithSlash(Path.Combine(profile, @"AppData\Local\Temp")));
        }
        catch (Exception ex)
        {
            Log.Error("Could not list user profiles", ex);
        }
        // The current user's temp folder appears twice, once per source, in identical
        // slash-terminated form.
        return all.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    static string WithSlash(string path) => path.EndsWith('\\') ? path : path + '\\';
}
