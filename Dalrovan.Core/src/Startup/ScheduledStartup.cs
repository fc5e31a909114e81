/*
 * Turns a task's XML into a startup item only when one of its triggers fires at boot or logon,
 * using the task path as both its id and its command.
 */
using System.Xml.Linq;

namespace Dalrovan.Core.Startup;

/// <summary>
/// Parses one task's XML into a <see cref="StartupItem"/>. Only tasks triggered at boot or logon count
/// as startup - "Task Scheduler" is every background job Windows ever ran.
/// </summary>
public static class ScheduledStartup
{
    /// <summary>The task as a startup item, or null when it has no boot or logon trigger. It counts
    /// as enabled only if the task is enabled and at least one of those triggers isn't switched off.</summary>
    public static StartupItem? Parse(string name, string path, string xml, bool enabled)
    {
        var root = XDocument.Parse(xml).Root;
        if (root is null) return null;
        // Lookups use the root's own namespace, so they match whatever namespace the task document
        // declares.
        var ns = root.Name.Namespace;

        var triggers = root.Element(ns + "Triggers")?.Elements()
            .Where(t => t.Name == ns + "BootTrigger" || t.Name == ns + "LogonTrigger").ToArray();
        // A missing Triggers element and one with no boot or logon trigger both give null.
        if (triggers is not { Length: > 0 }) return null;

        return new()
        {
            Name = name,
            SystemId = path,
            Command = path,
            Source = StartupSource.ScheduledTask,
            Enabled = enabled && triggers.Any(t =>
            {
                // A missing Enabled element casts to null and counts as on; only "false" or "0"
                // switches a trigger off.
                var v = (string?)t.Element(ns + "Enabled");
                return v is not ("false" or "0");
            }),
        };
    }
}
