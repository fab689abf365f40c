namespace PacketHound.Core;

/// <summary>
/// One rule on the Rules screen, whether it's ours or a signed copy.
///
/// Exactly one of <see cref="Rule"/> and <see cref="SignedCopy"/> is set. The rest of the
/// columns read the same for both - which is the whole point of the screen.
/// </summary>
public sealed class RuleRow
{
    public FirewallRuleInfo? Rule { get; init; }
    public SignedCopyRule? SignedCopy { get; init; }

    /// <summary>Whether the program is still on this PC.</summary>
    public ProgramState Program { get; init; }
    /// <summary>
    /// Only Missing: an unplugged drive or an unknown state doesn't raise NeedsAttention.
    /// </summary>
    public bool IsMissing => Program == ProgramState.Missing;

    /// <summary>Set when the program's file is still there but isn't the one the rule was made for.</summary>
    public SignatureChange? SignatureChange { get; init; }

    /// <summary>
    /// Whether the rule needs a look: its program is gone, or it has changed on disk.
    /// </summary>
    public bool NeedsAttention => IsMissing || SignatureChange != null;

    public bool IsWindowsAuto => Rule?.IsWindowsAuto == true;

    /// <summary>
    /// The null-forgiving reads rely on exactly one of Rule and SignedCopy being set; a row with
    /// neither throws here.
    /// </summary>
    public string Name => Rule?.Name ?? "signed:" + SignedCopy!.Key;

    public string AppName => Rule?.DisplayName ?? SignedCopy!.DisplayName;

    public string Path => Rule?.ApplicationName
        ?? $"Any copy of {SignedCopy!.FileName} ({SignedCopy.Signer})";

    public bool IsAllow => Rule?.Allow ?? SignedCopy!.Allow;
    public string Action => IsAllow ? "Allow" : "Block";

    /// <summary>
    /// SignedCopy is tested first, so Rule is only dereferenced when it is set.
    /// </summary>
    public string Kind => SignedCopy != null ? "Installer / updater"
        : Rule!.IsWindowsAuto ? "Windows (automatic)" : "Your decision";

    /// <summary>
    /// Why editing this rule can't be offered here, or null when it can.
    ///
    /// Something set outside the app - a port limit, a service, an address - is not
    /// ours to rewrite. A missing program's rule has nothing left to apply to.
    /// </summary>
    public string? CannotEditReason => SignedCopy != null
        ? "Installer and updater rules can only be switched between Allow and Block."
        : IsMissing
            ? "This program is no longer on this PC, so the rule does nothing."
            : Rule!.HasOtherConditions
                ? "This rule only covers some connections (port ranges, services or addresses set outside PacketHound), which PacketHound can't edit."
                : null;

    /// <summary>
    /// Derived from the reason, so the two can never disagree.
    /// </summary>
    public bool CanEdit => CannotEditReason == null;

    /// <summary>What the rule covers.</summary>
    public string AppliesTo => Rule == null ? "Any connection"
        : Rule.HasOtherConditions && !Rule.IsLimited ? "Some connections" : Rule.ScopeLabel;

    public DateTime? CreatedDate => Rule != null ? Rule.Created : SignedCopy!.Created;

    /// <summary>"When was this decision made" is the question the list has to answer, not when Windows heard about it.</summary>
    public string Created => CreatedDate?.ToString("g") ?? "";

    /// <summary>
    /// The first match wins: missing or unavailable programs hide a signature change, which in turn
    /// hides disabled, temporary and expiry states. Signed copies always show nothing.
    /// </summary>
    public string State => Rule == null ? ""
        : IsMissing ? "Program not found"
        : Program == ProgramState.DriveUnavailable ? "Drive not connected"
        : SignatureChange is { } change ? change.StateText
        : !Rule.Enabled ? "Disabled"
        : Rule.IsTemporary ? "Until app quits"
        : Rule.Expires is { } expires ? "Until " + TimeText.When(expires) : "";

    /// <summary>
    /// Missing and unavailable programs take precedence over a signature change; the signed-copy
    /// tip only shows when neither applies.
    /// </summary>
    public string? StateTip => Program switch
    {
        ProgramState.Missing => "This program is no longer on this PC, so the rule does nothing. Use “Remove missing” to delete it.",
        ProgramState.DriveUnavailable => "The drive this program is on isn't connected right now.",
        _ when SignatureChange is { } change =>
            change.Explanation + " If you didn't expect this program to change, block it. "
            + "If it's an update you trust, select the rule and click “Accept new signature”.",
        _ when SignedCopy != null => "This installer or updater runs from a new temporary folder each time. "
            + "Your answer applies to every copy in a temporary folder with the same file name and a valid "
            + "signature from the same publisher.",
        _ => null
    };
}
