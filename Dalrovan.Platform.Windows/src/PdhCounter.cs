/*
 * One wildcard performance counter read through PDH, such as \Thermal Zone Information(*)\Temperature.
 * English counter paths work on every display language. Each Read collects once and returns every
 * instance's value by name; a counter set this PC doesn't have gives null from Open.
 */
using System.Runtime.InteropServices;

namespace Dalrovan.Platform.Windows;

internal sealed class PdhCounter : IDisposable
{
    private const uint FormatDouble = 0x200, FormatNoCap100 = 0x8000, MoreData = 0x800007D2;
    private IntPtr _query, _counter;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(string? source, IntPtr user, out IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(IntPtr query, string path, IntPtr user, out IntPtr counter);
    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint bytes, out uint count, IntPtr items);
    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(IntPtr query);

    [StructLayout(LayoutKind.Sequential)]
    private struct FormattedValue { public uint Status; public double Value; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Item { public IntPtr Name; public FormattedValue Value; }

    private PdhCounter() { }

    /// <summary>The counter opened on this PC, or null where it (or PDH) isn't there.</summary>
    public static PdhCounter? Open(string englishPath)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var c = new PdhCounter();
        try
        {
            if (PdhOpenQueryW(null, IntPtr.Zero, out c._query) == 0
                && PdhAddEnglishCounterW(c._query, englishPath, IntPtr.Zero, out c._counter) == 0)
                return c;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        c.Dispose();
        return null;
    }

    /// <summary>Every instance's current value; empty when the collection failed.</summary>
    public Dictionary<string, double> Read()
    {
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (_query == IntPtr.Zero || PdhCollectQueryData(_query) != 0) return values;
        uint bytes = 0;
        if (PdhGetFormattedCounterArrayW(_counter, FormatDouble | FormatNoCap100, ref bytes, out _, IntPtr.Zero) != MoreData)
            return values;
        var buffer = Marshal.AllocHGlobal((int)bytes);
        try
        {
            if (PdhGetFormattedCounterArrayW(_counter, FormatDouble | FormatNoCap100, ref bytes, out var count, buffer) != 0)
                return values;
            var size = Marshal.SizeOf<Item>();
            for (var i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<Item>(buffer + i * size);
                // Status 0 and 1 are valid and new data; anything else is an instance with no reading.
                if (item.Value.Status <= 1 && Marshal.PtrToStringUni(item.Name) is { } name)
                    values[name] = item.Value.Value;
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return values;
    }

    public void Dispose()
    {
        if (_query != IntPtr.Zero) PdhCloseQuery(_query);
        _query = _counter = IntPtr.Zero;
    }
}
