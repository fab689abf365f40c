namespace PacketHound.Core;

/// <summary>
/// Every rule PacketHound has made — what <see cref="Load"/> gets back for
/// <see cref="Save"/>.
/// </summary>
public sealed class RuleBackup
{
    /// <summary>How a backup is marked, so a random file isn't accepted as one.</summary>
    private const string FormatName = "PacketHound rules";

    /// <summary>
    /// Shared by <see cref="Save"/> and <see cref="Load"/>, which have to agree or a backup
    /// won't read back.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Must equal FormatName, or Load refuses the file. A file without this property reads as null
    /// and is refused too.
    /// </summary>
    public string? Format { get; set; }
    /// <summary>
    /// A file without a version reads as 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public string? AppVersion { get; set; }
    public DateTime Created { get; set; }

    // Empty rather than null for a new backup; Load still checks, since a file can hold null.
    public List<SavedRule> Rules { get; set; } = [];
    public List<SignedCopyRule> InstallerRules { get; set; } = [];

    /// <summary>Every rule PacketHound made, by either screen, as they are now.</summary>
    public static RuleBackup FromCurrent(IEnumerable<SignedCopyRule> installerRules) => new()
    {
        Format = FormatName,
        AppVersion = UpdateService.CurrentVersion.ToString(),
        Created = DateTime.Now,
        Rules = FirewallManager.GetRulesForBackup(),
        InstallerRules = installerRules.ToList()
    };

    /// <summary>
    /// Replaces the whole file. It must use the same options that Load reads with.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(this, Json));

    /// <summary>
    /// Whatever the file holds, once it has been checked to be a backup this build can restore.
    /// </summary>
    /// <remarks>
    /// Refuses a file that isn't a backup, one made by a newer version, and one whose rules are incomplete.
    /// </remarks>
    public static RuleBackup Load(string path)
    {
        // A file that isn't JSON of the right shape is not a backup.
        RuleBackup? backup;
        try
        {
            // Reads "null" as a null backup. Only JSON errors are caught here; a missing or
            // unreadable file throws its own IOException.
            backup = System.Text.Json.JsonSerializer.Deserialize<RuleBackup>(File.ReadAllText(path), Json);
        }
        catch (System.Text.Json.JsonException)
        {
            backup = null;
        }

        // The mark first, because a file that fails it should be refused as such — not
        // reported as "damaged".
        if (backup?.Format != FormatName)
        {
            throw new InvalidDataException("This file isn't a PacketHound rules backup.");
        }

        // A version newer than this build's: the file is sound, but made by a build that knows more.
        if (backup.Version > 1)
        {
            // Only a greater number is refused; 0 or a negative number is read as this version.
            throw new InvalidDataException(
                "This backup was made by a newer version of PacketHound. Update PacketHound to restore it.");
        }

        // JSON can leave these non-nullable properties null when they are missing or written as
        // null. Checking here lets later code rely on them.
        if (backup.Rules is null || backup.InstallerRules is null ||
            backup.Rules.Any(r => r is null || r.Name is null || r.Description is null ||
                                  r.Application is null || r.Group is null) ||
            backup.InstallerRules.Any(r => r is null || r.FileName is null || r.Signer is null || r.DisplayName is null))
        {
            throw new InvalidDataException("This backup is damaged: some of its rules are incomplete.");
        }

        return backup;
    }
}
