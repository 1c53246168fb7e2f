// Stand-in for Windows' per-user data protection (DPAPI), which Linux does not have. Only the tests
// reference it: data is sealed with AES-GCM under a random key kept for this user in the home folder,
// so data sealed under another key does not open.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;
    private static readonly object gate = new();

    /// <summary>The user's key file; a test may point it elsewhere to stand for another user.</summary>
    public static string KeyFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".protecteddata-key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not sealed data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        // A wrong key fails the tag check and throws CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key()
    {
        lock (gate)
        {
            if (File.Exists(KeyFile)) return File.ReadAllBytes(KeyFile);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(KeyFile, key);
            return key;
        }
    }
}
