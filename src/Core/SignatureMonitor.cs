namespace PacketHound.Core;

/// <summary>Watches the files behind rules built on a program name, and says when one is no longer
/// signed the way it was when the rule was made. Windows settles the answer, and it is recomputed
/// only when the file actually changes.</summary>
public sealed class SignatureMonitor
{
    /// <summary>How long a changed signature has to stay the same before it is reported. A file being
    /// overwritten has no verifiable signature at all, so a change seen only once may be just that.</summary>
    public TimeSpan ConfirmAfter { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>Windows' own answer is good until the file next changes, so ask it once and keep it.</summary>
    readonly Dictionary<string, (FileStamp Stamp, SignatureResult Result)> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Changes seen for the first time, not yet reported, and when they were first seen.</summary>
    readonly Dictionary<string, (FileStamp Stamp, SignatureStatus Status, DateTime Since)> _unconfirmed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True while a change is waiting out ConfirmAfter; it is only reported by a later Check once
    /// that time has passed.
    /// </summary>
    public bool HasUnconfirmed => _unconfirmed.Count > 0;

    /// <summary>
    /// A null signer never matches, and the comparison is ordinal, so a name differing only in case
    /// counts as a different signer.
    /// </summary>
    static bool Matches(SignatureResult result, IReadOnlyList<string> signers)
    {
        // ExpiredSigner means Windows recognised the signer but refused the certificate. That is not
        // a different program - it is the same program with a certificate past its date - so it
        // should not turn into a change notification on its own.
        var signer = result.Signer ?? result.ExpiredSigner;
        return signer != null && signers.Contains(signer, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns every watched file that is present but not signed as expected. Paths are compared
    /// ignoring case, in step with both dictionaries.
    /// </summary>
    public Dictionary<string, SignatureChange> Check(IReadOnlyDictionary<string, IReadOnlyList<string>> expected)
    {
        // A rule that has been deleted stops being watched, but only when the monitor next runs.
        foreach (var path in _cache.Keys.Where(p => !expected.ContainsKey(p)).ToList()) _cache.Remove(path);
        foreach (var path in _unconfirmed.Keys.Where(p => !expected.ContainsKey(p)).ToList()) _unconfirmed.Remove(path);

        var changed = new Dictionary<string, SignatureChange>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, signers) in expected)
        {
            try
            {
                if (ProgramPresence.Check(path) != ProgramState.Present || !File.Exists(path)) continue;

                var info = new FileInfo(path);
                var stamp = new FileStamp(info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc);
                // Same size and times: reuse Windows' answer. A mismatch that was already
                // confirmed is reported again on every call.
                if (_cache.TryGetValue(path, out var cached) && cached.Stamp == stamp)
                {
                    if (!Matches(cached.Result, signers)) changed[path] = new SignatureChange(path, signers, cached.Result);
                    continue;
                }

                var result = Signature.Check(path);
                // Nothing is kept for Unknown, so the next run asks Windows again.
                if (result.Status == SignatureStatus.Unknown)
                {
                    _cache.Remove(path);
                    continue;
                }

                if (!Matches(result, signers))
                {
                    // While a file is being copied into place Windows finds no signature, and that
                    // looks exactly like a program which never was signed. Wait it out first.
                    var now = DateTime.UtcNow;
                    // A new stamp or a different status restarts the wait. Example: first seen at
                    // 10:00 with a one-minute ConfirmAfter, it is reported by the first run at or
                    // after 10:01.
                    if (!_unconfirmed.TryGetValue(path, out var seen) || seen.Stamp != stamp || seen.Status != result.Status)
                    {
                        _unconfirmed[path] = (stamp, result.Status, now);
                        continue;
                    }
                    if (now - seen.Since < ConfirmAfter) continue;
                }

                // A result is cached only once it matches or has lasted ConfirmAfter, so an
                // unconfirmed change is checked afresh each run.
                _unconfirmed.Remove(path);
                _cache[path] = (stamp, result);
                if (Matches(result, signers)) continue;

                changed[path] = new SignatureChange(path, signers, result);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // One unreadable file is logged and skipped; the others are still checked and
                // nothing about it is cached.
                Log.Error($"Could not check the signature of {path}", ex);
            }
        }
        return changed;
    }

    readonly record struct FileStamp(long Length, DateTime Written, DateTime Created);
}
