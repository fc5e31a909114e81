/*
 * Normalises licence keys into their dashed display form and hashes text with SHA-256.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dalrovan.Core.Plans;

/// <summary>Licence keys in the form <c>HZ-XXXXX-XXXXX-XXXXX-XXXXX</c>, four chunks of five
/// letters or digits.</summary>
public static class LicenceKey
{
    /// <summary>Upper-cases, keeps only ASCII letters and digits, and puts the key back in its
    /// display form. Returns empty if it is not a licence key at all.</summary>
    public static string Normalise(string k)
    {
        // Upper-casing comes first, then spaces, dashes and any non-ASCII characters are dropped.
        string raw = new string(k.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        // Removes one leading "HZ". For example, "hz abcde-fghij-klmno-pqrst" becomes 20
        // characters, which are then grouped as "HZ-ABCDE-FGHIJ-KLMNO-PQRST".
        if (raw.StartsWith("HZ")) raw = raw[2..];
        // Any length other than 20 after prefix removal returns an empty string.
        if (raw.Length != 20) return "";
        return "HZ-" + string.Join("-", Enumerable.Range(0, 4).Select(i => raw.Substring(i * 5, 5)));
    }

    /// <summary>Lower-case hex SHA-256 of the text.</summary>
    public static string Hash(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
}
