namespace PacketHound.Core;

/// <summary>
/// How much a file's signature amounts to. The cases that do not come back
/// trusted are told apart rather than lumped together.
///
///   Trusted   - the signature validates.
///   Expired   - validated, but the signing certificate simply lapsed.
///   Broken    - could not be checked at all: a locked file, a bad path, the
///               wrong user, a cancelled read. Not known to be unsafe.
///   Failed    - checked, and did not validate.
///   Unsigned  - no authenticode signature at all (a script, or just unsigned).
/// </summary>
public enum SignatureStatus { Trusted, Expired, Broken, Failed, Unsigned }

public sealed record SignatureResult(
    string Signer,
    SignatureStatus Status,
    string? Problem = null,
    string? ExpiredSigner = null);
