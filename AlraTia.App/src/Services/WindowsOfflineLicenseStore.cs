using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelleRel.Licensing;

namespace AlraTia.App.Services;

/// <summary>
/// What the offline path keeps between runs: the licence key a decision belongs to, the decision's
/// signed envelope (verified again on load), when it was verified and the latest clock time seen,
/// both in Unix seconds by this PC's clock (the anti-rollback times).
/// </summary>
internal sealed record OfflineLicenseState(
    int SchemaVersion,
    string LicenseKey,
    SignedEnvelope Decision,
    long VerifiedAt,
    long LastSeenAt);

/// <summary>
/// Keeps OfflineLicenseState in one file, protected with DPAPI for the current Windows user and
/// replaced atomically, like WindowsLicenseStore.
/// </summary>
internal sealed class WindowsOfflineLicenseStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MelleRel.OfflineLicenseState.v1");

    public WindowsOfflineLicenseStore(string storagePath) => StoragePath = storagePath;

    public string StoragePath { get; }

    /// <summary>Gives null when nothing is stored.</summary>
    public OfflineLicenseState? Load()
    {
        if (!File.Exists(StoragePath)) return null;
        byte[] json = WindowsLicenseStore.Unprotect(File.ReadAllBytes(StoragePath), Entropy);
        try
        {
            var state = JsonSerializer.Deserialize<OfflineLicenseState>(json);
            if (state is not { SchemaVersion: 1, LicenseKey: not null, Decision: not null })
                throw new InvalidDataException("Unsupported offline licence state.");
            return state;
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public void Save(OfflineLicenseState state)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(state);
        try { WindowsLicenseStore.WriteAtomically(StoragePath, WindowsLicenseStore.Protect(json, Entropy)); }
        finally { CryptographicOperations.ZeroMemory(json); }
    }
}
