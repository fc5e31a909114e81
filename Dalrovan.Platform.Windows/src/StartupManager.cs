/*
 * Collects every program Windows starts at sign-in or boot into one sorted list of StartupItem
 * records, and turns per-user ones on or off. Read calls one reader per source in turn. Each
 * reader appends to the shared list and swallows its own access failures, while cancellation from
 * the token passes out of Read. Enabled state comes from StartupApproved binary values, and
 * SetEnabled writes the same kind of value back under the item's Name, so the next Read shows the
 * change. The remaining methods only launch Task Manager or an MMC console.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Startup;
using Microsoft.Win32;

namespace Dalrovan.Platform.Windows;

/// <summary>Read-only enumeration of the Windows startup surface plus the one reversible action</summary>
/// <remarks>
/// Disabling and re-enabling are driven by the binary payload Windows itself writes under
/// StartupApproved, so Dalrovan's change shows up in Task Manager and can be undone by either.
///
/// Enumeration never throws: every source reads defensively and simply yields nothing when its keys are
/// locked down, absent or in a shape Windows no longer uses. The startup screen always opens, which
/// matters most exactly on the machines a managed IT policy has stripped to the bone.
///
/// Deliberately not here: InprocServer32 and ShellServiceObjectDelayLoad. Unlike everything above they are
/// loaded by near every program on the machine, including Microsoft's own shell and browsers, so the
/// signals that make a startup item a finding say nothing about them. They are documented as out of
/// scope rather than included and half-right.
/// </remarks>
public static class StartupManager
{
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Ends with a backslash so the readers and SetEnabled can append a subkey name directly,
    /// giving for example Approved + "Run32" or Approved + "StartupFolder".
    /// </summary>
    const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    public static List<StartupItem> Read(UserFolders folders, CancellationToken ct = default)
    {
        // Shared by all readers; each only appends, so one source failing never removes another's
        // entries.
        var items = new List<StartupItem>();

        ReadRun(items, RegistryHive.CurrentUser, RegistryView.Default, StartupSource.UserRun, "Run", folders);
        ReadRun(items, RegistryHive.LocalMachine, RegistryView.Registry64, StartupSource.MachineRun, "Run", folders);
        // The 32-bit view reaches the redirected machine Run key on 64-bit Windows, while the Run32
        // approval key is opened through the 64-bit view.
        ReadRun(items, RegistryHive.LocalMachine, RegistryView.Registry32, StartupSource.MachineRun32, "Run32", folders);

        ReadFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            RegistryHive.CurrentUser, StartupSource.UserStartupFolder, folders);
        ReadFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            RegistryHive.LocalMachine, StartupSource.CommonStartupFolder, folders);

        // Both take the token, and their ThrowIfCancellationRequested calls raise
        // OperationCanceledException, which none of the catch filters match, so a cancel leaves
        // Read with no list at all.
        ReadScheduledTasks(items, ct);
        ReadAutoServices(items, folders, ct);

        // Disabled last and each group by name, so the list reads the same way on every run
        return items
            .OrderBy(i => !i.Enabled)
            .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Registered tasks, by walking the scheduler's own folder tree.
    /// </summary>
    /// <remarks>
    /// Walked through every folder, hidden tasks included, because a shallow walk finds no more than
    /// the handful of tasks installed in the root folder. Which tasks count as startup items is
    /// decided from each task's own definition.
    /// </remarks>
    static void ReadScheduledTasks(List<StartupItem> items, CancellationToken ct)
    {
        // Service availability is established rather than assumed
        try
        {
            // Returns null when the ProgID is not registered, which ends the walk with nothing
            // added.
            var type = Type.GetTypeFromProgID("Schedule.Service");
            if (type is null) return;

            dynamic? scheduler = Activator.CreateInstance(type);
            if (scheduler is null) return;
            scheduler.Connect();

            // A stack makes the walk depth-first; the visiting order does not matter because Read
            // sorts the result afterwards.
            var folders = new Stack<dynamic>();
            folders.Push(scheduler.GetFolder("\\"));

            while (folders.TryPop(out var folder))
            {
                ct.ThrowIfCancellationRequested();

                try
                {
                    // Dynamic over a COM collection is enumerated through IEnumerable, not IEnumerable<T>
                    foreach (var sub in (System.Collections.IEnumerable)folder.GetFolders(0))
                        folders.Push(sub);

                    foreach (dynamic task in (System.Collections.IEnumerable)folder.GetTasks(1))
                    {
                        ct.ThrowIfCancellationRequested();

                        try
                        {
                            string name = task.Name;
                            string path = task.Path;
                            // Reading a definition can fail with COMException, for example when
                            // access is denied; the inner catch skips just that task.
                            string xml = task.Xml;

                            // Parse alone decides; a null result means the task is not treated as
                            // a startup item and is dropped.
                            StartupItem? item = ScheduledStartup.Parse(name, path, xml, (bool)task.Enabled);

                            if (item is not null)
                                items.Add(item);
                        }
                        catch (Exception ex) when (ex is COMException or System.Xml.XmlException)
                        {
                            // One unreadable definition does not stop the rest of the walk
                        }
                    }
                }
                catch (COMException)
                {
                    // One unreadable folder does not stop the rest of the walk either
                }
            }
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
        {
            // The task scheduler is unavailable on stripped-down Windows images. Everything above still shows.
        }
    }

    /// <summary>Services configured to start automatically</summary>
    /// <remarks>
    /// WMI rather than reading the Services key by hand, because the image path there is a REG_EXPAND_SZ.
    /// </remarks>
    static void ReadAutoServices( List<StartupItem> items, UserFolders folders, CancellationToken ct)
    {
        try
        {
            // Only StartMode 'Auto' is selected, so manual and disabled services never appear.
            using var s = new ManagementObjectSearcher(
                "SELECT Name, DisplayName, PathName FROM Win32_Service WHERE StartMode = 'Auto'");
            using var found = s.Get();

            foreach (ManagementObject o in found)
            {
                // Disposes each ManagementObject at the end of its iteration, including when the
                // null-name check skips it.
                using var svc = o;
                ct.ThrowIfCancellationRequested();

                var name = o["Name"] as string;
                if (name is null) continue;

                // Falls back to the service key name when WMI gives no display name.
                var display = o["DisplayName"] as string ?? name;
                // An empty string rather than null when PathName is missing, so ExecutableOf
                // always receives a string.
                var command = o["PathName"] as string ?? "";
                var exe = StartupApproved.ExecutableOf(command);

                // Name shows the display name while SystemId keeps the service key name; Enabled
                // and the disabled time are not set here.
                items.Add(new StartupItem
                {
                    Name = display,
                    SystemId = name,
                    Source = StartupSource.WindowsService,
                    Command = command,
                    Executable = exe,
                    Publisher = Publisher(exe),
                    IsWindowsComponent =
                        StartupApproved.LooksLikeWindowsComponent(display, exe, folders.WindowsDir)
                });
            }
        }
        catch (Exception ex) when (ex is COMException or ManagementException or UnauthorizedAccessException)
        {
            // WMI can be locked down or momentarily unavailable; enumeration still completes
        }
    }

    static void ReadRun(List<StartupItem> items, RegistryHive hive, RegistryView view,
        StartupSource source, string approvedName, UserFolders f)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var run = root.OpenSubKey(Run);
            // approvedName picks the approval subkey, "Run" or "Run32", under the same hive as the
            // Run key but always in the 64-bit view, where Windows keeps both.
            using var approvedRoot = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var approved = approvedRoot.OpenSubKey(Approved + approvedName);

            // A missing Run key yields an empty loop instead of an exception, which is also why
            // run! below cannot be null.
            foreach (var name in run?.GetValueNames() ?? Array.Empty<string>())
            {
                // The unnamed default value comes back as an empty name and is skipped.
                if (name.Length == 0) continue;
                // Values that are not strings, such as DWORD, binary or multi-string, are skipped.
                if (run!.GetValue(name) is not string command) continue;

                // A missing approval key or value gives null, and IsEnabled and DisabledSince
                // receive that null as is.
                var binary = approved?.GetValue(name) as byte[];
                var exe = StartupApproved.ExecutableOf(command);

                items.Add(new StartupItem
                {
                    Name = name,
                    Command = command,
                    Source = source,
                    Enabled = StartupApproved.IsEnabled(binary),
                    DisabledSinceUtc = StartupApproved.DisabledSince(binary),
                    Executable = exe,
                    Publisher = Publisher(exe),
                    IsWindowsComponent = StartupApproved.LooksLikeWindowsComponent(name, exe, f.WindowsDir)
                });
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Some of these keys are protected on managed machines; the rest still enumerates
        }
    }

    /// <summary>
    /// Lists the files in one startup folder, reading approval state from the given hive's
    /// StartupFolder key.
    /// </summary>
    static void ReadFolder(List<StartupItem> items, string folder, RegistryHive hive, StartupSource source, UserFolders f)
    {
        // GetFolderPath can return an empty string, and the folder may not exist on a given
        // machine.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return;

        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using var approved = root.OpenSubKey(Approved + "StartupFolder");

            // Top level only; files in subfolders are not listed.
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(path);
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Looked up by the full file name with extension, for example "App.lnk", which is
                // also the Name that SetEnabled later writes under.
                var binary = approved?.GetValue(name) as byte[];
                // A .lnk is a shortcut, not the program
                var exe = name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? null : path;

                items.Add(new StartupItem
                {
                    Name = name,
                    Command = path,
                    Source = source,
                    Enabled = StartupApproved.IsEnabled(binary),
                    DisabledSinceUtc = StartupApproved.DisabledSince(binary),
                    Executable = exe,
                    Publisher = Publisher(exe)
                });
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Folder redirection or policy can refuse access
        }
    }

    static string? Publisher(string? exe)
    {
        try
        {
            // A null executable, as with shortcuts, gives no publisher without touching the disk.
            if (exe is null || !File.Exists(exe)) return null;

            // Version information is what Task Manager shows, and what has no publisher at all shows nothing here
            var company = FileVersionInfo.GetVersionInfo(exe).CompanyName?.Trim();
            // A company name made only of spaces becomes empty after Trim and is reported as null.
            return string.IsNullOrEmpty(company) ? null : company;
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException)
        {
            // A file that disappears or is locked between the check and the read gives no
            // publisher rather than an error.
            return null;
        }
    }

    /// <summary>Turns a program off at sign-in, or on again</summary>
    /// <remarks>
    /// Per-user only: the HKLM value and the common folder need elevation and change every account,
    /// and touching another user's choices is outside Dalrovan's contract entirely.
    /// </remarks>
    public static void SetEnabled(StartupItem item, bool enabled, AuditLog log)
    {
        // Nothing is written to the registry and nothing is logged when the item cannot be
        // changed.
        if (!item.CanChange)
            throw new InvalidOperationException(
                "Dalrovan only changes your own startup items. Use Task Manager › Startup apps for this one.");

        // Only UserRun maps to "Run"; every other changeable item is written under
        // StartupFolder, the key ReadFolder reads for the per-user folder.
        var subkey = item.Source == StartupSource.UserRun ? "Run" : "StartupFolder";

        // CreateSubKey opens the key or creates it, so the first toggle works on an account that
        // has never had one.
        using var key = Registry.CurrentUser.CreateSubKey(Approved + subkey, writable: true)!;
        // Writes under the same value name the readers look up, so the next Read reflects the
        // switch; the payload is stamped with the current UTC time.
        key.SetValue(item.Name, StartupApproved.Encode(enabled, DateTime.UtcNow), RegistryValueKind.Binary);

        // Reversible and low stakes, so no before-image: there is no destructive work to undo, only a switch to throw
        log.Append(new AuditEntry
        {
            Kind = CleanupKind.StartupChange,
            Summary = (enabled ? "Turned on" : "Turned off") + " " + item.Name + " at sign-in"
        });
    }

    /// <summary>Opens the one place that can alter a machine-wide startup entry</summary>
    public static void OpenTaskManager()
    {
        try
        {
            // Shell execution lets Windows resolve taskmgr.exe; a refused launch raises
            // Win32Exception, which is ignored.
            Process.Start(new ProcessStartInfo("taskmgr.exe", "/0 /startup") { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // nothing useful to add beyond refusing;
        }
    }

    /// <summary>Opens the appropriate system console for a scheduled task or service</summary>
    /// <remarks>argument is system-resolved, not user-controlled</remarks>
    public static void OpenSystemConsole(StartupSource source)
    {
        // Scheduled tasks map to the Task Scheduler console and services to the Services console;
        // every other source falls back to Task Manager.
        var console = source == StartupSource.ScheduledTask ? "taskschd.msc"
            : source == StartupSource.WindowsService ? "services.msc" : null;
        if (console is null) { OpenTaskManager(); return; }

        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // Both mmc.exe and the console are taken from the System folder by full path rather than
        // the search path, and ArgumentList quotes the console path. Unlike OpenTaskManager, a
        // failed launch here is not caught and reaches the caller.
        Process.Start(new ProcessStartInfo(Path.Combine(system, "mmc.exe"))
            { ArgumentList = { Path.Combine(system, console) }, UseShellExecute = true });
    }
}
