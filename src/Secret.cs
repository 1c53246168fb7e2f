using System.Security.Cryptography;
using System.Text;

namespace IxveLix;

/// <summary>API keys sealed for the current Windows user, so the settings file never holds them as plain text.</summary>
static class Secret
{
    public static string Seal(string plain) => plain.Length == 0 ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    /// <summary>The plain key, or null when there is none or it cannot be opened (another user's, or damaged).</summary>
    public static string? Open(string? sealedValue)
    {
        if (string.IsNullOrEmpty(sealedValue)) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sealedValue), null, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }
}
