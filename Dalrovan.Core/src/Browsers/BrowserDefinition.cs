using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Browsers;

/// <summary>
/// One browser as the scanner knows it. Pure data — nothing here touches
/// the disk.
///
/// DataRoot holds the browser's profile data (cookies, logins, settings).
/// CacheRoot is everything the browser rebuilds on its own.
/// </summary>
public sealed record BrowserDefinition(
    string Id,
    string Name,
    BrowserEngine Engine,
    string[] ProcessNames,
    Func<UserFolders, string> DataRoot,
    Func<UserFolders, string>? CacheRoot = null);
