using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlraTia.App.Services;

/// <summary>
/// Keeps StoredLicenseState for the current Windows account, protected with DPAPI (current user)
/// and replaced atomically. Failures surface as IOException, UnauthorizedAccessException,
/// CryptographicException, JsonException or InvalidDataException.
/// </summary>
internal sealed class WindowsLicenseStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MelleRel.LicenseState.v1");

    public string StoragePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AwsPreviewBuildProfile.StorageNamespace,
        "license.dat");

    /// <summary>
    /// Calls create only when nothing is stored, and saves what it returns. The returned key array
    /// belongs to the caller, which wipes it.
    /// </summary>
    public StoredLicenseState LoadOrCreate(Func<StoredLicenseState> create)
    {
        if (File.Exists(StoragePath))
        {
            byte[] json = Unprotect(File.ReadAllBytes(StoragePath), Entropy);
            try
            {
                var stored = JsonSerializer.Deserialize<StoredLicenseState>(json);
                if (stored is not { SchemaVersion: 1, DevicePrivateKey: not null })
                    throw new InvalidDataException("Unsupported licence state.");
                return stored;
            }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        var created = create();
        try
        {
            Save(created);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(created.DevicePrivateKey);
            throw;
        }
        return created;
    }

    public void Save(StoredLicenseState state)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(state);
        try { WriteAtomically(StoragePath, Protect(json, Entropy)); }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    /// <summary>
    /// Writes a temporary file beside the target and moves it over, so a crash leaves either the old
    /// or the new file.
    /// </summary>
    internal static void WriteAtomically(string path, byte[] bytes)
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        string temporary = full + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, full, overwrite: true);
    }

    // DPAPI stays in these two methods, so code that never reaches a stored file does not load it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static byte[] Protect(byte[] plain, byte[] entropy) =>
        ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static byte[] Unprotect(byte[] protectedBytes, byte[] entropy) =>
        ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
}
