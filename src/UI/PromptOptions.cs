using PacketHound.Core;

namespace PacketHound.UI;

/// <summary>One choice in the prompt's Connections list: what the rule would cover, and the address and name it was offered for.</summary>
public sealed record ScopeOption(string Label, RuleDestination? Destination, string Address, string? HostName);

/// <summary>One choice in the prompt's Port list; no port means any.</summary>
public sealed record PortOption(string Label, RulePort? Port);
