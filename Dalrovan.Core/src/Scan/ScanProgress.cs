/*
 * Collects a running scan's counts, current path, phase text and bar fraction from worker threads,
 * and hands the window a Snapshot of them on each poll. Counters go through Interlocked and the
 * other fields are volatile, so no lock is taken. Reset clears everything before a new scan.
 */
namespace Dalrovan.Core.Scan;

/// <summary>Shared between the scan's workers and whatever is watching it.</summary>
public sealed class ScanProgress
{
    private long _files;
    private long _bytes;

    // volatile, not read-as-is: the UI thread polls this while workers write, and without the fence
    // it can keep reading the string a previous phase left behind.
    private volatile string _current = "";

    // Which stage the scan is in and what it's doing inside it, so the window can say something more
    // useful than whatever path happens to be on screen.
    private volatile string _phase = "";
    private volatile string _detail = "";

    // -1 means no known fraction: the window shows an indeterminate bar.
    private double _fraction = -1;

    public void Add(long files, long bytes, string? current = null)
    {
        Interlocked.Add(ref _files, files);
        Interlocked.Add(ref _bytes, bytes);
        // A null path leaves the last one shown.
        if (current is not null)
            _current = current;
    }

    public void SetPhase(string phase, string detail = "")
    {
        _phase = phase;
        _detail = detail;
        // A new phase starts with an indeterminate bar until SetDetail gives it a fraction.
        Volatile.Write(ref _fraction, -1);
    }

    /// <summary>Just the sub-line and the bar's fraction, leaving the phase where it is.</summary>
    public void SetDetail(string detail, double fraction = -1)
    {
        _detail = detail;
        Volatile.Write(ref _fraction, fraction);
    }

    public void Reset()
    {
        Interlocked.Exchange(ref _files, 0);
        Interlocked.Exchange(ref _bytes, 0);
        _current = _phase = _detail = "";
        Volatile.Write(ref _fraction, -1);
    }

    /// <summary>
    /// Each field is read on its own, so a snapshot taken mid-update can pair a new count with an
    /// older path or phase.
    /// </summary>
    public Snapshot Read() => new(
        Interlocked.Read(ref _files), Interlocked.Read(ref _bytes), _current,
        _phase, _detail, Volatile.Read(ref _fraction));

    public readonly record struct Snapshot(long Files, long Bytes, string Current,
        string Phase, string Detail, double Fraction)
    {
        public bool Indeterminate => Fraction < 0;
    }
}
