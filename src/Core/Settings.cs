namespace PacketHound.Core;

/// <summary>
/// A permanent decision about a signed copy of a program saved inside a
/// temporary folder. Save the same copy again and the decision applies,
/// because its name and signer already have an answer. Change it and the
/// name no longer matches, which is what stops an attacker swapping the
/// contents out from under a name that was trusted. The same file saved under
/// another name, or to a permanent folder, is asked about afresh.
///
/// DisplayName is for people reading the list. The name the file is saved as
/// and the signer are what the rule rests on.
/// </summary>
public sealed class SignedCopyRule
{
    /// <summary>
    /// With Signer, this forms Key. For example, "Setup.EXE" and "A B" give "setup.exe|a b".
    /// </summary>
    public string FileName { get; set; } = "";
    public string Signer { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Allow { get; set; }
    public DateTime Created { get; set; }

    /// <summary>
    /// The rule's identity apart from its direction: the key for "replace if
    /// exists". Computed rather than stored so it cannot drift out of step
    /// with its two fields.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Key => (FileName + "|" + Signer).ToLowerInvariant();

    /// <summary>
    /// A temporary-folder path, its file name and the attested signer decide
    /// it, and nothing looser.
    ///
    /// Never a hash and never just a name in isolation. A signature proves who
    /// made a file, not which safe file it is: any old signed build carries the
    /// same signer with a different hash, so trusting on the signer alone lets
    /// an attacker swap the file out from under a name that was trusted. The
    /// name is the extra condition that stops that.
    /// </summary>
    public bool Matches(string path, string signer)
    {
        // A null signer, or a path outside the temporary folders, never matches. The file name is
        // compared ignoring case, but the signer must match exactly.
        if (signer == null || !TempFolders.Contains(path)) return false;
        return string.Equals(System.IO.Path.GetFileName(path), FileName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(signer, Signer, StringComparison.Ordinal);
    }
}

/// <summary>
/// A saved window rectangle. Persisted as four numbers so a multi-monitor
/// desktop with monitors to the left of x=0 keeps its negative coordinates.
/// </summary>
public sealed record WindowPlacement(double Left, double Top, double Width, double Height, bool Maximized);

/// <summary>
/// One remembered grid sort: which column (by member path) and direction.
/// </summary>
public sealed record SortSetting(string Member, bool Descending);

/// <summary>
/// Settings kept in a file under the machine's program data rather than under
/// one user's HKCU, since what they govern (the firewall's defaults, its
/// rules) belongs to the machine.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// Where the settings, the log and the activity list are kept.
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PacketHound");

    /// <summary>
    /// Lives inside DataDirectory, so it picks up the inheritable entries SecureDataDirectory sets
    /// there.
    /// </summary>
    static string FilePath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>
    /// Writes the protection with an explicit owner and an explicit ACL, so
    /// the protected directory cannot inherit either of them from its parent.
    ///
    /// The owner is the Administrators group rather than LocalSystem: an
    /// administrator can always repair the file by taking ownership, while
    /// LocalSystem ownership would be something only another LocalSystem
    /// process could undo. Administrators get Full Control as well, kept
    /// explicit so that it does not depend on a quirk of owner semantics.
    /// BuiltinUsers gets read/execute and nothing else: they can see settings
    /// and logs, and cannot rewrite protected behaviour by editing those
    /// files directly.
    /// </summary>
    public static void SecureDataDirectory()
    {
        // A fresh descriptor holds only the entries added below. Nothing is carried over from the
        // directory's current ACL.
        var security = new System.Security.AccessControl.DirectorySecurity();
        void Allow(System.Security.Principal.WellKnownSidType who,
            System.Security.AccessControl.FileSystemRights rights)
        {
            // Container and object inheritance with no propagation limits means each entry covers
            // the directory, its subfolders and their files.
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(who, null), rights,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit
                | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        }

        // Protecting without preserving drops every inherited entry, so the three rules below are
        // the whole ACL.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Writing an owner needs administrator rights, so SetAccessControl or Create throws when
        // this is not run elevated.
        security.SetOwner(new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null));

        Allow(System.Security.Principal.WellKnownSidType.LocalSystemSid,
            System.Security.AccessControl.FileSystemRights.FullControl);
        Allow(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
            System.Security.AccessControl.FileSystemRights.FullControl);
        Allow(System.Security.Principal.WellKnownSidType.BuiltinUsersSid,
            System.Security.AccessControl.FileSystemRights.ReadAndExecute);

        // An existing directory gets the rules set on it; a new one is
        // created with them.
        var directory = new DirectoryInfo(DataDirectory);
        // Files already inside pick up the new inheritable entries. Any explicit entries they
        // carry stay as they are.
        if (directory.Exists)
        {
            directory.SetAccessControl(security);
        }
        else
        {
            directory.Create(security);
        }
    }

    public static Settings Load()
    {
        try
        {
            // A missing file gives defaults without a log entry. A file holding JSON null also
            // gives defaults.
            if (File.Exists(FilePath))
                return System.Text.Json.JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex)
        {
            // Any read or parse failure falls back to defaults so startup goes on. The next Save
            // then replaces the unreadable file.
            Log.Error("Could not read settings, using defaults", ex);
        }
        return new();
    }

    public void Save()
    {
        // A directory created here inherits from its parent, not the ACL from SecureDataDirectory.
        Directory.CreateDirectory(DataDirectory);
        // Written beside the real file and moved over it, so an interrupted write leaves the
        // previous settings.json whole.
        var temp = FilePath + ".tmp";
        // Clears a leftover from an earlier interrupted save. Deleting a missing file does not
        // throw.
        File.Delete(temp);
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(this,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // overwrite replaces the existing file in one step, so Load sees either the old settings
        // or the new.
        File.Move(temp, FilePath, overwrite: true);
    }

    public bool FirstRunCompleted { get; set; } = false;
    /// <summary>
    /// Whether PacketHound is currently protecting this PC.
    /// </summary>
    public bool ProtectionEnabled { get; set; }

    /// <summary>
    /// Microsoft Store apps are treated as Windows's own software rather than
    /// lumped in with everyone else. They are packaged by Microsoft, updated
    /// out of the Microsoft Store, and signed by Microsoft Corporation, so
    /// they look like vendor software by every test this would otherwise use.
    /// On by default; turn it off if the broadening is not wanted.
    /// </summary>
    public bool TreatMicrosoftStoreAppsAsWindows { get; set; } = true;

    public PromptDuration DefaultPromptDuration { get; set; }
    public PromptDuration LastPromptDuration { get; set; }

    /// <summary>
    /// The outbound setting each firewall profile had before
    /// PacketHound first changed it, keyed by the profile's number. The value
    /// is the NET_FW_ACTION number, so rule actions already on disk
    /// round-trip through it without remapping.
    /// </summary>
    public Dictionary<int, int> OriginalOutboundActions { get; set; }
    /// <summary>
    /// Whether the failure-side audit policy was enabled when PacketHound
    /// turned it on, so this knows whether turning protection off should
    /// switch it back off. Null until protection has recorded the original.
    /// </summary>
    public bool? AuditFailureWasEnabled { get; set; }
    public int ActivityKeepDays { get; set; } = 1;
    public int SnoozeMinutes { get; set; } = 10;
    /// <summary>
    /// Which colours the window uses. Saved so a choice survives a restart
    /// instead of reverting to Windows's setting.
    /// </summary>
    public ThemeChoice Theme { get; set; }
    /// <summary>
    /// Whether to check PacketHound's website for a newer release now and then. Off stops
    /// the checks for good.
    /// </summary>
    public bool CheckForUpdates { get; set; } = true;
    /// <summary>
    /// When a check last ran, so the next start can wait before asking again
    /// instead of checking on every launch.
    /// </summary>
    public DateTime? LastUpdateCheckUtc { get; set; }
    /// <summary>
    /// The version a "found one" notice has been shown for, so a release you
    /// spotted and closed does not keep announcing itself on every launch.
    /// </summary>
    public string? AnnouncedVersion { get; set; }
    /// <summary>
    /// The window's last place, kept between sessions so it comes back where
    /// it was left. Null when never opened.
    /// </summary>
    public WindowPlacement? MainWindowPlacement { get; set; }
    /// <summary>
    /// The last column sort and direction each grid had, keyed by grid name.
    /// Stored as the bound member's path.
    /// </summary>
    public Dictionary<string, SortSetting> GridSorts { get; set; } = new();
    /// <summary>
    /// Default-deny turned off for a while rather than for good: when
    /// protection comes back on by itself. Null is not paused.
    /// </summary>
    public DateTime? PausedUntil { get; set; }
    /// <summary>
    /// Whether Microsoft's own scripting tools are asked about where they are
    /// found somewhere new.
    ///
    /// On, the question is asked. Off, nothing is asked and straightforward
    /// programs run as they always did.
    /// </summary>
    public bool AskForScriptingTools { get; set; } = true;

    /// <summary>
    /// The standing decisions for saved signed copies (see
    /// <see cref="SignedCopyRule"/>). Empty until something is saved. Each
    /// carries its own direction.
    /// </summary>
    public List<SignedCopyRule> SignedCopyRules { get; set; } = new();
}
