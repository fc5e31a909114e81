/*
 * Decides whether one path may be deleted, and throws a SafetyViolationException whose kind says
 * why when it may not. The constructor turns the folder layout into normalized lists: approved
 * roots, protected system and user subtrees, exact container folders, folders whose direct
 * children are containers, and exclusions, resolving each through the probe so links don't hide
 * the real location. Validate canonicalizes a path through its resolved parent, then runs its
 * checks in a fixed order: protected names, containers, approved roots, folders that hold a
 * protected location, exclusions, and finally the item's own link, system and cloud attributes.
 * IsRemovable wraps Validate as a bool, and ShouldScan is a lighter pre-filter for scanners.
 */
namespace Dalrovan.Core.Safety;

/// <summary>
/// The validator every deletion goes through, for paths from any source — scanners,
/// external rules, exclusions, restored history. A path is removable only when
///   - it's well-formed after traversal normalization and inside an approved root;
///   - it isn't a root, a container, or a protected system/user-data location;
///   - no component resolves through a link or junction (closes the reparse bypass);
///   - it isn't excluded, isn't a system file, and isn't a cloud placeholder.
/// </summary>
public sealed class FileSafetyValidator
{
    private readonly IFileSystemProbe _probe;
    private readonly string _home;
    private readonly string _systemDrive;
    private readonly string[] _approvedRoots;
    private readonly string[] _protectedSystem;
    private readonly string[] _protectedUser;
    private readonly HashSet<string> _containers;
    private readonly string[] _directChildContainers;
    private readonly string[] _excluded;
    private readonly string[] _appDataRoots;

    public FileSafetyValidator(
        UserFolders folders,
        IFileSystemProbe probe,
        IEnumerable<string>? excludedPaths = null,
        IEnumerable<string>? extraApprovedRoots = null)
    {
        // Assigned first because the N helper calls Resolve, which uses the probe; _home must
        // likewise be set before any H call.
        _probe = probe;
        _home = N(folders.Home);
        // The system drive is normalized but not resolved through the probe, unlike the folders
        // passed through N.
        _systemDrive = WinPath.Normalize(folders.SystemDrive);

        var local = N(folders.LocalAppData);
        var roaming = N(folders.RoamingAppData);
        var localLow = N(folders.LocalLow);
        var temp = N(folders.Temp);

        // Approved roots: the places scanners remove from. A whole temp root and the home
        // folder are explicit grants; everything inside them still has to pass the checks
        // against it below (protected subtrees, containers, exclusions, links).
        var roots = new List<string> { _home, temp };
        // Extra roots that fail normalization are dropped silently; valid ones are resolved so a
        // grant given through a link covers its real target.
        foreach (var extra in extraApprovedRoots ?? [])
        {
            if (WinPath.TryNormalize(extra, out var canon, out _))
            {
                roots.Add(Resolve(canon));
            }
        }
        // Duplicates under WinPath.Comparer are removed, for example an extra root that equals the
        // home folder once resolved.
        _approvedRoots = roots.Distinct(WinPath.Comparer).ToArray();

        // Never removable: Windows itself, and anything that only exists to run or be
        // restored (Recovery/Boot/EFI would make the machine unbootable).
        _protectedSystem =
        [
            N(folders.WindowsDir),
            N(folders.ProgramFiles),
            N(folders.ProgramFilesX86),
            WinPath.Combine(N(folders.ProgramData), "Microsoft"),
            WinPath.Combine(N(folders.ProgramData), "Packages"),
            WinPath.Combine(_systemDrive, "Recovery"),
            WinPath.Combine(_systemDrive, "Boot"),
            WinPath.Combine(_systemDrive, "EFI"),
            WinPath.Combine(_systemDrive, "PerfLogs"),
            WinPath.Combine(_systemDrive, "Config.Msi"),
            WinPath.Combine(_systemDrive, "Windows.old"),
            WinPath.Combine(_systemDrive, "Documents and Settings"),
            // AppData subtrees that hold installed apps and shell state.
            L(@"Microsoft\WindowsApps"),
            L("Packages"),
            L(@"Microsoft\Windows\UsrClass.dat"),
            L(@"Microsoft\Windows\Shell"),
            L(@"Microsoft\Windows\WinX"),
            L(@"Package Cache"),
            L(@"Microsoft\WinGet\Packages"),
            L("Programs"),
        ];

        // Never removable: credentials, keys, saved logons, certificates, and day-to-day
        // user work (shortcuts, recent items, mail) that no category may ever delete.
        _protectedUser =
        [
            H(".ssh"), H(".gnupg"), H(".aws"), H(".azure"), H(".kube"), H(".docker"),
            H(@".config\gcloud"),
            H(".git-credentials"), H(".netrc"), H(".password-store"),
            R(@"Microsoft\Protect"),
            R(@"Microsoft\Credentials"),
            R(@"Microsoft\Crypto"),
            R(@"Microsoft\SystemCertificates"),
            R(@"Microsoft\Vault"),
            R(@"Microsoft\Windows\Start Menu"),
            R(@"Microsoft\Windows\Recent"),
            // Account broker, sign-in state, sync state and notifications.
            L(@"Microsoft\Credentials"),
            L(@"Microsoft\Vault"),
            L(@"Microsoft\Crypto"),
            L(@"Microsoft\Protect"),
            L(@"Microsoft\Outlook"),
            L(@"Microsoft\Windows\INetCookies"),
            L(@"Microsoft\IdentityCache"),
            L(@"Microsoft\TokenBroker"),
            L(@"Microsoft\OneAuth"),
            L(@"Microsoft\Windows\CloudStore"),
            L(@"Microsoft\Windows\Notifications"),
            L(@"ConnectedDevicesPlatform"),
            // Mail and browser profiles.
            R(@"Thunderbird\Profiles"),
            R(@"Mozilla\Firefox\Profiles"),
        ];

        // Exact-match set: only the folder itself is refused, not anything inside it, so the temp
        // folder is refused while a file under it goes on to the later checks.
        _containers = new HashSet<string>(WinPath.Comparer)
        {
            _home, _systemDrive, local, roaming, localLow, temp,
        };
        string[] homeContainers =
        [
            "AppData",
            "Desktop", "Documents", "Downloads", "Pictures", "Music", "Videos",
            "Favorites", "Links", "Contacts", "Saved Games", "Searches", "OneDrive",
            @"source", @"source\repos",
            @".nuget", ".gradle", @".gradle\caches", @".gradle\wrapper", ".m2", ".cargo",
            @".cargo\registry", ".bun", @".bun\install", ".cache", ".local", ".vscode",
            "go", @"go\pkg", @"Documents\GitHub",
        ];
        foreach (var rel in homeContainers)
        {
            _containers.Add(H(rel));
        }
        foreach (var known in new[]
        {
            folders.Downloads, folders.Desktop, folders.Documents,
            folders.Pictures, folders.Music, folders.Videos,
        })
        {
            _containers.Add(N(known));
        }
        // Grouping folders inside caches/AppData that themselves must never be removed,
        // even when a catalog regex matches one of their direct children.
        string[] localGroupings =
        [
            "Microsoft", @"Microsoft\Windows", @"Microsoft\Windows\Explorer",
            @"Microsoft\Windows\WER", @"Microsoft\Windows\INetCache", "CrashDumps",
            "npm-cache", "Yarn", @"Yarn\Cache", "pnpm", @"pnpm\store", "pip",
            @"pip\cache", "NuGet", @"NuGet\v3-cache", "go-build", "D3DSCache", "SquirrelTemp",
            "uv", @"uv\cache", "Docker", "JetBrains", @"Microsoft\VisualStudio",
        ];
        foreach (var rel in localGroupings)
        {
            _containers.Add(L(rel));
        }
        foreach (var rel in new[] { "Microsoft", @"Microsoft\Windows", "Code", "npm" })
        {
            _containers.Add(R(rel));
        }
        // Approved roots are containers too, so cleanup may empty a root but never delete the root
        // folder itself.
        foreach (var root in _approvedRoots)
        {
            _containers.Add(root);
        }
        // Only the cloud root folders themselves join the set; items inside them face the usual
        // checks, including the cloud-only attribute test.
        foreach (var cloudRoot in folders.CloudRoots)
        {
            if (WinPath.TryNormalize(cloudRoot, out var canon, out _))
            {
                _containers.Add(Resolve(canon));
            }
        }

        // Direct children of the AppData roots, the system drive and C:\Users are
        // containers too; only items deeper inside are removable.
        _directChildContainers = [local, roaming, localLow, _systemDrive, WinPath.Combine(_systemDrive, "Users")];
        // Only these three roots can be relaxed by allowAppDataFolder; direct children of the
        // system drive and the Users folder stay refused.
        _appDataRoots = [local, roaming, localLow];

        // Exclusions may contain environment variables, e.g. %TEMP%\keep expands to the temp path
        // before normalizing; entries that fail normalization become null and OfType drops them.
        _excluded = (excludedPaths ?? [])
            .Select(p =>
            {
                var expanded = Environment.ExpandEnvironmentVariables(p);
                return WinPath.TryNormalize(expanded, out var canon, out _) ? Resolve(canon) : null;
            })
            .OfType<string>()
            .ToArray();

        // Path helpers used while building the lists above.
        string N(string p) => Resolve(WinPath.Normalize(p));
        // H, L and R only join text onto bases that are already resolved; unlike N, they don't
        // resolve the combined path through the probe.
        string H(string rel) => WinPath.Combine(_home, rel);
        // AppData\Local / Roaming prefixes for the protected lists.
        string L(string rel) => WinPath.Combine(local, rel);
        string R(string rel) => WinPath.Combine(roaming, rel);
    }

    /// <summary>The normalized roots scanners are allowed to remove from.</summary>
    public IReadOnlyList<string> ApprovedRoots => _approvedRoots;

    /// <summary>
    /// Validates a path for removal and returns its canonical form (parent resolved
    /// through the filesystem so an ancestor junction can't smuggle it out of bounds).
    /// </summary>
    /// <param name="allowAppDataFolder">
    /// True only for the Apps leftover-folder phase, which deletes a named folder directly
    /// under an AppData grouping root (Roaming/Local/LocalLow) — normally refused as a
    /// "user data container" — but only after every other safety check still passes.
    /// </param>
    public string Validate(string path, bool allowAppDataFolder = false)
    {
        // A normalization failure passes the normalizer's reason into the exception message.
        if (!WinPath.TryNormalize(path, out var normalized, out var reason))
        {
            throw new SafetyViolationException(ViolationKind.InvalidPath, path, reason);
        }
        // A path with no parent, such as a drive root, is refused as a container before the
        // filesystem is touched.
        var parentString = WinPath.Parent(normalized)
            ?? throw new SafetyViolationException(ViolationKind.ContainerFolder, normalized);
        // Only the parent is resolved; the last component keeps its name, so if it is itself a
        // link, GetInfo reports the link and the IsLink check below refuses it rather than
        // following it.
        var resolvedParent = _probe.ResolveDirectory(parentString)
            ?? throw new SafetyViolationException(ViolationKind.Missing, normalized);
        if (!WinPath.TryNormalize(resolvedParent, out var canonicalParent, out reason))
        {
            throw new SafetyViolationException(ViolationKind.InvalidPath, resolvedParent, reason);
        }
        // Every later check uses this form: if the probe resolves parent folder X to Y, then
        // X\cache.tmp becomes Y\cache.tmp.
        var canonical = WinPath.Combine(canonicalParent, WinPath.FileName(normalized));

        // A missing item is refused here, before any location check runs.
        var info = _probe.GetInfo(canonical)
            ?? throw new SafetyViolationException(ViolationKind.Missing, canonical);

        // Protected locations, including any name that only ever means "protected" and
        // a registry hive in the profile folder.
        if (WinPath.IsInsideAny(canonical, _protectedSystem)
            || WinPath.Components(canonical).Any(ProtectedComponentNames.Contains))
        {
            throw new SafetyViolationException(ViolationKind.ProtectedSystemLocation, canonical);
        }
        if (WinPath.IsInsideAny(canonical, _protectedUser)
            || IsRegistryHive(canonical)
            || WinPath.Components(canonical).Any(ProtectedFileNames.Contains))
        {
            throw new SafetyViolationException(ViolationKind.ProtectedUserData, canonical);
        }

        // Containers: the roots scanners remove from and the folders that hold everything.
        // Deleting one directly would be a one-click "delete my whole profile" mistake.
        bool appDataLeftover = allowAppDataFolder && _appDataRoots.Any(r => WinPath.IsDirectChild(canonical, r));
        if (_containers.Contains(canonical)
            || (!appDataLeftover && _directChildContainers.Any(c => WinPath.IsDirectChild(canonical, c))))
        {
            throw new SafetyViolationException(ViolationKind.ContainerFolder, canonical);
        }

        // Approved roots: the only places cleanup deletes from.
        if (!WinPath.IsInsideAny(canonical, _approvedRoots))
        {
            // Checked after the container test, so an approved root itself reports ContainerFolder
            // rather than this kind.
            throw new SafetyViolationException(ViolationKind.OutsideApprovedLocations, canonical);
        }

        // A folder that holds a protected location is refused as that location is, since deleting
        // the folder would take the location with it.
        if (_protectedSystem.Any(p => WinPath.IsInside(p, canonical)))
        {
            throw new SafetyViolationException(ViolationKind.ProtectedSystemLocation, canonical);
        }
        if (_protectedUser.Any(p => WinPath.IsInside(p, canonical)))
        {
            throw new SafetyViolationException(ViolationKind.ProtectedUserData, canonical);
        }

        // Tested both ways round, so a folder holding an excluded path is refused as well as
        // anything under it, since deleting the parent would take the excluded path with it.
        foreach (var excludedPath in _excluded)
        {
            if (WinPath.IsInside(canonical, excludedPath)
                || WinPath.IsInside(excludedPath, canonical))
            {
                throw new SafetyViolationException(ViolationKind.UserExcluded, canonical);
            }
        }

        // Attribute checks come last and use the info read for the canonical path, so links,
        // system-marked items and cloud placeholders are refused even inside approved roots.
        if (info.IsLink)
        {
            throw new SafetyViolationException(ViolationKind.Link, canonical);
        }
        if (info.IsSystem)
        {
            throw new SafetyViolationException(ViolationKind.SystemFile, canonical);
        }
        if (info.IsCloudOnly)
        {
            throw new SafetyViolationException(ViolationKind.CloudOnly, canonical);
        }
        // The returned canonical path is the one every check above was applied to.
        return canonical;
    }

    public bool IsRemovable(string path) => IsRemovable(path, false);

    public bool IsRemovable(string path, bool allowAppDataFolder)
    {
        // Only SafetyViolationException becomes false; any other exception, such as one thrown by
        // the probe, still propagates.
        try { Validate(path, allowAppDataFolder); return true; }
        catch (SafetyViolationException) { return false; }
    }

    /// <summary>
    /// Whether scanners may even look at a path. Protected-location roots are excluded so a
    /// scanner can't catalogue (and then propose deleting) credentials or account containers.
    /// Excluded paths are skipped too.
    /// </summary>
    public bool ShouldScan(string path)
    {
        // Unlike Validate, this works on the normalized text alone, without the probe, and skips
        // the container and approved-root checks, so a true result doesn't mean the path is
        // removable.
        if (!WinPath.TryNormalize(path, out var normalized, out _))
        {
            return false;
        }
        if (WinPath.IsInsideAny(normalized, _protectedSystem)
            || WinPath.IsInsideAny(normalized, _protectedUser)
            || WinPath.Components(normalized).Any(ProtectedComponentNames.Contains))
        {
            return false;
        }
        // Only paths inside an exclusion are skipped; a parent of an exclusion is still scanned so
        // its other children can be found.
        return !_excluded.Any(e => WinPath.IsInside(normalized, e));
    }

    private bool IsRegistryHive(string canonical)
    {
        var file = WinPath.FileName(canonical);
        // Matches files directly in the home folder, e.g. NTUSER.DAT or ntuser.ini; a same-named
        // file deeper in the profile isn't caught by this rule.
        return WinPath.IsDirectChild(canonical, _home)
               && (file.StartsWith("NTUSER.", StringComparison.OrdinalIgnoreCase)
                   || file.StartsWith("ntuser", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Resolves a configured root through any links so grants follow the real path.</summary>
    private string Resolve(string normalized)
    {
        // If the probe returns null or a path that won't normalize, the input is kept unchanged,
        // so a configured folder that doesn't resolve is still listed.
        var resolved = _probe.ResolveDirectory(normalized);
        return resolved is not null && WinPath.TryNormalize(resolved, out var canon, out _)
            ? canon
            : normalized;
    }

    /// <summary>Names that are protected wherever they appear in a path.</summary>
    private static readonly HashSet<string> ProtectedComponentNames = new(WinPath.Comparer)
    {
        "$Recycle.Bin", "System Volume Information", "$WinREAgent", "$SysReset", "$Windows.~BT", "$Windows.~WS",
    };

    /// <summary>File names that are protected wherever they appear (browser logins, address book, wallets…).</summary>
    private static readonly HashSet<string> ProtectedFileNames = new(WinPath.Comparer)
    {
        "Login Data", "Login Data-journal", "Login Data For Account", "Login Data For Account-journal",
        "Web Data", "Web Data-journal", "Bookmarks", "Bookmarks.bak", "Preferences",
        "Secure Preferences", "Local State", "key3.db", "key4.db", "logins.json",
        "logins-backup.json", "cert9.db", "places.sqlite", "favicons.sqlite", "Wallet",
        "Extension State",
    };
}
