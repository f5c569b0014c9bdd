using BepInEx.Logging;

namespace ShaderHelper.Diagnostics
{
    /// <summary>
    /// One line per long frame while a local player exists, saying whether this plugin's measured work
    /// was a major part of it. Lines are capped per real minute.
    /// </summary>
    internal static class HitchWatchdog
    {
        internal const float HitchThresholdMs = 50f;
        private const int MaxLinesPerMinute = 20;        // caps log lines per real minute
        private static float _windowStart;
        private static int _linesInWindow;
        private static int _hitches;
        private static int _ours;

        internal static void Tick()
        {
            if (Player.m_localPlayer == null) return;
            var frameMs = UnityEngine.Time.unscaledDeltaTime * 1000f;
            if (frameMs < HitchThresholdMs) return;
            // The plugin's work measured in the previous frame, the one this delta belongs to.
            var work = WorkMeter.MsInFrame(UnityEngine.Time.frameCount - 1);
            _hitches++;
            // A hitch is attributed here when the plugin's work is at least a quarter of it, e.g.
            // 15 ms of a 60 ms frame.
            var ours = work >= 0.25 * frameMs;
            if (ours) _ours++;
            // Per 60 real seconds.
            var now = UnityEngine.Time.realtimeSinceStartup;
            // The window restarts only on a line-worthy hitch; counters keep counting even when
            // lines are suppressed.
            if (now - _windowStart > 60f) { _windowStart = now; _linesInWindow = 0; }
            if (_linesInWindow++ >= MaxLinesPerMinute) return;
            ShaderHelperPlugin.Log.Log(ours ? LogLevel.Warning : LogLevel.Info,
                $"[Hitch] frame {UnityEngine.Time.frameCount - 1}: {frameMs:F0} ms, ShaderHelper work {work:F1} ms" +
                (ours ? " — THIS PLUGIN is a major part of this hitch."
                      : " (not this plugin).") +
                $" session: {_hitches} hitches, {_ours} attributed here.");
        }
    }
}
