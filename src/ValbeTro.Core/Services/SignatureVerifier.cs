using System.Security.Cryptography;
using System.Text;

namespace ValbeTro.Core.Services;

/// <summary>
/// Production-grade webhook signature verifier.
/// Verifies HMAC-SHA256 signature on the RAW request body (exact JSON string, not re-serialized).
/// </summary>
public class SignatureVerifier
{
    public bool VerifySignature(string rawBody, string timestamp, string providedSignatureHex, string secret)
    {
        if (string.IsNullOrWhiteSpace(providedSignatureHex))
            return false;

        // Strict: hex, exactly 64 chars, lowercase normalize
        var sig = providedSignatureHex.Trim().ToLowerInvariant();
        // 64 hex chars decode to 32 bytes, the HMAC-SHA256 length. Uppercase input passes because
        // it was lowercased above.
        if (sig.Length != 64 || !sig.All(IsHexChar))
            return false;

        // Signed message is "{timestamp}.{rawBody}", the same format ComputeSignature uses. Any
        // change to the body text changes the hash.
        var expectedBytes = ComputeHmacBytes($"{timestamp}.{rawBody}", secret);

        byte[] providedBytes;
        try
        {
            providedBytes = Convert.FromHexString(sig);
        }
        catch
        {
            return false;
        }

        // FixedTimeEquals takes the same time however many leading bytes match, so timing does not
        // reveal a partly correct signature. Both arrays are 32 bytes here.
        return CryptographicOperations.FixedTimeEquals(expectedBytes, providedBytes);
    }

    private static byte[] ComputeHmacBytes(string message, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
    }

    private static bool IsHexChar(char c)
        => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f');

    /// <summary>
    /// Generate signature for testing purposes.
    /// </summary>
    public static string ComputeSignature(string rawBody, string timestamp, string secret)
        => Convert.ToHexString(ComputeHmacBytes($"{timestamp}.{rawBody}", secret)).ToLowerInvariant();
}
