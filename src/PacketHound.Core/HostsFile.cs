namespace PacketHound.Core;

/// <summary>One line of the Windows hosts file.</summary>
public sealed class HostsEntry
{
    /// <summary>Zero-based index of this line in the file.</summary>
    public int Line { get; init; }
    /// <summary>One-based line number, as a text editor would show it.</summary>
    public int LineNumber => Line + 1;

    public bool Enabled { get; init; }
    public string Address { get; init; } = "";
    public IReadOnlyList<string> Names { get; init; } = Array.Empty<string>();
    public string NamesText => string.Join(" ", Names);
    public string Comment { get; init; } = "";

    /// <summary>The result of checking this entry, set after it is loaded; <c>null</c> until
    /// then.</summary>
    public string? Status { get; internal set; }

    /// <summary>Whether this entry points names that are not all local ones at a blocking
    /// address.</summary>
    public bool IsBlock => HostsFile.IsBlockAddress(Address) && !Names.All(HostsFile.IsLocalName);

    /// <summary>What this entry does: blocks its names, points them at this PC, or sends
    /// them to its address.</summary>
    public string Effect => IsBlock ? "Blocked" : HostsFile.IsBlockAddress(Address) ? "This PC" : "Sent to " + Address;
}

/// <summary>One entry's address, names and comment, ready to write back to the file.</summary>
public sealed record HostsEdit(string? Address, IReadOnlyList<string> Names, string Comment, bool Enabled);

/// <summary>Thrown when the hosts file was changed by another program since it was read.</summary>
public sealed class HostsChangedException : IOException
{
    public HostsChangedException() : base(
        "The hosts file was changed by another program since PacketHound read it. "
        + "It has been read again; please make your change once more.") { }
}
