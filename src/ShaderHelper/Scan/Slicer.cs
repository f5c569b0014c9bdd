using System.Diagnostics;
using ShaderHelper.Diagnostics;

namespace ShaderHelper.Scan;

// Time-slices a scan: a two-thousand-item enumeration would otherwise show up as a one-frame hitch,
// so the scan does its proportional share of every frame and carries its state between frames.
// The budget is a fraction of a frame at this game's rate, so the scan stretches over a few frames
// instead of stalling one of them.
internal sealed class Slicer
{
    /// <summary>
    /// At the Stopwatch frequency this is the tick count of 1 ms; with a 10 MHz clock the budget is
    /// 10,000 ticks.
    /// </summary>
    internal const double FrameBudgetMs = 1.0;
    // Checked only this often, so the budget costs a comparison per item and a call per many.
    internal const int CheapItems = 64;

    // Resume stamps a start; Due returns true once this pass's slice is used up.
    private readonly long _budget = (long)(FrameBudgetMs * Stopwatch.Frequency / 1000.0);
    // Timestamps, not the Stopwatch class: this loop checks every sixty-four items, and a
    // property read against a long compare is noticeably cheaper at that size.
    private long _start, _work;
    private int _n;

    // Frames this scan was spread across.
    internal int Frames { get; private set; }
    // Time inside the scan since it began.
    internal double WorkMs => WorkMeter.Ms(_work);

    internal void Resume()
    {
        _start = Stopwatch.GetTimestamp();
        _n = 0;
        Frames++;
    }

    /// <summary>
    /// The clock is read only on every sixty-fourth call by default, so up to 63 items can run past
    /// the budget before a pass stops.
    /// </summary>
    internal bool Due(int every = CheapItems)
    {
        if (++_n < every) return false;
        _n = 0;
        // Measured from the last Resume; a Due before any Resume compares against a start of zero
        // and reports the slice used up.
        return Stopwatch.GetTimestamp() - _start >= _budget;
    }

    /// <summary>
    /// Adds only the time since the last Resume, so a Pause without a matching Resume counts the
    /// same stretch twice.
    /// </summary>
    internal void Pause()
    {
        long now = Stopwatch.GetTimestamp();
        _work += now - _start;
        WorkMeter.Add(now - _start);
    }
}
