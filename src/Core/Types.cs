using System.Text.Json.Serialization;

namespace PacketHound.Core;

public enum RuleScope
{
    Address,
    Host,
    Domain
}

/// <summary>
/// Whether a program has been registered with Windows yet.
/// </summary>
public enum ProgramState
{
    /// <summary>Windows has applied its firewall rules for it.</summary>
    Present,
    /// <summary>No rules yet.</summary>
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
    OneHour,
    RestOfToday,
    /// <summary>
    /// The duration last applied for this program, or <see cref="Forever"/> if there isn't one.
    /// </summary>
    LastUsed
}

[JsonConverter(typeof(JsonStringEnumConverter<ThemeChoice>))]
public enum ThemeChoice
{
    System,
    Light,
    Dark
}
