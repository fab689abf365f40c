using System.IO;

namespace PacketHound.Core;

/// <summary>Whether a program's file still exists, for the Rules screen.</summary>
public static class ProgramPresence
{
    /// <summary>
    /// Order matters: the shape checks and the network checks come before any file access, so a
    /// share or network drive is never probed.
    /// </summary>
    public static ProgramState Check(string path)
    {
        // "System" is the kernel - nothing a user ever roots out.
        if (path.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            return ProgramState.Present;
        }
        try
        {
            // Not absolute: a shortened condition like ".exe", or some other rule path shape.
            if (!Path.IsPathFullyQualified(path))
            {
                return ProgramState.Unknown;
            }
            // A UNC share: nothing can be said about the file without reaching the share,
            // so it stays unknown rather than being reported missing or unavailable.
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return ProgramState.Unknown;
            }
            // A network drive: unknown, not gone - a network path that can't be read yet
            // must not be reported as a missing program.
            var root = Path.GetPathRoot(path)!;
            if (new DriveInfo(root).DriveType == DriveType.Network)
            {
                return ProgramState.Unknown;
            }
            if (File.Exists(path))
            {
                return ProgramState.Present;
            }
            // A missing root means the drive isn't attached, which is reported apart from a
            // missing program.
            if (!Directory.Exists(root))
            {
                return ProgramState.DriveUnavailable;
            }

            // The folder can have been removed as well as the file: walk up to the
            // nearest folder that still exists and look for the missing entry there.
            var full = path.TrimEnd('\\');
            var folder = Path.GetDirectoryName(full);
            while (folder != null && !Directory.Exists(folder))
            {
                full = folder;
                folder = Path.GetDirectoryName(folder);
            }
            if (folder == null)
            {
                return ProgramState.Unknown;
            }
            var name = Path.GetFileName(full);
            // An entry the Exists checks couldn't see but the listing can still counts as present;
            // only a name absent from its nearest existing folder is missing.
            return Directory.EnumerateFileSystemEntries(folder, name).Any()
                ? ProgramState.Present
                : ProgramState.Missing;
        }
        catch
        {
            // Unreadable is not the same as missing.
            return ProgramState.Unknown;
        }
    }
}
