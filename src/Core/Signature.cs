/*
 * Asks Windows through WinVerifyTrust who signed a file and whether it accepts that signature, and
 * turns the answer into a status and a reason. Check first verifies a signature embedded in the
 * file. If that gives no trusted signer, it hashes the file, looks the hash up in the system
 * catalogs (SHA256, then SHA1) and verifies the matching catalog instead. Both paths build a
 * native info struct in unmanaged memory and pass it to Verify. Verify runs the verify action,
 * reads the first signer's certificate and then closes the trust state. SignatureChange turns a
 * recorded signer list and a new result into sentences for the user.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PacketHound.Core;

using Microsoft.Win32.SafeHandles;

/// <summary>Asks Windows for its decision about a file's signature, without deciding anything itself.
/// The signature is proof of who published a program: when it changes, someone else has taken over
/// the file, which is exactly when a rule built on the name can no longer be trusted.</summary>
public static class Signature
{
    /// <summary>
    /// Passed by reference to every WinVerifyTrust call as the action to run. The same value must
    /// go to both the verify call and the close call.
    /// </summary>
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// WinVerifyTrust returns HRESULTs as int. These are uint so that the hex literals fit, and
    /// comparisons cast between the two with unchecked. Classify groups them into Unsigned, Invalid
    /// or Unknown.
    /// </summary>
    private const uint TRUST_E_PROVIDER_UNKNOWN       = 0x800B0001;
    private const uint TRUST_E_SUBJECT_FORM_UNKNOWN   = 0x800B0003;
    private const uint TRUST_E_NOSIGNATURE            = 0x800B0100;
    private const uint TRUST_E_EXPLICIT_DISTRUST      = 0x800B0111;
    private const uint TRUST_E_BAD_DIGEST             = 0x80096010;
    private const uint CERT_E_EXPIRED                 = 0x800B0101;
    private const uint CRYPT_E_FILE_ERROR             = 0x80092003;
    private const uint CERT_E_UNTRUSTEDROOT           = 0x800B0109;
    private const uint CERT_E_CHAINING                = 0x800B010A;
    private const uint CERT_E_REVOKED                 = 0x800B010C;
    private const uint CERT_E_UNTRUSTEDTESTROOT       = 0x800B010D;
    /// <summary>
    /// Classify compares this with the facility field of the code. For 0x80070002, code &gt;&gt; 16
    /// sign-extends to 0xFFFF8007, and &amp; 0x1FFF leaves 7, so that code maps to Unknown rather
    /// than Invalid.
    /// </summary>
    private const int  FACILITY_WIN32                 = 7;

    private const uint WTD_UI_NONE                    = 2;
    private const uint WTD_REVOKE_NONE                = 0;
    private const uint WTD_CHOICE_FILE                = 1;
    /// <summary>
    /// Tells WinVerifyTrust that pInfo points to a WINTRUST_CATALOG_INFO rather than a
    /// WINTRUST_FILE_INFO.
    /// </summary>
    private const uint WTD_CHOICE_CATALOG             = 2;
    private const uint WTD_STATEACTION_VERIFY         = 1;
    private const uint WTD_STATEACTION_CLOSE          = 2;
    /// <summary>
    /// Combined into dwProvFlags in Verify, together with WTD_CACHE_ONLY_URL_RETRIEVAL below.
    /// </summary>
    private const uint WTD_REVOCATION_CHECK_NONE      = 0x10;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL   = 0x1000;

    /// <summary>Who signed the file, but only when Windows accepted that signature. Null otherwise.</summary>
    public static string? GetVerifiedSigner(string path) => Check(path).Signer;

    /// <summary>The full answer: who signed it and whether the signature is one to trust, one to distrust, or none at all.</summary>
    public static SignatureResult Check(string path)
    {
        // Any exception, including a failure to open the file while hashing it for the catalog
        // lookup, becomes Unknown instead of reaching the caller.
        try
        {
            // code keeps WinVerifyTrust's answer even when no signer comes back, because the
            // fallback at the end classifies it.
            var embedded = VerifyEmbedded(path, out var code);
            // An expired signature also returns a signer, so code is checked as well; otherwise an
            // expired signature would count as Valid.
            if (code == 0 && embedded != null) return new SignatureResult(embedded, SignatureStatus.Valid, null);

            // Runs for every other outcome, including unsigned, bad digest and expired, so a
            // catalog match overrides them. SHA1 is tried only when SHA256 finds no verified
            // signer.
            var catalog = VerifyCatalog(path, "SHA256") ?? VerifyCatalog(path, "SHA1");
            if (catalog != null) return new SignatureResult(catalog, SignatureStatus.Valid, null);

            // Example: CERT_E_EXPIRED with signer "X" gives Invalid, "its certificate has
            // expired", and ExpiredSigner "X". A code of 0 with no readable signer gives Unknown.
            return Classify(code) with { ExpiredSigner = code == unchecked((int)CERT_E_EXPIRED) ? embedded : null };
        }
        catch (Exception ex)
        {
            Log.Error($"Signature check failed for {path}", ex);
            return new SignatureResult(null, SignatureStatus.Unknown, null);
        }
    }

    /// <summary>Turns Windows' answer into a status, with the reason when a signature is refused.</summary>
    static SignatureResult Classify(int code) => (unchecked((uint)code)) switch
    {
        0                                                      => new(null, SignatureStatus.Unknown, null),
        TRUST_E_NOSIGNATURE or TRUST_E_SUBJECT_FORM_UNKNOWN
            or TRUST_E_PROVIDER_UNKNOWN                        => new(null, SignatureStatus.Unsigned, null),
        TRUST_E_BAD_DIGEST                                     => new(null, SignatureStatus.Invalid, "the file was changed after it was signed"),
        CERT_E_EXPIRED                                         => new(null, SignatureStatus.Invalid, "its certificate has expired"),
        CERT_E_CHAINING or CERT_E_UNTRUSTEDROOT
            or CERT_E_UNTRUSTEDTESTROOT or CERT_E_REVOKED
            or TRUST_E_EXPLICIT_DISTRUST                       => new(null, SignatureStatus.Invalid, "it's signed with a certificate Windows doesn't trust"),
        CRYPT_E_FILE_ERROR                                     => new(null, SignatureStatus.Unknown, null),
        _ when (code >> 16 & 0x1FFF) == FACILITY_WIN32         => new(null, SignatureStatus.Unknown, null),
        _ => new(null, SignatureStatus.Invalid, $"Windows couldn't verify it (error 0x{(uint)code:X8})"),
    };

    /// <summary>Returns the signer when Windows trusts the signature or only its certificate has expired. Null otherwise.</summary>
    static string? VerifyEmbedded(string path, out int code)
    {
        // hFile and pgKnownSubject stay zero, so only the path identifies the file.
        var info = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        // pInfo must point to native memory, so the struct is copied into a buffer of its own
        // native size.
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // fDeleteOld is false because the buffer is freshly allocated and holds no earlier
            // strings to free.
            Marshal.StructureToPtr(info, fileInfo, false);
            return Verify(WTD_CHOICE_FILE, fileInfo, out code);
        }
        finally
        {
            // Frees the native path string that StructureToPtr allocated, then the buffer itself.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfo);
            Marshal.FreeHGlobal(fileInfo);
        }
    }

    /// <summary>
    /// Returns the signer only when a catalog listing the file's hash verifies with code 0. Every
    /// lookup failure returns null, so Check falls back to the embedded result.
    /// </summary>
    static string? VerifyCatalog(string path, string hashAlgorithm)
    {
        // The admin context is bound to the algorithm name, so the hash computed below and the
        // catalogs searched use the same algorithm.
        if (!CryptCATAdminAcquireContext2(out var admin, IntPtr.Zero, hashAlgorithm, IntPtr.Zero, 0)) return null;
        // Set before try so that the finally can tell whether a catalog context was ever acquired.
        var catalog = IntPtr.Zero;
        try
        {
            // Shared, so reading the hash doesn't lock out the installer writing the file.
            byte[] hash;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                uint size = 0;
                // A size query with a null buffer. Its return value is ignored, and only the
                // length written back to size is used.
                CryptCATAdminCalcHashFromFileHandle2(admin, stream.SafeFileHandle, ref size, null, 0);
                // A size of zero means no hash could be produced for this file.
                if (size == 0) return null;
                hash = new byte[size];
                if (!CryptCATAdminCalcHashFromFileHandle2(admin, stream.SafeFileHandle, ref size, hash, 0)) return null;
            }

            // A zero previous context returns the first catalog that holds the hash. Later matches
            // are not searched.
            catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, (uint)hash.Length, 0, IntPtr.Zero);
            if (catalog == IntPtr.Zero) return null;

            var info = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
            // cbStruct set above is required input for this call.
            if (!CryptCATCatalogInfoFromContext(catalog, ref info, 0)) return null;

            // The hash goes into unmanaged memory because the catalog info struct holds only a raw
            // pointer and a length.
            var hashPtr = Marshal.AllocHGlobal(hash.Length);
            // The member tag is the hash in uppercase hex; for example, bytes 0x0A 0xFF become
            // "0AFF".
            var catInfo = new WINTRUST_CATALOG_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
                pcwszCatalogFilePath = info.wszCatalogFile,
                pcwszMemberTag = Convert.ToHexString(hash),
                pcwszMemberFilePath = path,
                pbCalculatedFileHash = hashPtr,
                cbCalculatedFileHash = (uint)hash.Length,
                hCatAdmin = admin,
            };
            var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_CATALOG_INFO>());
            try
            {
                Marshal.Copy(hash, 0, hashPtr, hash.Length);
                Marshal.StructureToPtr(catInfo, infoPtr, false);
                var signer = Verify(WTD_CHOICE_CATALOG, infoPtr, out var code);
                // Unlike the embedded path, an expired catalog signature is not kept. Any nonzero
                // code gives null.
                return code == 0 ? signer : null;
            }
            finally
            {
                // Releases the three marshaled strings before the buffer that holds their pointers
                // is freed.
                Marshal.DestroyStructure<WINTRUST_CATALOG_INFO>(infoPtr);
                Marshal.FreeHGlobal(infoPtr);
                Marshal.FreeHGlobal(hashPtr);
            }
        }
        finally
        {
            // The catalog context belongs to the admin context, so it is released first.
            if (catalog != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(admin, catalog, 0);
            CryptCATAdminReleaseContext(admin, 0);
        }
    }

    /// <summary>
    /// Runs the generic verify action on a prepared file or catalog struct. It returns the first
    /// signer's simple name when the code is 0 or CERT_E_EXPIRED, and null otherwise, and reports
    /// the raw code through code.
    /// </summary>
    static string? Verify(uint unionChoice, IntPtr info, out int code)
    {
        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_NONE,
            dwUnionChoice = unionChoice,
            pInfo = info,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_NONE, // no revocation check, cache-only URL retrieval - never phones home
        };
        // A local copy because the GUID has to be passed by reference.
        var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        try
        {
            // INVALID_HANDLE_VALUE: there is no interactive user to ask.
            code = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // Other failures return here, but the finally still closes the state that the verify
            // call opened.
            if (code != 0 && code != unchecked((int)CERT_E_EXPIRED)) return null;

            var provData = WTHelperProvDataFromStateData(data.hWVTStateData);
            if (provData == IntPtr.Zero) return null;
            // Signer index 0, and not a countersigner, is the first primary signer.
            var signer = WTHelperGetProvSignerFromChain(provData, 0, false, 0);
            if (signer == IntPtr.Zero) return null;

            // CRYPT_PROVIDER_SGNR.csCertChain is at offset 12 on both x86 and x64.
            if (Marshal.ReadInt32(signer, 12) == 0) return null;

            // .pasCertChain follows at offset 16 on both widths.
            var chain = Marshal.ReadIntPtr(signer, 16);
            if (chain == IntPtr.Zero) return null;

            // CRYPT_PROVCERT: cbStruct, pCert, then the flags. So the certificate pointer is one word in on either width.
            var provCert = Marshal.ReadIntPtr(chain, IntPtr.Size);
            if (provCert == IntPtr.Zero) return null;

            // Disposed when the scope ends, after the name has been read.
            using var certificate = new X509Certificate2(provCert);
            // false selects the subject name rather than the issuer name.
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
        finally
        {
            // The same data struct is reused, so the state handle from the verify call is passed
            // back and released. This happens even when verification failed.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
        }
    }

    /// <summary>
    /// Fields mirror the native layout in order. The IntPtr fields change size with process width,
    /// so Marshal.SizeOf gives the correct cbStruct on x86 and x64.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pInfo;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszCatalogFilePath;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberTag;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public IntPtr pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;
        public IntPtr hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        /// <summary>
        /// A fixed inline buffer of 260 UTF-16 characters, matching the native array, so the
        /// catalog path is copied back by value.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
    }

    /// <summary>
    /// The int result is the HRESULT compared against the constants above.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    [DllImport("wintrust.dll")]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

    /// <summary>
    /// A C# bool parameter marshals as a 4-byte Win32 BOOL by default.
    /// </summary>
    [DllImport("wintrust.dll")]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner, bool fCounterSigner, uint idxCounterSigner);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin, IntPtr pgSubsystem, string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

    /// <summary>
    /// A nullable buffer allows the size query at the first call.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, SafeFileHandle hFile, ref uint pcbHash, byte[]? pbHash, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, IntPtr phPrevCatInfo);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CATALOG_INFO psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);
}

/// <summary>How Windows trusts a file: <see cref="Valid"/> means accepted, <see cref="Invalid"/> means
/// refused for a reason that should never be ignored, <see cref="Unsigned"/> means there is simply
/// no signature, and <see cref="Unknown"/> means Windows could not say either way.</summary>
public enum SignatureStatus { Valid, Unsigned, Invalid, Unknown }

/// <param name="ExpiredSigner">The signer, when Windows recognised the signature but refused it because the certificate has expired.</param>
public sealed record SignatureResult(string? Signer, SignatureStatus Status, string? Problem = null,
                                     string? ExpiredSigner = null);

/// <summary>A program that used to be signed and now isn't, or no longer verifies at all.
/// The rule carries on, and the log says what the program was when the rule was made.</summary>
public sealed record SignatureChange(string Path, IReadOnlyList<string> Recorded, SignatureResult Now)
{
    /// <summary>
    /// Valid here means signed, but by no recorded signer. Unsigned and Unknown both read as "No
    /// longer signed".
    /// </summary>
    public string StateText => Now.Status switch
    {
        SignatureStatus.Valid   => "Signature changed",
        SignatureStatus.Invalid => "Signature not valid",
        _                       => "No longer signed",
    };

    /// <summary>
    /// Example: Recorded ["A", "B"] gives: signed by “A” or “B”.
    /// </summary>
    public string RecordedText => "signed by " + string.Join(" or ", Recorded.Select(s => $"“{s}”"));

    /// <summary>
    /// The Invalid text includes Classify's reason when one is present.
    /// </summary>
    public string NowText => Now.Status switch
    {
        SignatureStatus.Valid   => $"is signed by “{Now.Signer}”",
        SignatureStatus.Invalid => Now.Problem is { } why ? $"has a signature that isn't valid: {why}" : "has a signature that isn't valid",
        _                       => "isn't signed",
    };

    /// <summary>
    /// Example: "When you made this rule, the program was signed by “A”. Now it isn't signed."
    /// </summary>
    public string Explanation => $"When you made this rule, the program was {RecordedText}. Now it {NowText}.";

    /// <summary>
    /// Replaces record equality, which would compare Recorded by reference. Here Recorded is
    /// compared element by element in order, Path ignoring case, and Now by record value.
    /// </summary>
    public bool Equals(SignatureChange? other) =>
        other is not null
        && string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase)
        && Recorded.SequenceEqual(other.Recorded)
        && Now == other.Now;

    /// <summary>
    /// Recorded is left out of the hash, which stays consistent with Equals. Path is lowercased so
    /// that paths differing only in case hash together.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Path.ToLowerInvariant(), Now);
}
