using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PacketHound.Core;

/// <summary>
/// The audit setting that makes Windows log each connection its firewall blocks (the subcategory
/// Filtering Platform Connection), which is what <see cref="ConnectionMonitor"/> reads. Only its
/// failure half is ever changed; whatever the success half was stays.
/// </summary>
public static class AuditPolicy
{
    private static readonly Guid FilteringPlatformConnection = new("0CCE9226-69AE-11D9-BED3-505054503030");

    private const uint Success = 0x1;
    private const uint Failure = 0x2;
    private const uint None = 0x4;

    /// <summary>Whether blocked connections are audited now; null when Windows won't say.</summary>
    public static bool? IsFailureAuditingEnabled()
    {
        try
        {
            return (Query() & Failure) != 0;
        }
        catch (Exception ex)
        {
            Log.Error("Could not read the audit policy", ex);
            return null;
        }
    }

    public static void SetFailureAuditing(bool enabled)
    {
        var auditing = (Query() & Success) | (enabled ? Failure : 0);
        var policy = new AUDIT_POLICY_INFORMATION
        {
            AuditSubCategoryGuid = FilteringPlatformConnection,
            // Nothing at all has to be said as "none": 0 would mean "leave it as it is".
            AuditingInformation = auditing == 0 ? None : auditing,
        };
        if (!AuditSetSystemPolicy(new[] { policy }, 1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        Log.Info($"Failure auditing of blocked connections turned {(enabled ? "on" : "off")}");
    }

    private static uint Query()
    {
        EnableSecurityPrivilege();
        var guid = FilteringPlatformConnection;
        if (!AuditQuerySystemPolicy(ref guid, 1, out var buffer)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            return Marshal.PtrToStructure<AUDIT_POLICY_INFORMATION>(buffer).AuditingInformation;
        }
        finally
        {
            AuditFree(buffer);
        }
    }

    /// <summary>Reading or changing the audit policy needs the security privilege switched on, which an administrator has but starts with off.</summary>
    private static void EnableSecurityPrivilege()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if (!LookupPrivilegeValue(null, "SeSecurityPrivilege", out var luid)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            if (!AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            CloseHandle(token);
        }
    }

    private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
    private const uint TOKEN_QUERY = 0x8;
    private const uint SE_PRIVILEGE_ENABLED = 0x2;

    [StructLayout(LayoutKind.Sequential)]
    private struct AUDIT_POLICY_INFORMATION
    {
        public Guid AuditSubCategoryGuid;
        public uint AuditingInformation;
        public Guid AuditCategoryGuid;
    }

    // Pack 4: the LUID is two 32-bit halves, so it follows the count with no gap.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool AuditQuerySystemPolicy(ref Guid pSubCategoryGuids, uint dwPolicyCount, out IntPtr ppAuditPolicy);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool AuditSetSystemPolicy(AUDIT_POLICY_INFORMATION[] pAuditPolicy, uint dwPolicyCount);

    [DllImport("advapi32.dll")]
    private static extern void AuditFree(IntPtr buffer);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, uint length, IntPtr previous, IntPtr returnLength);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
