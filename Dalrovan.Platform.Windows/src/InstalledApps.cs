/*
 * Builds a list of installed programs by reading uninstall entries from the 64-bit and 32-bit
 * machine registry views and the current user's hive, then adding Store-signed packages from the
 * package manager and sorting everything by name. Each registry entry keeps its hive label and key
 * name, so StillInstalled can later open that same entry again. UninstallAsync either removes a
 * Store package or starts the recorded uninstaller command. In both cases it decides the outcome
 * by calling StillInstalled rather than trusting what the removal itself reported, and for classic
 * programs it keeps polling the registry and the process list after the uninstaller exits.
 * MeasureInstall reports the bytes used by an install folder. Each app's last launch comes from
 * Explorer's UserAssist records, merged with those kept in launch-history.json and written back.
 */
using System.Diagnostics;
using System.Text.Json;
using Dalrovan.Core.Apps;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;
using Microsoft.Win32;

namespace Dalrovan.Platform.Windows;

public static class InstalledApps
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UserAssistKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";

    public static List<InstalledApp> Read(UserFolders folders)
    {
        var apps = new List<InstalledApp>();

        // The order of these three sources matters. The de-duplication below keeps the first
        // record of each group, so HKLM64 wins over HKLM32, and both win over HKCU.
        foreach (var (hive, view, source, scope) in new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM64", AppScope.SystemWide),
            (RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM32", AppScope.SystemWide),
            (RegistryHive.CurrentUser, RegistryView.Default, "HKCU", AppScope.User),
        })
        {
            // If one of the listed exceptions is thrown partway through a hive, the entries
            // already added from that hive stay in the list; only the rest of that hive is
            // skipped.
            try
            {
                // RegistryView.Registry32 on LocalMachine opens the 32-bit view, which is where
                // 32-bit installers write on a 64-bit system. Without it those programs would be
                // missed.
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(UninstallKey);
                if (uninstall is null) continue;
                foreach (var keyName in uninstall.GetSubKeyNames())
                {
                    using var key = uninstall.OpenSubKey(keyName);
                    if (key is null) continue;
                    var app = ReadEntry(key, keyName, source, scope);
                    if (app is not null) apps.Add(app);
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // A locked-down hive just contributes nothing.
            }
        }

        // The same program often appears under both hives; keep the system-wide record.
        var unique = apps
            .GroupBy(a => (Name: a.Name.ToLowerInvariant(), a.Version))
            .Select(g => g.First())
            .ToList();

        // Store packages are appended after de-duplication, so a program that has both a registry
        // entry and a package appears twice.
        unique.AddRange(StoreApps());
        // WithLaunchHistory is a lazy iterator, so its file and registry reads only happen when
        // ToList enumerates it here.
        return WithLaunchHistory(unique, folders).OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static InstalledApp? ReadEntry(RegistryKey k, string keyName, string source, AppScope scope)
    {
        var name = k.GetValue("DisplayName") as string;
        if (string.IsNullOrWhiteSpace(name)) return null;
        // This matches only a DWORD value of exactly 1. A missing value, or one stored as a
        // string, leaves the entry listed.
        if (k.GetValue("SystemComponent") is int sc && sc == 1) return null;   // hidden from Settings
        if (k.GetValue("ParentKeyName") is string { Length: > 0 }) return null; // a patch/update, not an app
        var releaseType = k.GetValue("ReleaseType") as string;
        // The check is a case-insensitive substring match, so a ReleaseType such as "Security
        // Update" or "hotfix" drops the entry.
        if (releaseType is not null && (releaseType.Contains("Update", StringComparison.OrdinalIgnoreCase)
                                     || releaseType.Contains("Hotfix", StringComparison.OrdinalIgnoreCase))) return null;

        var uninstall = k.GetValue("UninstallString") as string;
        // Only an eight-digit year-month-day string parses. Any other format, or a non-string
        // value, gives a null date instead of an error.
        DateTime? installDate = k.GetValue("InstallDate") as string is { } d
            && DateTime.TryParseExact(d, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed : null;

        // EstimatedSize is stored in kilobytes, and the 1024L factor turns it into bytes as a
        // long. For example, 2048 becomes 2,097,152 without int overflow. DisplayIcon keeps only
        // the part before the first comma, with quotes removed, so "app.exe,0" becomes app.exe.
        return new InstalledApp
        {
            Name = name.Trim(),
            Publisher = (k.GetValue("Publisher") as string)?.Trim(),
            Version = (k.GetValue("DisplayVersion") as string)?.Trim(),
            InstallLocation = (k.GetValue("InstallLocation") as string)?.Trim().Trim('"'),
            UninstallString = uninstall,
            QuietUninstallString = k.GetValue("QuietUninstallString") as string,
            MainExecutable = (k.GetValue("DisplayIcon") as string)?.Split(',')[0].Trim().Trim('"'),
            EstimatedSize = k.GetValue("EstimatedSize") is int kb ? kb * 1024L : 0,
            InstallDate = installDate,
            Scope = scope,
            WindowsInstaller = k.GetValue("WindowsInstaller") is int wi && wi == 1,
            KeyName = keyName,
            RegistrySource = source,
        };
    }

    private static IEnumerable<InstalledApp> StoreApps()
    {
        var list = new List<InstalledApp>();
        try
        {
            var packages = new global::Windows.Management.Deployment.PackageManager().FindPackagesForUser("");
            foreach (var p in packages)
            {
                try
                {
                    // Frameworks, resource packages and bundles are not apps a user installed
                    // directly, so they are skipped. Only Store-signed packages pass the next
                    // check, which leaves out sideloaded and developer packages.
                    if (p.IsFramework || p.IsResourcePackage || p.IsBundle) continue;
                    if (p.SignatureKind != global::Windows.ApplicationModel.PackageSignatureKind.Store) continue;
                    // The four version parts are joined with dots, for example 1.2.3.0.
                    var v = p.Id.Version;
                    list.Add(new InstalledApp
                    {
                        Name = string.IsNullOrWhiteSpace(p.DisplayName) ? p.Id.Name : p.DisplayName,
                        Publisher = p.PublisherDisplayName,
                        Version = $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}",
                        InstallLocation = SafeLocation(p),
                        InstallDate = p.InstalledDate.LocalDateTime,
                        Scope = AppScope.Store,
                        PackageFullName = p.Id.FullName,
                        PackageFamilyName = p.Id.FamilyName,
                    });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
                {
                    // A package we can't ask about — skip it.
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // No Store available on this build.
        }
        return list;
    }

    /// <summary>
    /// If reading the install folder throws one of the listed exceptions, the location becomes
    /// null. MeasureInstall then reports 0 for that package instead of the whole package being
    /// dropped.
    /// </summary>
    private static string? SafeLocation(global::Windows.ApplicationModel.Package p)
    { try { return p.InstalledLocation?.Path; } catch (Exception ex) when (ex is IOException or System.Runtime.InteropServices.COMException) { return null; } }

    /// <summary>
    /// Whether the program is still installed. Called before a removal for real, and again after the
    /// uninstaller exits to see whether it finished or was cancelled. This is what makes
    /// "Your program said it was done but is still there" answerable.
    /// </summary>
    public static bool StillInstalled(InstalledApp app)
    {
        if (app.IsStoreApp)
        {
            try
            {
                // An ArgumentException or COMException from the lookup counts as "not installed".
                // After a removal, UninstallAsync reports that as Removed.
                return new global::Windows.Management.Deployment.PackageManager().FindPackageForUser("", app.PackageFullName!) is not null;
            }
            catch (Exception ex) when (ex is ArgumentException or System.Runtime.InteropServices.COMException) { return false; }
        }
        // This maps the label stored by Read back to its hive and view. Any label other than the
        // two machine ones falls through to HKCU.
        var (hive, view) = app.RegistrySource switch
        {
            "HKLM64" => (RegistryHive.LocalMachine, RegistryView.Registry64),
            "HKLM32" => (RegistryHive.LocalMachine, RegistryView.Registry32),
            _        => (RegistryHive.CurrentUser, RegistryView.Default),
        };
        using var root = RegistryKey.OpenBaseKey(hive, view);
        // The program counts as installed exactly as long as its original uninstall subkey exists.
        // Other values under that key are not checked.
        using var key = root.OpenSubKey(UninstallKey + @"\" + app.KeyName);
        return key is not null;
    }

    /// <summary>
    /// Removes the program. A program's own uninstaller runs with its own kind of consent, and where
    /// a removal was blocked we never claim otherwise — the result says what actually happened.
    /// </summary>
    public static async Task<UninstallResult> UninstallAsync(
        InstalledApp app, UninstallPlan plan, IProgress<string>? progress, CancellationToken ct)
    {
        switch (plan.Kind)
        {
            // No command is run; the plan's own description is returned as the message.
            case UninstallKind.None:
                return new UninstallResult(UninstallOutcome.NoUninstaller, plan.Description);

            case UninstallKind.StorePackage:
                try
                {
                    progress?.Report($"Removing {app.Name}…");
                    // AsTask(ct) links the deployment operation to the cancellation token, so
                    // cancelling ends the wait with an exception instead of a result.
                    var result = await new global::Windows.Management.Deployment.PackageManager()
                        .RemovePackageAsync(app.PackageFullName!).AsTask(ct);
                    // The deployment's own verdict is **not** trusted: it can report failure
                    // with empty error text while the package is in fact gone. Re-check the
                    // catalog — the same standard the registry path uses — and report the
                    // genuine ending instead of a fabricated "couldn't remove".
                    if (!StillInstalled(app))
                        return new UninstallResult(UninstallOutcome.Removed, $"{app.Name} was removed.");
                    // If the package is still present, the deployment's error text is used when it
                    // has any. Otherwise a fixed message is used.
                    return new UninstallResult(UninstallOutcome.Blocked,
                        result.ErrorText is { Length: > 0 } text ? text : "Windows couldn't remove the app.");
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
                {
                    return new UninstallResult(UninstallOutcome.Failed, ex.Message);
                }

            default:
                // Every kind other than the two handled above is expected to carry a command.
                var command = plan.Command!;
                // Only rooted paths are checked for existence. A bare program name is left for the
                // shell to resolve.
                if (Path.IsPathRooted(command.Executable) && !File.Exists(command.Executable))
                    return new UninstallResult(UninstallOutcome.NoUninstaller, "The uninstaller is missing: " + command.Executable);

                Process? process;
                try
                {
                    progress?.Report($"Waiting for {app.Name}'s uninstaller…");
                    // A program's uninstaller is the publisher's own program; running it the way
                    // an uninstaller always runs (elevated when it asks) is the point of it.
                    process = Process.Start(new ProcessStartInfo(command.Executable, command.Arguments)
                    {
                        UseShellExecute = true,
                    });
                }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
                {
                    // Native error 1223 is treated as the user declining the elevation prompt. It
                    // is reported as Cancelled, separately from other start failures.
                    return new UninstallResult(UninstallOutcome.Cancelled,
                        "The administrator prompt was cancelled. Nothing was changed.");
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    return new UninstallResult(UninstallOutcome.Failed, ex.Message);
                }
                // With UseShellExecute, Process.Start can return null when no new process is
                // created, and in that case there is nothing to wait on. Cancelling ct here, or
                // during the delay below, throws out of the method instead of returning a result.
                if (process is not null) await process.WaitForExitAsync(ct);

                // The registry entry stays until the uninstaller has finished cleaning up — which for
                // a slow one means later — and some uninstallers stay resident afterwards. Wait for the
                // entry to go, then for the processes to go; an uninstaller that outlived its parent is
                // still writing, so fixing things around it is how leftovers happen.
                var deadline = DateTime.UtcNow.AddMinutes(15);
                // Here is how the loop ends when no uninstaller process is running but the entry
                // remains. The three passes raise the counter to 1, 2 and 3, with two-second
                // delays between them, and the third pass breaks about four seconds after exit. A
                // running uninstaller resets the count, so the wait can extend up to the 15-minute
                // deadline.
                int idleChecks = 0;
                while (DateTime.UtcNow < deadline)
                {
                    if (!StillInstalled(app))
                        return new UninstallResult(UninstallOutcome.Removed, $"{app.Name} was removed.");
                    // The entry can stay across a *downgrade-style* handoff: the visible process
                    // exited and a child finished the removal after it. A watch on the single root
                    // process misses that child, so look for any live process named like an
                    // uninstaller and hold the verdict open while one runs.
                    idleChecks = AnyUninstallerRunning() ? 0 : idleChecks + 1;
                    // Three quiet checks in a row means it is finished, not just slow to
                    // start its removal pass.
                    if (idleChecks >= 3) break;
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                }

                // This final check runs after either the three-pass break or the deadline, so an
                // entry removed in the last moments still counts as Removed.
                return StillInstalled(app)
                    ? new UninstallResult(UninstallOutcome.StillInstalled,
                        $"{app.Name} is still installed. The uninstaller may have been cancelled.")
                    : new UninstallResult(UninstallOutcome.Removed, $"{app.Name} was removed.");
        }
    }

    /// Whether any process that is plausibly an uninstaller is still alive. We match on the names
    /// uninstallers have in common rather than on a path recorded at install time, because that
    /// path is often the process that *already exited* by the time the removal work is being done.
    private static bool AnyUninstallerRunning()
    {
        // The scan covers every process on the system, not just those started from this call, so
        // an unrelated uninstaller that is running also holds the verdict open.
        foreach (var p in Process.GetProcesses())
        using (p)
        {
            string name;
            // Reading the name of a process that has already exited throws
            // InvalidOperationException; such processes are skipped.
            try { name = p.ProcessName.ToLowerInvariant(); } catch (InvalidOperationException) { continue; }
            if (name.StartsWith("unins") || name.StartsWith("au_") || name.StartsWith("un_a")
                || name.Contains("uninstall"))
                return true;
        }
        return false;
    }
    public static long MeasureInstall(InstalledApp app)
    {
        var location = app.InstallLocation;
        // The length test rejects bare drive roots such as "C:\", so a wrong InstallLocation never
        // measures a whole drive. Missing or nonexistent folders give 0.
        if (location is null || location.Length <= 3 || !Directory.Exists(location)) return 0;
        // The result is the Bytes of DiskUsage.Measure over the folder, called with a null second
        // argument and a default token, so the measurement cannot be cancelled.
        return DiskUsage.Measure(location, null, default).Bytes;
    }

    private static IEnumerable<InstalledApp> WithLaunchHistory(List<InstalledApp> apps, UserFolders f)
    {
        List<LaunchRecord> records;
        try
        {
            records = File.Exists(f.LaunchHistory)
                ? JsonSerializer.Deserialize<List<LaunchRecord>>(File.ReadAllText(f.LaunchHistory))
                  ?? new List<LaunchRecord>()
                : new List<LaunchRecord>();
        }
        catch (JsonException)
        {
            records = new List<LaunchRecord>();
        }
        var map = UserAssist.KnownFolderMap(f.ProgramFiles, f.ProgramFilesX86, f.WindowsDir, Path.Combine(f.WindowsDir, "System32"));
        var read = new List<LaunchRecord>();
        try
        {
            // Each {GUID}\Count key holds one value per program Explorer started: the name ROT13'd,
            // the data the binary record Decode reads.
            using var userAssist = Registry.CurrentUser.OpenSubKey(UserAssistKey);
            foreach (var guid in userAssist?.GetSubKeyNames() ?? [])
            {
                using var count = userAssist!.OpenSubKey(guid + @"\Count");
                if (count is null) continue;
                foreach (var name in count.GetValueNames())
                    if (UserAssist.Decode(name, count.GetValue(name) as byte[], map) is { } r) read.Add(r);
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // An unreadable UserAssist leaves only the records kept before.
        }
        // What is read now joins what was kept, newest per target (what was read now wins a tie), and
        // the file is written back, so launches outlast a cleared UserAssist.
        records = read.Concat(records).GroupBy(r => r.Target, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.MaxBy(r => r.LastRunUtc)!).ToList();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(f.LaunchHistory)!);
            File.WriteAllText(f.LaunchHistory + ".tmp", JsonSerializer.Serialize(records));
            File.Move(f.LaunchHistory + ".tmp", f.LaunchHistory, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The list is still dated from the records in hand; the next read writes the file.
        }
        // The apps keep their given order; each takes the newest launch and total count of the
        // records naming its executable or lying in its install folder.
        foreach (var a in apps)
        {
            var (last, launches) = UserAssist.LastLaunch(records, a.InstallLocation, a.MainExecutable);
            yield return a with { LastOpenedUtc = last, LaunchCount = launches };
        }
    }
}
