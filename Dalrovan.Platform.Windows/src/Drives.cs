/*
 * Enumerates physical disks and gathers what each reports about itself, combining raw device
 * control calls on PhysicalDrive handles with queries to the Windows storage WMI namespace. Read
 * first builds two lookups keyed by disk number: the WMI record and the mounted volumes. It then
 * probes drive numbers 0 to 31 and joins each opened handle with those lookups, its descriptor,
 * its size and, for NVMe, its health log. DiskNumberOf maps volume roots to disk numbers and is
 * also used by DiskImager. SATA counters are read separately through ReadSataCounters, and no
 * state is kept between calls.
 */
using System.Buffers.Binary;
using System.Management;
using System.Security.Principal;
using Dalrovan.Core.Health;
using Microsoft.Win32.SafeHandles;

namespace Dalrovan.Platform.Windows;

public static class Drives
{
    /// <summary>
    /// Control codes shared with DiskImager, which reuses the geometry call to size an image.
    /// </summary>
    internal const uint IoctlStorageQueryProperty = 0x2D1400;
    internal const uint IoctlStorageGetDeviceNumber = 0x2D1080;
    internal const uint IoctlDiskGetDriveGeometryEx = 0x700A0;

    /// <summary>
    /// Every physical drive, whether or not a volume is mounted on it.
    /// </summary>
    public static List<DriveReport> Read()
    {
        // Windows' own S.M.A.R.T. verdict, which IOCTL_STORAGE_QUERY_PROPERTY doesn't expose.
        var wmi = WindowsHealth();
        // A disk missing from either lookup gets an empty volume list or a default WmiDisk whose
        // fields are null or zero.
        var volumes = VolumesByDisk();
        // When the Windows folder can't be found the system disk is taken to be 0; if DiskNumberOf
        // fails it gives -1 and no drive is flagged.
        var system = Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Windows))
            ? DiskNumberOf(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\")
            : 0;

        var drives = new List<DriveReport>();
        // Drive numbers are probed rather than listed, so gaps are skipped and a disk numbered 32
        // or higher is never reported.
        for (var n = 0; n < 32; n++)
        {
            using var h = Native.OpenDevice($"\\\\.\\PhysicalDrive{n}");
            if (h.IsInvalid) continue;
            var desc = Descriptor(h);
            var w = wmi.GetValueOrDefault(n);
            // The WMI friendly name wins over the descriptor's model, the descriptor's serial wins
            // over WMI's, and "Disk n" is the last resort for the name.
            drives.Add(new DriveReport
            {
                Number = n,
                Name = string.IsNullOrWhiteSpace(w.Name) ? desc?.Model ?? $"Disk {n}" : w.Name,
                Serial = desc?.Serial ?? w.Serial ?? "",
                Size = Size(h),
                Bus = desc?.Bus ?? StorageBus.Unknown,
                IsSolidState = w.MediaType is 4 or 5 || desc?.Bus == StorageBus.Nvme,
                IsExternal = desc?.IsExternalMedia ?? false,
                WindowsHealth = w.Health,
                Nvme = desc?.Bus == StorageBus.Nvme ? NvmeLog(h) : null,
                Volumes = volumes.TryGetValue(n, out var v) ? v : [],
                HasSystemVolume = n == system,
            });
        }
        return drives;
    }

    public static DeviceDescriptor? Descriptor(SafeFileHandle h)
    {
        // The query buffer is left zeroed; a reply under 36 bytes counts as no descriptor, and
        // Parse sees only the bytes actually returned.
        var query = new byte[12];
        var buf = new byte[1024];
        if (!Native.DeviceIoControl(h, IoctlStorageQueryProperty, query, query.Length, buf, buf.Length,
                out var got, IntPtr.Zero) || got < 36) return null;
        return DeviceDescriptor.Parse(buf[..got]);
    }

    static NvmeHealth? NvmeLog(SafeFileHandle h)
    {
        // A protocol-specific property query for one 512-byte NVMe health log.
        // Layout: an 8-byte property header, a 40-byte protocol block at offset 8, then room for
        // the 512-byte log, 560 bytes in all; the data offset written at 24 counts from the
        // protocol block, not from the buffer start.
        var request = new byte[8 + 40 + 512];
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(0), 50); // StorageDeviceProtocolSpecificProperty
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(4), 0); // PropertyStandardQuery
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(8), 3); // ProtocolTypeNvme
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(12), 2); // NVMeDataTypeLogPage
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(16), 2); // NVME_LOG_PAGE_HEALTH_INFO
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(24), 40); // data offset
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(28), 512); // data length

        var buf = new byte[request.Length];
        if (!Native.DeviceIoControl(h, IoctlStorageQueryProperty, request, request.Length,
                buf, buf.Length, out var got, IntPtr.Zero)) return null;

        // The reply states where the log landed, so offset and length are read back rather than
        // assumed. Example: offset 40 and length 512 put the log at bytes 48 to 559, and the check
        // needs 8 + 40 + 192 = 240 bytes returned at least.
        var dataOff = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(24));
        var dataLen = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(28));
        if (dataLen < 192 || 8 + dataOff + 192 > got) return null;

        // The slice is clamped to the bytes actually returned, so a short reply hands NvmeHealth
        // fewer than dataLen bytes.
        return NvmeHealth.Parse(buf.AsSpan(8 + dataOff, Math.Min(dataLen, got - 8 - dataOff)).ToArray());
    }

    static long Size(SafeFileHandle h)
    {
        var buf = new byte[256];
        if (!Native.DeviceIoControl(h, IoctlDiskGetDriveGeometryEx, null, 0, buf, buf.Length,
                out var got, IntPtr.Zero) || got < 32) return 0;
        // The 64-bit value at offset 24 of the geometry reply is the size; a failed call or a
        // reply under 32 bytes gives 0.
        return BinaryPrimitives.ReadInt64LittleEndian(buf.AsSpan(24));
    }

    public static int DiskNumberOf(string root)
    {
        // A root such as C:\ becomes the volume path \\.\C:, and the disk number is the second int
        // of the reply; -1 means the volume couldn't be opened or queried.
        using var h = Native.OpenDevice("\\\\.\\" + root.TrimEnd('\\'));
        if (h.IsInvalid) return -1;
        var buf = new byte[12];
        return Native.DeviceIoControl(h, IoctlStorageGetDeviceNumber, null, 0, buf, buf.Length,
                   out var got, IntPtr.Zero) && got >= 8
            ? BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(4))
            : -1;
    }

    static Dictionary<int, List<string>> VolumesByDisk()
    {
        var map = new Dictionary<int, List<string>>();
        foreach (var d in DriveInfo.GetDrives())
        {
            // Network, optical and rootless drives are skipped, as is any volume whose disk can't
            // be found; roots are stored without the trailing backslash, so D:\ is listed as D:.
            if (d.DriveType is DriveType.NoRootDirectory or DriveType.Network or DriveType.CDRom) continue;
            var n = DiskNumberOf(d.Name);
            if (n < 0) continue;
            if (!map.TryGetValue(n, out var list)) map[n] = list = [];
            list.Add(d.Name.TrimEnd('\\'));
        }
        return map;
    }

    record struct WmiDisk(string? Name, string? Serial, int MediaType, string? Health);

    /// <summary>
    /// Windows' verdict on a disk, read through MSFT_PhysicalDisk, which carries Windows'
    /// own S.M.A.R.T. evaluation where IOCTL_STORAGE_QUERY_PROPERTY has no such field at all.
    /// </summary>
    static Dictionary<int, WmiDisk> WindowsHealth()
    {
        var map = new Dictionary<int, WmiDisk>();
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                "SELECT DeviceId, FriendlyName, SerialNumber, MediaType, HealthStatus FROM MSFT_PhysicalDisk");
            foreach (ManagementObject o in searcher.Get())
                using (o)
                {
                    // Rows whose DeviceId isn't a number can't be matched to a PhysicalDrive
                    // index; a later row with the same number replaces an earlier one.
                    if (!int.TryParse(o["DeviceId"]?.ToString(), out var n)) continue;
                    // A missing HealthStatus is read as 5, which falls to the null case like any
                    // other unrecognised value.
                    var health = Convert.ToInt32(o["HealthStatus"] ?? 5) switch
                    {
                        0 => "Healthy",
                        1 => "Warning",
                        2 => "Unhealthy",
                        _ => null,
                    };
                    map[n] = new WmiDisk(o["FriendlyName"]?.ToString()?.Trim(),
                        o["SerialNumber"]?.ToString()?.Trim(),
                        Convert.ToInt32(o["MediaType"] ?? 0),
                        health);
                }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // No storage management service; the health stays null.
        }
        // After a caught failure this is empty, so Read falls back on descriptor names and serials
        // for every drive, and only NVMe drives are marked solid state.
        return map;
    }

    /// <summary>
    /// Temperature, power-on hours and uncorrected errors of ATA and SATA drives, read from
    /// the MSFT_StorageReliabilityCounter related to each drive.
    /// </summary>
    public static List<SataReading> ReadSataCounters()
    {
        var result = new List<SataReading>();
        using var disks = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
            // 3 = ATA, 11 = SATA.
            "SELECT * FROM MSFT_Disk WHERE BusType = 3 OR BusType = 11");
        using var found = disks.Get();
        foreach (ManagementObject disk in found)
            using (disk)
                try
                {
                    // Only the first related counter object carrying at least one value is used:
                    // objects with all four fields null are skipped, and the break stops at the
                    // first one kept.
                    using var related = disk.GetRelated("MSFT_StorageReliabilityCounter");
                    foreach (ManagementObject c in related)
                    {
                        ulong? Read(string name) => c[name] is { } v ? Convert.ToUInt64(v) : null;
                        using (c)
                        {
                            // Temperatures outside 1 to 125 become null; the other three fields
                            // are passed through as reported and are null when the property is
                            // absent.
                            var h = new SataHealth(
                                c["Temperature"] is { } t && Convert.ToInt32(t) is var tc && tc is > 0 and <= 125
                                    ? tc : null,
                                Read("PowerOnHours"),
                                Read("ReadErrorsUncorrected"),
                                Read("WriteErrorsUncorrected"));
                            if (h.TemperatureCelsius is null && h.PowerOnHours is null
                                && h.ReadErrors is null && h.WriteErrors is null)
                                continue;
                            // The reading carries MSFT_Disk's Number and its trimmed serial, which
                            // is empty when none is given.
                            result.Add(new SataReading(
                                Convert.ToInt32(disk["Number"]),
                                disk["SerialNumber"]?.ToString()?.Trim() ?? "",
                                h));
                            break;
                        }
                    }
                }
                catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
                {
                    // No counters for this drive; it is left out.
                }
        return result;
    }

    /// <summary>
    /// True only when the current token is in the Administrators role, which Run says opening the
    /// disk needs.
    /// </summary>
    public static bool IsElevated()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
