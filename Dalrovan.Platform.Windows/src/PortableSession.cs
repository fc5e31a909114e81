/*
 * Sets up a run from a portable kit once per process. Begin finds the kit from the running
 * executable's path and records the user folders a visit may touch. It then finishes any
 * interrupted earlier visit and starts a new one tied to this machine. Later code reads Kit,
 * Current and Footprint, and Licence builds a file-based licence store inside the kit.
 */
using System.Security.Cryptography;
using System.Text;
using Dalrovan.Core.Plans;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Tech;
using Microsoft.Win32;

namespace Dalrovan.Platform.Windows;

/// <summary>The state of a portable run, when the app runs from a portable kit.</summary>
public static class PortableSession
{
    public static PortableKit? Kit { get; private set; }
    public static PortableKit.Session? Current { get; private set; }
    public static VisitFootprint Footprint { get; private set; }

    /// <summary>Detects and begins a portable run: interrupted-visit clean-up and the record of this visit.
    /// Does nothing when the app is not running from a kit.</summary>
    public static void Begin()
    {
        // Kit is set last, so a repeat call does nothing once a run has begun.
        if (Kit is not null || PortableKit.Find(Environment.ProcessPath) is not { } kit) return;
        var folders = WindowsSystem.DiscoverFolders();
        Footprint = new VisitFootprint(folders.LocalAppData, folders.Temp,
            folders.Documents, folders.Home);
        var machine = Machine();
        // Clean-up of an earlier visit runs before the new visit is started.
        kit.FinishInterrupted(Footprint, machine);
        Current = kit.Start(Footprint, Environment.MachineName, machine);
        Kit = kit;
    }

    private static string Machine()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Only a SHA-256 hex digest of the machine GUID with a fixed prefix leaves this
            // method; when the value is missing or can't be read, an empty string is returned.
            return key?.GetValue("MachineGuid") is string guid
                ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("dalrovan visit " + guid)))
                : "";
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { return ""; }
    }

    /// <summary>The licence store of a portable run: the kit's keep folder, or the session's data folder
    /// when the kit has none.</summary>
    internal static ISecretStore Licence() => new PortableSecretStore(new FileSecretStore(
        Path.Combine(Kit!.KeepDirectory ?? Current!.DataDirectory, "licence.json"),
        b => b, b => b));
}
