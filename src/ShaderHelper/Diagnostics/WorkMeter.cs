using System.Diagnostics;
using UnityEngine;

namespace ShaderHelper.Diagnostics;

/// <summary>
/// Per-frame accounting of handler time: the ticks spent on the current and the previous frame, and the total over the pass.
/// </summary>
internal static class WorkMeter
{
	private static int _curFrame = -1;
	private static int _prevFrame = -1;
	private static long _cur;
	private static long _prev;
	private static long _total;

	/// <summary>Total milliseconds across the whole pass read so far.</summary>
	internal static double TotalMs => Ms(_total);

	/// <summary>Adds one handler's ticks to the current frame (rolling an actual new frame into the previous-frame bucket) and to the pass total.</summary>
	internal static void Add(long ticks)
	{
		int frame = Time.frameCount;
		// The first Add on a new frame moves the old current frame into the previous slot; a frame
		// with no Add in between is never recorded, so two frames apart the previous slot holds an
		// older frame.
		if (frame != _curFrame)
		{
			_prevFrame = _curFrame;
			_prev = _cur;
			_curFrame = frame;
			_cur = 0;
		}
		_cur += ticks;
		_total += ticks;
	}

	/// <summary>Milliseconds accumulated on <paramref name="frame"/>: the current or the previous frame's reading; any other frame reads zero.</summary>
	internal static double MsInFrame(int frame)
	{
		// Only the two most recent frames with work are kept; asking for any other frame gives 0,
		// not its real time.
		if (frame == _curFrame) return Ms(_cur);
		if (frame == _prevFrame) return Ms(_prev);
		return 0;
	}

	/// <summary>Converts a raw stopwatch tick count to milliseconds using the platform frequency.</summary>
	internal static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
}
