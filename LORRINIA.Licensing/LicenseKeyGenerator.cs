/*
 * Issues and checks product keys made of five dash-separated groups of five characters: twenty
 * random characters followed by five characters derived from an HMAC-SHA256 of those twenty under
 * a caller-supplied secret. Generate and IsFormatValid both go through ComputeCheck, so a key
 * passes only when it is checked with the same secret it was made with.
 */
namespace LORRINIA.Licensing;

using System.Security.Cryptography;
using System.Text;

public static class LicenseKeyGenerator
{
    /// <summary>
    /// The alphabet has thirty-two characters, so taking a byte modulo its length is unbiased,
    /// because 256 is a multiple of 32.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int SegmentLength = 5;
    private const int SegmentCount = 5;

    public static string Generate(string hmacSecret)
    {
        string payload = GenerateRandomPayload(SegmentLength * 4);
        string check = ComputeCheck(payload, hmacSecret);

        return $"{payload[..5]}-{payload[5..10]}-{payload[10..15]}-{payload[15..20]}-{check}";
    }

    public static bool IsFormatValid(string key, string hmacSecret)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;

        // Dashes and outer whitespace are dropped and the case is folded, so lower-case or
        // ungrouped input validates the same as the printed form.
        string cleaned = key.Replace("-", "").Trim().ToUpperInvariant();
        if (cleaned.Length != SegmentLength * SegmentCount) return false;
        if (!cleaned.All(c => Alphabet.Contains(c))) return false;

        string payload = cleaned[..(SegmentLength * 4)];
        string providedCheck = cleaned[(SegmentLength * 4)..];
        string expectedCheck = ComputeCheck(payload, hmacSecret);

        return providedCheck.Equals(expectedCheck, StringComparison.OrdinalIgnoreCase);
    }

    public static string Normalize(string key)
    {
        string cleaned = key.Replace("-", "").Trim().ToUpperInvariant();
        // Input that is not 25 characters long once dashes are removed comes back only trimmed and
        // upper-cased, without grouping.
        if (cleaned.Length != SegmentLength * SegmentCount) return key.Trim().ToUpperInvariant();
        return $"{cleaned[..5]}-{cleaned[5..10]}-{cleaned[10..15]}-{cleaned[15..20]}-{cleaned[20..25]}";
    }

    private static string GenerateRandomPayload(int length)
    {
        byte[] bytes = RandomNumberGenerator.GetBytes(length);
        var sb = new StringBuilder(length);
        for (int i = 0; i < length; i++)
            sb.Append(Alphabet[bytes[i] % Alphabet.Length]);
        return sb.ToString();
    }

    private static string ComputeCheck(string payload, string secret)
    {
        byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
        byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
        byte[] hash = HMACSHA256.HashData(secretBytes, payloadBytes);

        var sb = new StringBuilder(SegmentLength);
        // Only the first five bytes of the 32-byte hash feed the check, and each is mapped to a
        // character by byte modulo 32.
        for (int i = 0; i < SegmentLength; i++)
            sb.Append(Alphabet[hash[i] % Alphabet.Length]);

        return sb.ToString();
    }
}
