namespace PacketHound.Core;

/// <summary>What the rule editor hands <see cref="Controller.EditRuleAsync"/>: the rule as the person wants it now.</summary>
/// <param name="Temporary">Until the program quits.</param>
/// <param name="Expires">When a timed rule ends; null for one that doesn't.</param>
public sealed record RuleEdit(bool Allow, RuleDestination? Destination, RulePort? Port, bool Temporary, DateTime? Expires);
