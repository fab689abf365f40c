/*
 * Turns NT device paths into Win32 drive-letter or UNC paths and corrects their casing against the
 * file system. A cached map from each logical drive's device target to its drive name is built
 * with QueryDosDevice and kept in _map under the Gate lock. ToWin32Path looks up the longest path
 * by prefix, rebuilds the map once on a miss, and passes any mapped result through ActualCase.
 * ActualCase opens the file and asks Windows for its final path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PacketHound.Core
{
    public static class DevicePaths
    {
        /// <summary>
        /// Serializes every read and rebuild of _map.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Maps a device target to a drive name without its backslash, such as "C:". It is replaced
        /// as a whole by RefreshLocked and never changed in place.
        /// </summary>
        private static Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase);

        public static string ToWin32Path(string devicePath)
        {
            if (devicePath.Equals("System", StringComparison.OrdinalIgnoreCase))
            {
                return "System";
            }
            if (!devicePath.StartsWith(@"\device\", StringComparison.OrdinalIgnoreCase))
            {
                return devicePath;
            }

            const string mup = @"\device\mup\";
            if (devicePath.StartsWith(mup, StringComparison.OrdinalIgnoreCase))
            {
                // For example, \device\mup\server\share\a.txt becomes \\server\share\a.txt. The
                // result is returned without a case correction.
                return @"\\" + devicePath[mup.Length..];
            }

            string? win32 = TryMap(devicePath);
            if (win32 is null)
            {
                // A miss can mean a drive was mounted after the map was built, so the map is
                // rebuilt once and the lookup retried. A path that still has no match is returned
                // unchanged.
                Refresh();
                win32 = TryMap(devicePath);
            }

            return win32 is null ? devicePath : ActualCase(win32);
        }

        private static string? TryMap(string devicePath)
        {
            lock (Gate)
            {
                // An empty map counts as not yet built. If no drive resolves, the map is rebuilt
                // again on every call.
                if (_map.Count == 0)
                {
                    RefreshLocked();
                }
                foreach (var (device, drive) in _map)
                {
                    // The following backslash check keeps \Device\HarddiskVolume1 from matching
                    // \Device\HarddiskVolume10\x. A path equal to the device itself fails the
                    // length test. For example, a map of "\Device\HarddiskVolume3" to "C:" turns
                    // "\Device\HarddiskVolume3\Windows\a.exe" into "C:\Windows\a.exe".
                    if (devicePath.Length > device.Length
                        && devicePath.StartsWith(device, StringComparison.OrdinalIgnoreCase)
                        && devicePath[device.Length] == '\\')
                    {
                        return drive + devicePath[device.Length..];
                    }
                }
            }
            return null;
        }

        private static void Refresh()
        {
            lock (Gate)
            {
                RefreshLocked();
            }
        }

        private static void RefreshLocked()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder(1024);
            foreach (string drive in Environment.GetLogicalDrives())
            {
                // QueryDosDevice takes the drive name without a trailing backslash, such as "C:".
                string name = drive.TrimEnd('\\');
                sb.Clear();
                // A nonzero return means success. The StringBuilder reads up to the first null, so
                // only the first target is kept.
                if (QueryDosDevice(name, sb, sb.Capacity) != 0)
                {
                    // If two drives share a target, the later drive wins.
                    map[sb.ToString()] = name;
                }
            }
            _map = map;
        }

        public static string ActualCase(string path)
        {
            try
            {
                // Zero access and backup semantics let the call open directories and files without
                // read rights. Sharing every mode avoids clashing with other open handles.
                using var handle = CreateFile(
                    path, 0, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete,
                    IntPtr.Zero, System.IO.FileMode.Open, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    return path;
                }

                var sb = new StringBuilder(1024);
                uint length = GetFinalPathNameByHandle(handle, sb, (uint)sb.Capacity, 0);
                // A zero result means failure. A result at or above the capacity means the buffer
                // was too small, so the input path is kept.
                if (length == 0 || length >= sb.Capacity)
                {
                    return path;
                }

                string real = sb.ToString();
                if (real.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
                {
                    // For example, \\?\UNC\server\share\f becomes \\server\share\f, and this
                    // result skips the case comparison below.
                    return @"\\" + real[8..];
                }
                if (real.StartsWith(@"\\?\", StringComparison.Ordinal))
                {
                    real = real[4..];
                }
                // The resolved string is used only when it differs from the input by case alone.
                // If a link resolves somewhere else, the input path is kept.
                return string.Equals(real, path, StringComparison.OrdinalIgnoreCase) ? real : path;
            }
            catch
            {
                // Any failure falls back to the input path.
                return path;
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string fileName, uint desiredAccess, System.IO.FileShare shareMode, IntPtr securityAttributes,
            System.IO.FileMode creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle hFile, StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);
    }
}
