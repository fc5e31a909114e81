/*
 * Decodes the operating system's storage device descriptor into vendor, product, revision, serial,
 * bus and removable flag, and classifies a drive as external media. SataHealth and SataReading
 * carry per-drive SATA values, tied to a drive by number and serial.
 */
namespace Dalrovan.Core.Health;
using System.Buffers.Binary;

/// <summary>What the operating system reports about a drive.</summary>
public sealed record DeviceDescriptor(
    string Vendor, string Product, string Revision, string Serial, StorageBus Bus, bool Removable) {
    /// <summary>Display model; empty fields are omitted.</summary>
    public string Model => string.Join(' ', new[] { Vendor, Product }.Where(s => s.Length > 0)).Trim();

    /// <summary>
    /// Removable media and portable disks read as removable or arrive over
    /// USB, SD or MMC.
    /// </summary>
    public bool IsExternalMedia {
        get
        {
            // A set removable flag decides on its own; only otherwise does the bus matter, so a
            // USB disk that reports itself as fixed still counts as external.
            if (Removable) return true;
            return Bus is StorageBus.Usb or StorageBus.Sd or StorageBus.Mmc;
        }
    }

    /// <summary>
    /// Parses IOCTL_STORAGE_QUERY_PROPERTY output. The descriptor sits at the
    /// start of its buffer and every text field is a byte offset into that
    /// buffer, so the whole thing is decoded as a raw byte array.
    /// </summary>
    public static DeviceDescriptor? Parse(byte[] d) {
        // Reads a 32-bit offset stored at the given field position, and a zero or out-of-buffer
        // offset gives an empty string. Otherwise the ASCII bytes up to the next zero byte, or up
        // to the buffer end, are returned trimmed.
        string S(int offsetField) {
            var at = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(offsetField));
            if (at <= 0 || at >= d.Length) return "";
            var end = Array.IndexOf(d, (byte)0, at);
            return System.Text.Encoding.ASCII.GetString(d, at, (end < 0 ? d.Length : end) - at).Trim();
        }
        // 36 bytes cover the offset fields at 12 through 24 and the bus value at 28, so the reads
        // below stay in range. S is called only after this check.
        if (d.Length < 36) return null;
        // Bus values not defined in StorageBus fall back to StorageBus.Unknown.
        var bus = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(28));
        // The fields are vendor, product, revision and serial in that order, and a nonzero byte 10
        // marks the drive removable.
        return new DeviceDescriptor(S(12), S(16), S(20), S(24),
            Enum.IsDefined(typeof(StorageBus), bus) ? (StorageBus)bus : StorageBus.Unknown,
            d[10] != 0);
    }
}

/// <summary>The SATA (ATA) health values of one drive.</summary>
public sealed record SataHealth(int? TemperatureCelsius, ulong? PowerOnHours, ulong? ReadErrors, ulong? WriteErrors);

/// <summary>Health values paired with the drive they belong to.</summary>
public sealed record SataReading(int Number, string Serial, SataHealth Health);
