using System.Net;
using System.Text;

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

/// <summary>
/// Windows' hosts file as it was read, and the changes made to it. Every line that isn't an entry
/// (comments, blank lines) is written back as it was, with the file's own line endings and
/// encoding, so a change touches only the entries it is about.
/// </summary>
public sealed class HostsFile
{
    /// <summary>Windows reads at most this many names from one line.</summary>
    private const int MaxNamesPerLine = 9;

    /// <summary>
    /// The exact bytes as read. Write compares the file on disk against them to detect changes by
    /// others, and SaveCopy and Restore use them whole.
    /// </summary>
    private readonly byte[] _bytes;
    private readonly string _text;
    private readonly Encoding _encoding;
    private readonly byte[] _preamble;
    private readonly string _newline;
    private readonly List<string> _lines;
    private readonly bool _endsWithNewline;

    /// <summary>Where the text replaced by the last change is kept, for Undo; null for a file that is only read.</summary>
    private readonly string? _undoPath;

    public static string DefaultPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    public string Path { get; }
    public IReadOnlyList<HostsEntry> Entries { get; }

    /// <summary>Whether there is an earlier version for Undo to put back.</summary>
    public bool HasBackup => _undoPath is not null && File.Exists(_undoPath);

    private HostsFile(string path, byte[] bytes, string? undoPath)
    {
        Path = path;
        _bytes = bytes;
        _undoPath = undoPath;
        (_text, _encoding, _preamble) = Decode(bytes);
        // CRLF unless the file uses bare LF only. An empty file, or one with no newline at all,
        // gets CRLF.
        _newline = _text.Contains("\r\n") || !_text.Contains('\n') ? "\r\n" : "\n";
        // Splitting on '\n' and trimming '\r' gives the same lines for either line ending. Empty
        // text gives no lines rather than one blank line.
        _lines = _text.Length == 0 ? [] : _text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // A trailing newline leaves an empty last element. It is removed here and remembered, so
        // writing back restores it exactly.
        _endsWithNewline = _lines.Count > 0 && _lines[^1].Length == 0;
        if (_endsWithNewline) _lines.RemoveAt(_lines.Count - 1);
        // The indexed overload of Select gives each entry its zero-based line index. Rewrite edits
        // the line list by that index.
        Entries = _lines.Select(Parse).OfType<HostsEntry>().ToList();
    }

    /// <summary>The live hosts file, with Undo kept beside PacketHound's other data.</summary>
    public static HostsFile Load() => Load(DefaultPath, System.IO.Path.Combine(Settings.DataDirectory, "hosts.undo"));

    internal static HostsFile Load(string path, string? undoPath) => new(path, File.ReadAllBytes(path), undoPath);

    /// <summary>A copy saved by <see cref="SaveCopy"/>, or any hosts file, to restore from.</summary>
    public static HostsFile ReadBackup(string path) => Load(path, null);

    public void SaveCopy(string path) => File.WriteAllBytes(path, _bytes);

    public bool SameAs(HostsFile other) => _text == other._text;

    /// <summary>
    /// New lines go after every existing line, and the file always ends with a newline afterwards.
    /// </summary>
    public HostsFile Add(HostsEdit edit) => Write(_lines.Concat(Format(edit)).ToList(), endsWithNewline: true);

    /// <summary>
    /// An edit with more than nine names becomes several lines, which shifts every later line;
    /// Rewrite allows for this.
    /// </summary>
    public HostsFile Replace(HostsEntry entry, HostsEdit edit) => Rewrite(new[] { entry }, _ => Format(edit));

    public HostsFile SetEnabled(IEnumerable<HostsEntry> entries, bool enabled)
        => Rewrite(entries, e => Format(new HostsEdit(e.Address, e.Names, e.Comment, enabled)));

    /// <summary>
    /// An empty list of lines deletes the entry's line outright.
    /// </summary>
    public HostsFile Remove(IEnumerable<HostsEntry> entries) => Rewrite(entries, _ => []);

    /// <summary>Puts a backup's text in place of the whole file.</summary>
    public HostsFile Restore(HostsFile backup) => Write(backup._bytes);

    /// <summary>Puts back the text the last change replaced, and keeps the text it replaces in turn, so a second Undo goes back again.</summary>
    public HostsFile RestoreBackup() => Write(File.ReadAllBytes(_undoPath!));

    /// <summary>Each enabled entry other than <paramref name="except"/> that already holds one of the names, with that name.</summary>
    public List<(string Name, HostsEntry Entry)> FindNames(IEnumerable<string> names, HostsEntry? except) =>
        (from name in names
         from entry in Entries
         where entry.Enabled && entry.Line != except?.Line && entry.Names.Contains(name, StringComparer.OrdinalIgnoreCase)
         select (name, entry)).ToList();

    /// <summary>One IP address, nothing more.</summary>
    public static bool IsAddress(string text) =>
        (text.Contains('.') || text.Contains(':')) && IPAddress.TryParse(text, out _);

    /// <summary>An address that leads nowhere else: unspecified or loopback.</summary>
    public static bool IsBlockAddress(string address) =>
        IsAddress(address) && IPAddress.Parse(address) is var ip
        && (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || IPAddress.IsLoopback(ip));

    public static bool IsLocalName(string name) => name.Equals("localhost", StringComparison.OrdinalIgnoreCase);

    /// <summary>An entry's line, turned off behind <c>#</c>, or null for a comment or a blank line.</summary>
    private static HostsEntry? Parse(string line, int index)
    {
        var text = line.Trim();
        var enabled = !text.StartsWith('#');
        if (!enabled) text = text[1..];

        var comment = "";
        // Everything after the first remaining '#' is the entry's comment.
        var hash = text.IndexOf('#');
        if (hash >= 0)
        {
            comment = text[(hash + 1)..].Trim();
            text = text[..hash];
        }

        // A null separator splits on any whitespace, including tabs.
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !IsAddress(parts[0])) return null;
        return new HostsEntry { Line = index, Enabled = enabled, Address = parts[0], Names = parts[1..], Comment = comment };
    }

    /// <summary>An entry as lines of the file, a line for each nine names.</summary>
    private static IEnumerable<string> Format(HostsEdit edit) =>
        edit.Names.Chunk(MaxNamesPerLine).Select(names =>
            (edit.Enabled ? "" : "# ") + (edit.Address ?? "0.0.0.0") + " " + string.Join(" ", names)
            + (edit.Comment.Length > 0 ? " # " + edit.Comment : ""));

    /// <summary>Writes each entry's line as <paramref name="lines"/> says, from the bottom up so the earlier lines keep their place.</summary>
    private HostsFile Rewrite(IEnumerable<HostsEntry> entries, Func<HostsEntry, IEnumerable<string>> lines)
    {
        var result = _lines.ToList();
        // Working bottom-up keeps earlier indices valid when an entry turns into zero lines or
        // several. Entries must come from this read, or their Line points at the wrong text.
        foreach (var entry in entries.OrderByDescending(e => e.Line))
        {
            result.RemoveAt(entry.Line);
            result.InsertRange(entry.Line, lines(entry));
        }
        return Write(result, _endsWithNewline);
    }

    private HostsFile Write(List<string> lines, bool endsWithNewline) => Write(
        [.. _preamble, .. _encoding.GetBytes(string.Join(_newline, lines) + (endsWithNewline ? _newline : ""))]);

    /// <summary>Refuses to write over a file another program changed since it was read, and keeps what it replaces for Undo.</summary>
    private HostsFile Write(byte[] bytes)
    {
        // Any difference at all, even in line endings alone, refuses the write.
        var now = File.ReadAllBytes(Path);
        if (!now.AsSpan().SequenceEqual(_bytes)) throw new HostsChangedException();
        if (_undoPath is not null)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_undoPath)!);
            // Undo holds the file exactly as it was just before this write, so RestoreBackup swaps
            // back and forth.
            File.WriteAllBytes(_undoPath, now);
        }
        File.WriteAllBytes(Path, bytes);
        // Returns a fresh read. This object's Entries and line indices no longer describe the
        // file.
        return Load(Path, _undoPath);
    }

    /// <summary>The text, and how to write it back the same way: a byte-order mark if it had one, else UTF-8, or Latin-1 where it isn't UTF-8 so every byte survives.</summary>
    private static (string Text, Encoding Encoding, byte[] Preamble) Decode(byte[] bytes)
    {
        foreach (var encoding in new[] { Encoding.UTF8, Encoding.Unicode, Encoding.BigEndianUnicode })
        {
            var preamble = encoding.GetPreamble();
            if (bytes.AsSpan().StartsWith(preamble)) return (encoding.GetString(bytes, preamble.Length, bytes.Length - preamble.Length), encoding, preamble);
        }
        try
        {
            // Throws on invalid UTF-8 rather than substituting U+FFFD, which would change those
            // bytes when the file is written back.
            return (new UTF8Encoding(false, true).GetString(bytes), new UTF8Encoding(false), []);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps each byte to one char and back, so any file round-trips byte for byte.
            return (Encoding.Latin1.GetString(bytes), Encoding.Latin1, []);
        }
    }
}
