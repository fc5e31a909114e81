/*
 * Decodes an NVMe controller health log page from raw bytes into typed values, and turns the
 * critical warning bit field into readable messages. Parse reads fixed little-endian offsets and
 * returns null when the buffer is too short. Warnings is worked out from CriticalWarning alone
 * each time it is read.
 */
namespace Dalrovan.Core.Health;
using System.Buffers.Binary;


/// <summary>Controller SMART/health log values of an NVMe drive.</summary>
public sealed record NvmeHealth {
    /// <summary>Critical warning bit field; zero means healthy.</summary>
    public byte CriticalWarning      { get; init; }
    /// <summary>Controller temperature in degrees Celsius.</summary>
    public int TemperatureCelsius    { get; init; }
    /// <summary>Available spare capacity as a percentage.</summary>
    public int AvailableSpare        { get; init; }
    /// <summary>Vendor threshold for the available spare capacity.</summary>
    public int AvailableSpareThreshold { get; init; }
    /// <summary>Vendor's estimate of the drive's consumed endurance.</summary>
    public int PercentageUsed        { get; init; }
    /// <summary>Lifetime bytes read (approximate, per NVMe data units).</summary>
    public double BytesRead          { get; init; }
    /// <summary>Lifetime bytes written (approximate, per NVMe data units).</summary>
    public double BytesWritten       { get; init; }
    /// <summary>Number of power cycles.</summary>
    public ulong PowerCycles         { get; init; }
    /// <summary>Powered-on hours.</summary>
    public ulong PowerOnHours        { get; init; }
    /// <summary>Unsafe shutdowns (power loss or surprise removal).</summary>
    public ulong UnsafeShutdowns     { get; init; }
    /// <summary>Media and data-integrity errors; growth signals media failure.</summary>
    public ulong MediaErrors         { get; init; }
    /// <summary>Entries in the controller error log.</summary>
    public ulong ErrorLogEntries     { get; init; }

    /// <summary>Parses a 512-byte log page 02h; null if the payload is short.</summary>
    public static NvmeHealth? Parse(byte[] log) {
        // Every field read here ends before byte 192, and the last counter at offset 176 spans 8
        // bytes. A shorter buffer would make a read run past the end.
        if (log.Length < 192) return null; // critical warning 0 through error log entries
        // Reads an 8-byte little-endian counter at offset o; every counter below is taken this
        // way.
        ulong U(int o) => BinaryPrimitives.ReadUInt64LittleEndian(log.AsSpan(o));
        // The temperature is a 16-bit Kelvin value at bytes 1–2, so 310 gives 37 °C. A zero
        // reading maps to 0 rather than -273.
        var kelvin = BinaryPrimitives.ReadUInt16LittleEndian(log.AsSpan(1));
        // The byte totals are multiplied as doubles, so a large unit count cannot overflow; for
        // example, 2 units give 1,024,000 bytes.
        return new NvmeHealth {
            CriticalWarning = log[0],
            TemperatureCelsius = kelvin > 0 ? kelvin - 273 : 0,
            AvailableSpare = log[3],
            AvailableSpareThreshold = log[4],
            PercentageUsed = log[5],
            BytesRead = U(32) * 512000.0,    // data units of 1000 × 512 bytes per the spec
            BytesWritten = U(48) * 512000.0,
            PowerCycles = U(112),
            PowerOnHours = U(128),
            UnsafeShutdowns = U(144),
            MediaErrors = U(160),
            ErrorLogEntries = U(176),
        };
    }

    /// <summary>Human-readable critical warning causes; empty when the bit field is zero.</summary>
    public IReadOnlyList<string> Warnings {
        // A new list is built on each access, with one message per set bit in ascending bit order.
        // For example, 0x05 yields the spare capacity and reliability messages, and bits above
        // 0x10 add nothing.
        get {
            var w = new List<string>();
            if ((CriticalWarning & 0x01) != 0) w.Add("Spare capacity is below the safe threshold");
            if ((CriticalWarning & 0x02) != 0) w.Add("Temperature is outside the safe range");
            if ((CriticalWarning & 0x04) != 0) w.Add("Reliability is degraded by media or internal errors");
            if ((CriticalWarning & 0x08) != 0) w.Add("The drive has switched to read-only mode");
            if ((CriticalWarning & 0x10) != 0) w.Add("The volatile memory backup has failed");
            return w;
        }
    }
}
