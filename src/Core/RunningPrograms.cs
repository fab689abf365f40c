using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace PacketHound.Core;

/// <summary>
/// Facts about running processes that the screens need.
/// </summary>
public static class RunningPrograms
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <param name="appPath">A program's path; <c>System</c> stands for Windows itself.</param>
    /// <remarks>
    /// Looks for processes by file name, then compares the full path of each. A process whose
    /// path can't be read counts as running.
    /// </remarks>
    public static bool IsRunning(string appPath)
    {
        if (appPath.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string normalized = FirewallManager.NormalizePath(appPath);
        // The name goes in without its extension and several processes may share it, so each one's
        // full path is compared.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(normalized)))
        {
            using (process)
            {
                // An unreadable path counts as a match, so a same-named process this one can't
                // open still makes the program count as running.
                if (ImagePath(process.Id) is not { } running ||
                    FirewallManager.PathEquals(FirewallManager.NormalizePath(running), normalized))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>The command line a process was started with, or <c>null</c> if it can't be read.</summary>
    public static string? CommandLine(int pid)
    {
        // The idle process and System have none.
        if (pid <= 4)
        {
            return null;
        }

        try
        {
            // pid is an int, so only digits go into the query.
            using var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}");
            using var results = searcher.Get();
            // Only the first non-blank command line is returned, trimmed; if there is none, the
            // result is null.
            return results.Cast<ManagementObject>()
                .Select(o => o["CommandLine"] as string)
                .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))?.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The full path of a process's executable, or <c>null</c> if it can't be read.</summary>
    private static string? ImagePath(int pid)
    {
        // Limited query access is enough to read the image name, and a zero handle means the
        // process couldn't be opened.
        nint handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == 0)
        {
            return null;
        }

        try
        {
            var name = new StringBuilder(1024);
            int size = name.Capacity;
            // size goes in as the buffer's capacity in characters and comes back as the length
            // written, which is where the string is cut.
            return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
