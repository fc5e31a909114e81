/*
 * Keeps a case-insensitive set of paths that tools have listed. Add merges new paths and Contains
 * tests one path, both under the same lock, so any thread may call them.
 */
namespace Dalrovan.Core.Assistant;

/// <summary>
/// The paths the tools have actually listed this session, so actions only touch things the user
/// can already see, never some invented folder.
/// </summary>
public sealed class ScanIndex
{
    private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);

    private readonly Lock _lock = new();
    public void Add(IEnumerable<string> paths) { using (_lock.EnterScope()) { foreach (var p in paths) _paths.Add(p); } }
    public bool Contains(string path) { using (_lock.EnterScope()) { return _paths.Contains(path); } }
}
