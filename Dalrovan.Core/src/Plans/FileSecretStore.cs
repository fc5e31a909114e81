/*
 * Keeps a name-to-value dictionary as JSON in one file, passed through the given protect function
 * on write and the unprotect function on read. Every Get and Set rereads the whole file under this
 * instance's lock. Set rewrites the whole dictionary.
 */
using System.Text.Json;

namespace Dalrovan.Core.Plans;

/// <summary>
/// Stores small secrets, such as access tokens, in a file encrypted and decrypted by the
/// functions it is given.
/// </summary>
public sealed class FileSecretStore(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect) : ISecretStore
{
    private string _path = path;
    private Func<byte[], byte[]> _protect = protect;
    private Func<byte[], byte[]> _unprotect = unprotect;
    private readonly object _gate = new();

    private Dictionary<string, string?> Read()
    {
        try
        {
            var bytes = File.ReadAllBytes(_path);
            return JsonSerializer.Deserialize<Dictionary<string, string?>>(_unprotect(bytes)) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException or
                                      System.Security.Cryptography.CryptographicException or
                                      UnauthorizedAccessException)
        {
            // A missing, unreadable or undecryptable file, or bad JSON, all read as an empty
            // store. Get then returns null, and a following Set writes a new store holding only
            // that one entry.
            return [];
        }
    }

    public string? Get(string name)
    {
        lock (_gate)
        {
            return Read().GetValueOrDefault(name);
        }
    }

    public void Set(string name, string? value)
    {
        lock (_gate)
        {
            var secrets = Read();
            // A null value removes the name rather than storing null.
            if (value is null)
                secrets.Remove(name);
            else
                secrets[name] = value;

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            // Written to a temporary file first and moved over, so an interrupted write does
            // not leave a half-written store.
            File.WriteAllBytes(temporary, _protect(JsonSerializer.SerializeToUtf8Bytes(secrets)));
            // Replaces any existing store file in one move.
            File.Move(temporary, _path, overwrite: true);
        }
    }
}
