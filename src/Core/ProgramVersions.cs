using System.IO;
using System.Text.RegularExpressions;

namespace PacketHound.Core;

/// <param name="StillExists">Whether the older copy is still on disk.</param>
public sealed record PreviousVersion(string Path, IReadOnlyList<FirewallRuleInfo> Rules, bool StillExists)
{
    public string FolderName => System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(Path) ?? Path);

    /// <summary>Typically the same for every one of a program's rules, so any that name one will do.</summary>
    public string? Signer => Rules.Select(r => r.Signer).FirstOrDefault(s => s != null);
}

public static class ProgramVersions
{
    /// <summary>
    /// Any segment containing digits, a dot and digits, such as "1.2" or "app-10.4.1".
    /// </summary>
    private static readonly Regex VersionFolder = new(@"\d+\.\d+", RegexOptions.CultureInvariant);

    /// <summary>
    /// C:\Apps\Tool\1.2.3\tool.exe gives c:\apps\tool\*\tool.exe. The file name is never folded,
    /// and null means no folder looked like a version.
    /// </summary>
    public static string? Key(string path)
    {
        var parts = path.Split('\\');
        var folded = false;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (VersionFolder.IsMatch(parts[i]))
            {
                parts[i] = "*";
                folded = true;
            }
        }
        return folded ? string.Join('\\', parts).ToLowerInvariant() : null;
    }

    /// <summary>
    /// The most recent of this program's other versions, when there is one and when it left
    /// rules behind - otherwise null, which is what makes the button disappear.
    ///
    /// Only our own rules that can be copied as they stand.
    /// </summary>
    public static PreviousVersion? Find(RuleSnapshot rules, string path)
    {
        var key = Key(path);
        if (key == null)
        {
            return null;
        }

        // The program's own path is excluded, since its key always matches.
        return rules.Programs
            .Where(p => !FirewallManager.PathEquals(p.Key, path) && Key(p.Key) == key)
            .Select(p => (Path: p.Key, Copyable: p.Value.Where(IsCopyable).ToList()))
            .Where(p => p.Copyable.Count > 0)
            .OrderByDescending(p => p.Copyable.Max(r => r.Created ?? DateTime.MinValue))
            .Select(p => new PreviousVersion(p.Path, p.Copyable, File.Exists(p.Path)))
            .FirstOrDefault();
    }

    private static bool IsCopyable(FirewallRuleInfo r) =>
        r.IsPacketHound && !r.IsWindowsAuto && r.Enabled && !r.IsTemporary && r.Expires == null && !r.HasOtherConditions;
}
