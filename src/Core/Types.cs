using System.Text.Json.Serialization;

namespace PacketHound.Core;

public enum RuleScope
{
    Address,
    Host,
    Domain
}

/// <summary>
/// Whether a rule's program is still on this PC, as <see cref="ProgramPresence"/> finds it.
/// </summary>
public enum ProgramState
{
    /// <summary>Its file is there.</summary>
    Present,
    /// <summary>Its file is gone.</summary>
    Missing,
    /// <summary>The program lives on a removable or network drive that is not available.</summary>
    DriveUnavailable,
    /// <summary>Couldn't tell. The next check settles it.</summary>
    Unknown
}

/// <summary>What the person chose at a prompt.</summary>
public enum PromptDecision
{
    Later,
    Allow,
    Block,
    Dismiss,
    SameAsBefore
}

/// <summary>
/// How long an answer to the prompt lasts: until it is changed, for this session, for an hour,
/// or until midnight.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PromptDuration>))]
public enum PromptDuration
{
    /// <summary>The default: the answer stays until changed.</summary>
    Forever,
    /// <summary>Until this run of PacketHound ends — nothing is written to disk.</summary>
    UntilQuit,
    /// <summary>
    /// Like ThemeChoice, this is stored by member name, so renaming a member breaks settings
    /// already saved, while reordering does not.
    /// </summary>
    OneHour,
    RestOfToday,
    /// <summary>
    /// The duration last chosen at a prompt, or <see cref="Forever"/> if there isn't one.
    /// </summary>
    LastUsed
}

/// <summary>
/// Written to JSON as the member name, not its number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ThemeChoice>))]
public enum ThemeChoice
{
    System,
    Light,
    Dark
}
