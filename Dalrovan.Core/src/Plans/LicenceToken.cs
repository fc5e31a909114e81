/*
 * Verifies a two-part token: a base64url payload and a base64url signature, separated by a dot.
 * The signature is an ECDSA SHA-256 signature over the encoded payload text. The payload's JSON
 * fields are then checked for version 1, plan "pro", a matching device hash and an expiry still
 * ahead. Every failure returns null instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrovan.Core.Plans;

/// <summary>A signed Pro token the app can verify on its own, valid until it runs out.</summary>
public sealed record LicenceToken(int V, string Lic, string Plan, string Dev, double Iat, double Exp,
    string? Tier = null)
{

    /// <summary>The public half of the signing key.</summary>
    public const string ProductionKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEgjPPZ3oWCE7SZhTj1py1BRmaa+iFhySWT3lmQ4CMQdMZxgLEAhNyyqP1/wahDDztXzISXyL6QApbZFaVdN0PmA==";

    /// <summary>
    /// Exp and Iat are seconds since the Unix epoch and may be fractional. For example, an Exp of
    /// 86400 means one day after the epoch.
    /// </summary>
    public DateTime ExpiresUtc => DateTime.UnixEpoch.AddSeconds(Exp);
    public DateTime IssuedUtc => DateTime.UnixEpoch.AddSeconds(Iat);

    /// <summary>Adds back the padding base64url strips off, then decodes.</summary>
    internal static byte[]? FromB64Url(string s)
    {
        string p = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four. A 6-character string gets (4 − 2) % 4 = 2 "=" characters,
        // and an 8-character string gets none.
        p += new string('=', (4 - p.Length % 4) % 4);
        try
        { return Convert.FromBase64String(p); } catch (FormatException) { return null; }
    }

    /// <returns>The token if it is valid for this device right now, otherwise null.</returns>
    public static LicenceToken? Verify(string? token, string deviceHash, DateTime? nowUtc = null,
        string publicKey = ProductionKey)
    {
        if (string.IsNullOrEmpty(token)) return null;

        var parts = token.Split('.');
        // A token with no dot, or with more than one, is rejected.
        if (parts.Length != 2) return null;

        var payload = FromB64Url(parts[0]);
        var sig = FromB64Url(parts[1]);
        // ECDSA P-256 in the fixed 32+32 layout.
        if (payload is null || sig == null || sig.Length != 64) return null;

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);

            // The signature covers the encoded first part as sent, not the decoded bytes. Any
            // change to the encoded text fails verification, even if it decodes to the same JSON.
            var signingInput = Encoding.ASCII.GetBytes(parts[0]);
            if (!ecdsa.VerifyData(signingInput, sig, HashAlgorithmName.SHA256,
                                  DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;

            var json = JsonNode.Parse(payload)!.AsObject();
            // A missing required field or one of the wrong type throws one of the exception types
            // caught below. Tier is optional and may be null.
            var t = new LicenceToken(
                (int)json["v"]!, (string)json["lic"]!, (string)json["plan"]!,
                (string)json["dev"]!, (double)json["iat"]!, (double)json["exp"]!, (string?)json["tier"]);

            if (t.V != 1 || t.Plan != "pro") return null;
            if (t.Dev != deviceHash) return null;                 // generated for a different machine
            // An expiry equal to the current time counts as expired. nowUtc lets a caller check
            // against a fixed time instead of the clock.
            if (t.ExpiresUtc <= (nowUtc ?? DateTime.UtcNow)) return null; // expired

            return t;
        }
        catch (Exception e) when (e is CryptographicException or FormatException
                                    or JsonException or InvalidOperationException
                                    or NullReferenceException or ArgumentException)
        {
            return null;
        }
    }
}
