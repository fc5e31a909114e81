/*
 * Wraps another secret store, keeping the entry named "key" only in memory and passing every other
 * name through unchanged.
 */
using Dalrovan.Core.Plans;

namespace Dalrovan.Core.Tech;

/// <summary>
/// Secrets for a portable visit: the API key is held in memory for the visit and never written; everything
/// else goes to the given store.
/// </summary>
public sealed class PortableSecretStore : ISecretStore
{
    private readonly ISecretStore _file;
    /// <summary>
    /// This is null until it is set, and it is lost when the object goes away.
    /// </summary>
    private string? _key;

    public PortableSecretStore(ISecretStore file) => _file = file;

    public string? Get(string name) => name == "key" ? _key : _file.Get(name);
    public void Set(string name, string? value)
    {
        if (name == "key") _key = value; else _file.Set(name, value);
    }
}
