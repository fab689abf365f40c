using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PacketHound.Core;

/// <summary>
/// Decides which programs are part of Windows, so they can be grouped separately instead of
/// being mixed in with everything else on the PC.
///
/// This is the one place that decides whether a program "is Windows", and both the program
/// list and what happens to a new program consult it — so a program is never grouped one way
/// and firewalled another.
/// </summary>
public sealed class WindowsAppClassifier
{
    /// <summary>
    /// The trailing slash keeps IsUnder from matching sibling folders. For example,
    /// C:\Windows.old\a.exe would otherwise count as under C:\Windows.
    /// </summary>
    private static readonly string WinDir = WithSlash(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
    private static readonly string ProgramFiles = WithSlash(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
    private static readonly string ProgramFilesX86 = WithSlash(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
    private static readonly string ProgramData = WithSlash(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
    /// <summary>
    /// WindowsApps lies under Program Files. Classify tests it first, so Store packages never reach
    /// the Program Files rule.
    /// </summary>
    private static readonly string WindowsApps = ProgramFiles + "WindowsApps\\";

    /// <summary>
    /// Inside %WINDIR% but not part of Windows: driver staging, temp files, scheduled tasks,
    /// tracing, downloaded controls and installer caches.
    /// </summary>
    private static readonly string[] ExcludedUnderWindows =
    {
        WinDir + "System32\\DriverStore\\",
        WinDir + "Temp\\",
        WinDir + "Tasks\\",
        WinDir + "Tracing\\",
        WinDir + "Downloaded Program Files\\",
        WinDir + "Installer\\"
    };

    /// <summary>These sign as "Microsoft Windows", so only the owner tells them apart.</summary>
    // TrustedInstaller is the same account on every Windows install. LocalSystem, though, resolves
    // by its SID — a localised Windows names it differently and would be missing from a literal one.
    private static readonly SecurityIdentifier TrustedInstaller =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    /// <summary>
    /// Resolved from its well-known SID type, so it matches on every language of Windows.
    /// </summary>
    private static readonly SecurityIdentifier LocalSystem =
        new(WellKnownSidType.LocalSystemSid, null);

    /// <summary>Programs that run what they are given — one click here runs any program at all.</summary>
    public static readonly HashSet<string> ScriptingTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe", "powershell_ise.exe", "cmd.exe", "mshta.exe", "rundll32.exe",
        "regsvr32.exe", "certutil.exe", "bitsadmin.exe", "curl.exe", "wscript.exe", "cscript.exe",
        "msbuild.exe", "installutil.exe", "regasm.exe", "regsvcs.exe", "ftp.exe", "tftp.exe",
        "finger.exe", "wmic.exe", "msxsl.exe", "odbcconf.exe", "cmstp.exe", "hh.exe", "forfiles.exe",
        "scriptrunner.exe", "csc.exe", "vbc.exe", "jsc.exe", "msiexec.exe",
        // OpenSSH's client, installed by default inside System32. ssh.exe is the tunneling and
        // remote-exec tool most often abused as a LOLBin; scp.exe and sftp.exe ride the same code.
        "ssh.exe", "scp.exe", "sftp.exe"
    };

    /// <summary>
    /// Runtimes and shells that run whatever script they are handed — worth asking about for the
    /// same reason <see cref="ScriptingTools"/> are.
    /// </summary>
    private static readonly HashSet<string> Interpreters = new(StringComparer.OrdinalIgnoreCase)
    {
        "pwsh.exe", "python.exe", "pythonw.exe", "py.exe", "pyw.exe", "node.exe", "deno.exe",
        "bun.exe", "java.exe", "javaw.exe", "ruby.exe", "rubyw.exe", "perl.exe", "php.exe",
        // Shells and run-anything wrappers: the same argument as powershell.exe above, just
        // rarer. bash.exe through WSL, sh.exe and the host calls Git For Windows installs.
        // cmd.exe and curl.exe are already ScriptingTools.
        "bash.exe", "sh.exe", "wsl.exe",
        // One verb away from the code — `dotnet run`, `dotnet tool`, `dotnet exec` — so even
        // installed somewhere secure the question stays worth asking.
        "dotnet.exe"
    };

    public bool TreatMicrosoftStoreAppsAsWindows { get; set; } = true;
    public bool AskForScriptingTools { get; set; } = true;

    /// <summary>
    /// Keys ignore case, and false results are cached too. A file that was missing when first asked
    /// stays false, and changing either option above leaves cached answers unchanged until
    /// ClearCache.
    /// </summary>
    private readonly Dictionary<string, bool> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether this program runs what it is given, and is therefore worth asking about even
    /// somewhere normally secure (see <see cref="ScriptingTools"/> and <see cref="Interpreters"/>).
    /// </summary>
    public static bool ShowsCommandLine(string path)
    {
        // Only the file name counts. A python.exe in any folder matches.
        string name = Path.GetFileName(path);
        return ScriptingTools.Contains(name) || Interpreters.Contains(name);
    }

    public void ClearCache() => _cache.Clear();

    public bool IsWindowsComponent(string path)
    {
        // Keyed by the path string as given. Two spellings of one file, such as a short name, are
        // classified and cached separately.
        if (_cache.TryGetValue(path, out bool known)) return known;
        bool result = Classify(path);
        _cache[path] = result;   // caching both ways
        return result;
    }

    private bool Classify(string path)
    {
        // PID 4's module path is always "System" and always belongs to the kernel.
        if (path.Equals("System", StringComparison.OrdinalIgnoreCase)) return true;
        // Relative paths and missing files never count as Windows. Every check below reads the
        // file itself.
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path)) return false;

        // Programs that run whatever they are handed are worth asking about wherever they live.
        if (AskForScriptingTools && ShowsCommandLine(path)) return false;

        // Store packages are decided here alone, with no owner or signature check.
        if (IsUnder(path, WindowsApps))
            return TreatMicrosoftStoreAppsAsWindows && IsMicrosoftPackage(path);

        // Must be inside Windows's own folders and owned by the system.
        if (!IsWindowsLocation(path)) return false;
        // Only TrustedInstaller or LocalSystem pass. A file owned by Administrators or a user
        // fails here, even inside System32.
        if (!IsOwnedBySystem(path)) return false;

        // Last because it is the slowest check (it reads the PE and verifies an
        // Authenticode chain), and everything above eliminates most programs for free.
        string? signer = Signature.GetVerifiedSigner(path);
        // Signer names must match exactly, including case.
        return signer != null && WindowsSigners.Contains(signer);
    }

    private static readonly HashSet<string> WindowsSigners = new(StringComparer.Ordinal)
    {
        "Microsoft Windows", "Microsoft Windows Publisher", "Microsoft Corporation"
    };

    private static bool IsWindowsLocation(string path)
    {
        // The exclusions apply only inside %WINDIR%. A path under one of them is rejected
        // outright.
        if (IsUnder(path, WinDir))
            return !ExcludedUnderWindows.Any(x => IsUnder(path, x));

        foreach (string pf in new[] { ProgramFiles, ProgramFilesX86 })
        {
            if (!IsUnder(path, pf)) continue;
            // Only the first folder below Program Files counts, and it must start with "Windows"
            // plus a space. "Windows Defender" matches; "WindowsPowerShell" does not.
            string top = path[pf.Length..].Split('\\')[0];
            if (top.StartsWith("Windows ", StringComparison.OrdinalIgnoreCase)) return true;
        }

        return IsUnder(path, ProgramData + "Microsoft\\Windows Defender\\")
            || IsUnder(path, ProgramData + "Microsoft\\Windows Defender Advanced Threat Protection\\");
    }

    private static bool IsOwnedBySystem(string path)
    {
        try
        {
            var owner = new FileInfo(path).GetAccessControl(AccessControlSections.Owner)
                .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            // Any failure reading the owner, such as access denied, falls to the catch and counts
            // as not owned by the system.
            return owner is not null && (owner.Equals(TrustedInstaller) || owner.Equals(LocalSystem));
        }
        catch { return false; }
    }

    /// <summary>
    /// Microsoft's own Store packages carry one of its publisher IDs at the end of their folder name.
    /// </summary>
    private static bool IsMicrosoftPackage(string path)
    {
        // The package folder is the first one below WindowsApps. Only its suffix is compared.
        string folder = path[WindowsApps.Length..].Split('\\')[0];
        return folder.EndsWith("_8wekyb3d8bbwe", StringComparison.OrdinalIgnoreCase)
            || folder.EndsWith("_cw5n1h2txyewy", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is a plain prefix test. It is correct only because every folder passed in ends with a
    /// backslash.
    /// </summary>
    private static bool IsUnder(string path, string folder) => path.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
    private static string WithSlash(string p) => p.EndsWith('\\') ? p : p + '\\';
}
