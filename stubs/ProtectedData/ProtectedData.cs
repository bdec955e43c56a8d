// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used only when the
// project is built off Windows, where the real ProtectedData throws PlatformNotSupportedException.
// It encrypts for real with AES-GCM under one random 256-bit key per scope, kept in a file per
// scope under the local application data folder. The optional entropy and the scope are bound in
// as associated data, so a blob made under the other scope, with other entropy, or altered fails
// to unprotect with a CryptographicException, as DPAPI does.
namespace System.Security.Cryptography;

/// <summary>Which key protects the data: the user's or the machine's.</summary>
public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1
}

/// <summary>Protects and unprotects data under a per-scope key.</summary>
public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(GetKey(scope), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize),
            AssociatedData(optionalEntropy, scope));
        nonce.CopyTo(blob, 0);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is invalid.");

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(GetKey(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, AssociatedData(optionalEntropy, scope));
        return plain;
    }

    private static byte[] AssociatedData(byte[]? entropy, DataProtectionScope scope) =>
        [(byte)scope, .. entropy ?? []];

    /// <summary>
    /// Reads the scope's key, creating it once: a new key is written to a private temp file and
    /// moved into place without overwrite, so concurrent first callers all end up with one key.
    /// </summary>
    private static byte[] GetKey(DataProtectionScope scope)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "ValbeTro", "protected-data");
        var keyPath = Path.Combine(folder, scope + ".key");

        lock (KeyLock)
        {
            if (!File.Exists(keyPath))
            {
                Directory.CreateDirectory(folder);
                var tmpPath = keyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(tmpPath, RandomNumberGenerator.GetBytes(32));
                try { File.Move(tmpPath, keyPath, overwrite: false); }
                catch (IOException) when (File.Exists(keyPath)) { File.Delete(tmpPath); }
            }
            return File.ReadAllBytes(keyPath);
        }
    }
}
