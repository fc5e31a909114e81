/*
 * Collects a flat list of ChangeDiff items from three sources in a fixed order: installed apps
 * tagged app, startup entries tagged startup, and the web, mail and PDF handlers tagged setting.
 * Each source is read inside its own catch, so a denied or unreadable source drops only its own
 * items and the rest are still returned. Cancellation is checked between the app and startup reads
 * and is also passed to StartupManager.
 */
using System.Security;
using Dalrovan.Core.Apps;
using Dalrovan.Core.Changes;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Startup;
using Microsoft.Win32;

namespace Dalrovan.Platform.Windows;

/// <summary>
/// Takes the lists of what is currently on the machine: installed apps, startup entries and the
/// default apps for the web, mail and PDF. A change is comparable only when it is computed the same
/// way every time, so each list is read the same way on every call.
/// </summary>
public static class ChangeSnapshot
{
    public static List<ChangeDiff.Item> Items(UserFolders folders, CancellationToken ct = default)
    {
        var items = new List<ChangeDiff.Item>();

        try
        {
            // A missing version becomes an empty string, so every app item carries a value that
            // can be compared.
            foreach (var a in InstalledApps.Read(folders))
                items.Add(new("app", a.Id, a.Name, a.Version ?? ""));
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { }

        ct.ThrowIfCancellationRequested();

        try
        {
            // The enabled state and the command share one value, such as on|path, so toggling an
            // entry and editing its command both change that value.
            foreach (var s in StartupManager.Read(folders, ct))
                items.Add(new("startup", s.Id, s.Name, (s.Enabled ? "on" : "off") + "|" + s.Command));
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { }

        // The registered handler. UserChoice does not name a friendly name, so the ProgId is mapped to one:
        // the mapping is what a person means by "Chrome has become the default", and a ProgId they have
        // never heard of is not it.
        (string Key, string Title, string Path)[] assoc =
        [
            ("default_browser", "Default browser", @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice"),
            ("default_mail", "Default mail app", @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice"),
            ("default_pdf", "Default PDF app", @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice"),
        ];

        foreach (var (key, title, path) in assoc)
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(path);
                // A missing key, or a ProgId that is not a string or is empty, leaves that default
                // out instead of reporting it as blank.
                if (k?.GetValue("ProgId") is not string progId || progId.Length == 0) continue;
                items.Add(new("setting", key, title, Friendly(progId)));
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { }
        }

        return items;
    }

    /// <summary>
    /// Prefixes are tested in order and the first match wins. A ProgId that matches none is
    /// returned unchanged, so an unknown handler still appears and can still be compared.
    /// </summary>
    internal static string Friendly(string progId)
    {
        // ProgIds carry suffixes, so they are matched by prefix rather than compared whole.
        if (progId.StartsWith("MSEdge", StringComparison.OrdinalIgnoreCase)) return "Microsoft Edge";
        if (progId.StartsWith("ChromeHTML", StringComparison.OrdinalIgnoreCase)) return "Google Chrome";
        if (progId.StartsWith("Firefox", StringComparison.OrdinalIgnoreCase)) return "Firefox";
        if (progId.StartsWith("Brave", StringComparison.OrdinalIgnoreCase)) return "Brave";
        if (progId.StartsWith("Opera", StringComparison.OrdinalIgnoreCase)) return "Opera";
        if (progId.StartsWith("Acrobat", StringComparison.OrdinalIgnoreCase) ||
            progId.StartsWith("AcroExch", StringComparison.OrdinalIgnoreCase)) return "Adobe Acrobat";
        if (progId.StartsWith("Outlook", StringComparison.OrdinalIgnoreCase)) return "Outlook";
        return progId;
    }
}
