using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace PacketHound.UI;

/// <summary>
/// Windows' own sign-in prompt for the person signed in, so that undoing PacketHound's protection
/// takes their password and not just an unlocked session.
/// </summary>
public static class ConfirmIdentity
{
    private const int ERROR_CANCELLED = 1223;
    private const int ERROR_LOGON_FAILURE = 1326;
    /// <summary>
    /// The prompt offers only the account of the person signed in.
    /// </summary>
    private const uint CREDUIWIN_ENUMERATE_CURRENT_USER = 0x200;
    private const uint CRED_PACK_PROTECTED_CREDENTIALS = 0x1;
    private const int LOGON32_LOGON_INTERACTIVE = 2;
    private const int LOGON32_PROVIDER_DEFAULT = 0;

    /// <summary>True once the password is right, false when the person cancels; a wrong password asks again. Throws when Windows can't ask.</summary>
    public static bool Ask(Window owner, string message)
    {
        var info = new CREDUI_INFO
        {
            cbSize = Marshal.SizeOf<CREDUI_INFO>(),
            hwndParent = new WindowInteropHelper(owner).Handle,
            pszMessageText = message,
            pszCaptionText = "PacketHound",
        };
        // Zero on the first round; after a failed check the prompt is told the sign-in failed so
        // it can say so.
        var error = 0;
        while (true)
        {
            uint package = 0;
            var save = false;
            var result = CredUIPromptForWindowsCredentials(ref info, error, ref package, IntPtr.Zero, 0,
                out var buffer, out var size, ref save, CREDUIWIN_ENUMERATE_CURRENT_USER);
            if (result == ERROR_CANCELLED) return false;
            if (result != 0) throw new Win32Exception(result);
            try
            {
                // CheckPassword may throw; the finally still clears and frees the buffer.
                if (CheckPassword(buffer, size)) return true;
            }
            finally
            {
                // Zero the buffer before freeing it, so the password does not stay in freed
                // memory.
                Marshal.Copy(new byte[size], 0, buffer, (int)size);
                Marshal.FreeCoTaskMem(buffer);
            }
            // There is no limit on attempts: it asks until the password is right or the person
            // cancels.
            error = ERROR_LOGON_FAILURE;
        }
    }

    private static bool CheckPassword(IntPtr buffer, uint size)
    {
        // Sizes are in characters. Each is passed as the capacity and updated by the call.
        int userLength = 514, domainLength = 256, passwordLength = 256;
        var user = new StringBuilder(userLength);
        var domain = new StringBuilder(domainLength);
        var password = new StringBuilder(passwordLength);
        // Run elevated, the prompt hands the password back protected; this flag unprotects it.
        if (!CredUnPackAuthenticationBuffer(CRED_PACK_PROTECTED_CREDENTIALS, buffer, size, user, ref userLength, domain, ref domainLength, password, ref passwordLength))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        // The prompt names the account as DOMAIN\user; LogonUser wants the two apart.
        var name = user.ToString();
        var where = domain.ToString();
        if (where.Length == 0 && name.IndexOf('\\') is var slash and > 0)
        {
            where = name[..slash];
            name = name[(slash + 1)..];
        }
        // Any failure to sign in, not only a wrong password, returns false and so leads to another
        // prompt.
        if (!LogonUser(name, where.Length == 0 ? null : where, password.ToString(), LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out var token))
        {
            return false;
        }
        using var identity = new WindowsIdentity(token);
        CloseHandle(token);
        // Someone else's password proves nothing about the person at this session.
        using var current = WindowsIdentity.GetCurrent();
        // Compares the two accounts' SIDs.
        return identity.User == current.User;
    }

    /// <summary>
    /// Field order and layout must match the Win32 CREDUI_INFO, and cbSize is taken from this
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDUI_INFO
    {
        public int cbSize;
        public IntPtr hwndParent;
        public string pszMessageText;
        public string pszCaptionText;
        public IntPtr hbmBanner;
    }

    [DllImport("credui.dll", CharSet = CharSet.Unicode)]
    private static extern int CredUIPromptForWindowsCredentials(ref CREDUI_INFO uiInfo, int authError, ref uint authPackage,
        IntPtr inAuthBuffer, uint inAuthBufferSize, out IntPtr outAuthBuffer, out uint outAuthBufferSize, ref bool save, uint flags);

    [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredUnPackAuthenticationBuffer(uint flags, IntPtr authBuffer, uint authBufferSize,
        StringBuilder userName, ref int maxUserName, StringBuilder domainName, ref int maxDomainName, StringBuilder password, ref int maxPassword);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(string user, string? domain, string password, int logonType, int logonProvider, out IntPtr token);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
