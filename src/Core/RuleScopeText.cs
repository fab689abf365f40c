namespace PacketHound.Core;

/// <summary>What a rule's scope says in words: its destination and port, or that it is any connection.</summary>
public static class RuleScopeText
{
    public static string For(RuleDestination? destination, RulePort? port, string any = "Any connection")
    {
        if (destination is null && port is null)
        {
            return any;
        }

        // OfType drops null labels, so one part alone shows without a stray comma.
        return string.Join(", ", new[] { destination?.Label, port?.Label }.OfType<string>());
    }
}
