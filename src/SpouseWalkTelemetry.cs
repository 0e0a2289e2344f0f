/*
 * Collects whole-frame timing statistics and rate-limited diagnostic events on the calling thread,
 * and writes report text files on a thread-pool worker. Sample is fed one frame at a time. When a
 * frame or tick passes a threshold, or a two-second window holds enough slow frames, it calls
 * Record. Record captures a snapshot through the injected delegate and hands it to
 * SpouseReportWriter.Enqueue. The writer keeps one static queue of at most eight reports under a
 * single lock and runs at most one worker at a time. The worker's formatting and write times flow
 * back through a shared SpouseReportCosts that Summary reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace MelveLin
{
    internal sealed class SpouseWalkTelemetry
    {
        /// <summary>
        /// Called once per accepted Record, on the thread that calls Record, to capture the state
        /// written into the report.
        /// </summary>
        private readonly Func<SpouseReportSnapshot> _snapshot;
        /// <summary>
        /// Written into every report prefix, so reports from the same telemetry instance can be
        /// grouped.
        /// </summary>
        private readonly string _session = Guid.NewGuid().ToString("N");
        /// <summary>
        /// _records counts terminal and non-terminal events alike, and caps non-terminal events at
        /// 16; the window counters reset about every two seconds of unpaused time.
        /// </summary>
        private int _records, _frames, _slowFrames, _windowFrames, _windowSlow;
        private double _frameTotal, _maxFrame, _maxTick, _maxCore, _maxWholeTick;
        private double _windowTime;
        private double _maxCapture, _maxEnqueue;
        /// <summary>
        /// Sums the time spent inside Record's try block, including calls that return early through
        /// the dedup, cap or CanAccept checks.
        /// </summary>
        internal double MainMilliseconds { get; private set; }
        /// <summary>
        /// Maps "kind|key" to the Time.unscaledTime when that pair was last recorded, so each pair
        /// is suppressed for 60 seconds.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, float> _recent =
            new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// Number of upcoming samples to ignore; it starts at 2 and is reset to 2 by every paused
        /// sample, so the first two frames after a start or resume are not counted.
        /// </summary>
        private int _skip = 2;
        private readonly SpouseReportCosts _costs = new SpouseReportCosts();
        /// <summary>
        /// Lets only one terminal event through per instance.
        /// </summary>
        private bool _terminal;
        private readonly bool _leisure;

        internal SpouseWalkTelemetry(Func<SpouseReportSnapshot> snapshot, bool leisure = false)
        {
            _snapshot = snapshot;
            _leisure = leisure;
        }

        internal void WholeTick(double milliseconds)
        {
            _maxWholeTick = Math.Max(_maxWholeTick, milliseconds);
        }

        internal void Sample(float seconds, double tickMilliseconds, bool paused, double coreMilliseconds = -1)
        {
            var writerError = SpouseReportWriter.TakeError();
            if (writerError != null)
                Debug.LogWarning("MelveLin automatic navigation reports unavailable: " +
                    writerError);
            // A pause also discards the partial window, so a slow-frame window never spans a
            // pause.
            if (paused) { _skip = 2; _windowTime = 0; _windowFrames = _windowSlow = 0; return; }
            if (_skip > 0) { _skip--; return; }
            // Zero, negative, NaN and infinite deltas are dropped without counting, but only after
            // the skip frames are used up.
            if (seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
            double ms = seconds * 1000.0;
            _frames++;
            _frameTotal += ms;
            _maxFrame = Math.Max(_maxFrame, ms);
            _maxTick = Math.Max(_maxTick, tickMilliseconds);
            // The default of -1 means no separate core time was given, so the whole tick time is
            // used as the core time.
            _maxCore = Math.Max(_maxCore, coreMilliseconds < 0 ? tickMilliseconds : coreMilliseconds);
            _windowTime += seconds;
            _windowFrames++;
            // A frame is slow when it takes more than 33.34 ms; for example, a 40 ms frame raises
            // both the total and the window slow counts.
            if (ms > 33.34) { _slowFrames++; _windowSlow++; }
            // Frames of 100 ms or more win. Otherwise, a tick of 4 ms or more is blamed on
            // diagnostics only when a core time is known and is under 4 ms. Example: ms=20,
            // tick=5, core=1 gives "diagnostics-over-4ms", while core=-1 gives
            // "navigation-core-over-4ms".
            if (ms >= 100.0 || tickMilliseconds >= 4.0)
                Record("performance", ms >= 100.0 ? "frame-over-100ms" :
                    (coreMilliseconds >= 0 && coreMilliseconds < 4.0 ?
                    "diagnostics-over-4ms" : "navigation-core-over-4ms"), false);
            if (_windowTime >= 2.0)
            {
                // Needs at least three slow frames that make up at least a fifth of the window.
                // Example: 3 slow out of 15 frames passes (15 >= 15), but 3 out of 16 does not.
                if (_windowSlow >= 3 && _windowSlow * 5 >= _windowFrames)
                    Record("performance", "slow-frame-window", false);
                _windowTime = 0; _windowFrames = _windowSlow = 0;
            }
        }

        internal string Summary()
        {
            // Each figure is a separate maximum, so the values can't be summed into one frame
            // cost.
            return "Performance observations (whole-game frames, not GPU timing or " +
                "proven navigation causality): samples=" + _frames +
                "; average frame ms=" + Number(_frames == 0 ? 0 : _frameTotal / _frames) +
                "; max frame ms=" + Number(_maxFrame) + "; frames over 33.34ms=" +
                _slowFrames + "; max navigation tick ms=" + Number(_maxTick) +
                "; automatic events=" + _records + ". Conversation/UI pauses and " +
                "two resume frames excluded.\n" +
                "Separated CPU ms (independent maxima; do not add): navigation core " +
                "excluding diagnostic capture=" + Number(_maxCore) +
                "; whole Tick including telemetry=" + Number(_maxWholeTick) +
                "; automatic snapshot capture=" + Number(_maxCapture) +
                "; automatic enqueue=" + Number(_maxEnqueue) +
                "; background formatting=" + Number(_costs.FormatMilliseconds) +
                "; background file/retention I/O=" + Number(_costs.WriteMilliseconds) +
                ". Writer maxima cover completed reports only.\n";
        }

        private static string Number(double value)
        {
            return value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal void Record(string kind, string key, bool terminal = false)
        {
            // Leisure instances drop lifecycle events before the timer starts, so these events add
            // nothing to MainMilliseconds.
            if (_leisure && (kind == "started" || kind == "arrived" ||
                kind == "cleanup" || kind == "scene-left" || kind == "scene-entered"))
                return;
            long start = Stopwatch.GetTimestamp();
            try
            {
                // A terminal event skips the 16-event cap and the 60-second dedup, but only the
                // first one is let through.
                if (terminal)
                {
                    if (_terminal) return;
                    _terminal = true;
                }
                else
                {
                    if (_records >= 16) return;
                    string recent = kind + "|" + key;
                    float seen;
                    if (_recent.TryGetValue(recent, out seen) &&
                        Time.unscaledTime - seen < 60f) return;
                    _recent[recent] = Time.unscaledTime;
                }
                // Checked before the snapshot is captured, so no capture cost is paid for a report
                // the writer would refuse; Enqueue checks again under its lock.
                if (!SpouseReportWriter.CanAccept) return;
                _records++;
                long captureStart = Stopwatch.GetTimestamp();
                var snapshot = _snapshot();
                // The capture time is kept as a maximum and also passed to the writer, which
                // prints it in this report.
                double capture = SpouseNativeNavigation.Elapsed(captureStart);
                _maxCapture = Math.Max(_maxCapture, capture);
                string prefix = "Activity: " + (_leisure ? "indoor leisure" : "spouse return") +
                    "\nEvent: " + kind + "\nTrigger: " + key + "\nUTC: " +
                    DateTime.UtcNow.ToString("O") + "\nReturn session: " + _session + "\n";
                long enqueueStart = Stopwatch.GetTimestamp();
                // Reports go to MelveLin/diagnostics/spouse-auto under the BepInEx config path.
                SpouseReportWriter.Enqueue(Path.Combine(Paths.ConfigPath,
                    "MelveLin", "diagnostics", "spouse-auto"), snapshot,
                    prefix, _costs, capture);
                _maxEnqueue = Math.Max(_maxEnqueue,
                    SpouseNativeNavigation.Elapsed(enqueueStart));
            }
            catch (Exception error)
            {
                // Failures in capture or enqueue are logged, not rethrown, so the per-frame caller
                // keeps running.
                Debug.LogWarning("MelveLin automatic navigation snapshot unavailable: " +
                    error.Message);
            }
            finally
            {
                MainMilliseconds += SpouseNativeNavigation.Elapsed(start);
            }
        }
    }

    /// <summary>
    /// Holds maximum formatting and write durations in Stopwatch ticks; the worker raises them and
    /// the main thread reads them.
    /// </summary>
    internal sealed class SpouseReportCosts
    {
        private long _format;
        private long _write;

        /// <summary>
        /// Compare-and-swap loop that stores ticks only if it is larger, and retries when another
        /// thread changed the field in between. Example: current=500 and ticks=300 returns with no
        /// change.
        /// </summary>
        private static void Max(ref long field, long ticks)
        {
            long current;
            do
            {
                current = Interlocked.Read(ref field);
                if (ticks <= current) return;
            } while (Interlocked.CompareExchange(ref field, ticks, current) != current);
        }

        internal void Format(long ticks) { Max(ref _format, ticks); }
        internal void Write(long ticks) { Max(ref _write, ticks); }

        internal double FormatMilliseconds
        {
            get { return Interlocked.Read(ref _format) * 1000.0 / Stopwatch.Frequency; }
        }

        internal double WriteMilliseconds
        {
            get { return Interlocked.Read(ref _write) * 1000.0 / Stopwatch.Frequency; }
        }
    }

    internal static class SpouseReportWriter
    {
        /// <summary>
        /// Guards Queue, _running, _disabled and _error, and is also the monitor that WaitForIdle
        /// waits on.
        /// </summary>
        private static readonly object Gate = new object();
        private sealed class Pending
        {
            internal string Folder, Prefix;
            internal SpouseReportSnapshot Snapshot;
            internal SpouseReportCosts Costs;
            internal double CaptureMs;
        }
        private static readonly System.Collections.Generic.Queue<Pending> Queue =
            new System.Collections.Generic.Queue<Pending>();
        private static bool _running, _disabled;
        private static string _error;

        internal static bool CanAccept
        {
            get
            {
                // Allows at most eight pending reports; a disabled writer accepts none.
                lock (Gate) return !_disabled && Queue.Count < 8;
            }
        }

        internal static void Enqueue(string folder, string text)
        {
            Enqueue(folder, new SpouseReportSnapshot(text, "", null, null, 0), "", null, 0);
        }

        internal static void Enqueue(string folder, SpouseReportSnapshot snapshot, string prefix,
            SpouseReportCosts costs, double captureMs)
        {
            lock (Gate)
            {
                if (_disabled || Queue.Count >= 8) return;
                Queue.Enqueue(new Pending { Folder = folder, Snapshot = snapshot,
                    Prefix = prefix, Costs = costs, CaptureMs = captureMs });
                // A worker that is still running will reach the new item, because it only clears
                // _running under this lock after it finds the queue empty.
                if (_running) return;
                _running = true;
                ThreadPool.QueueUserWorkItem(Write);
            }
        }

        private static void Write(object ignored)
        {
            while (true)
            {
                Pending pending;
                lock (Gate)
                {
                    if (Queue.Count == 0)
                    {
                        _running = false;
                        // Wakes WaitForIdle callers once the queue has drained.
                        Monitor.PulseAll(Gate);
                        return;
                    }
                    pending = Queue.Dequeue();
                }
                try
                {
                    long formatStart = Stopwatch.GetTimestamp();
                    // Formatting runs outside the lock, so enqueues can proceed while a report is
                    // being built.
                    string text = pending.Prefix + pending.Snapshot.Format();
                    long formatElapsed = Stopwatch.GetTimestamp() - formatStart;
                    if (pending.Costs != null) pending.Costs.Format(formatElapsed);
                    text += "\nThis report CPU ms: main capture=" +
                        pending.CaptureMs.ToString("F3",
                        System.Globalization.CultureInfo.InvariantCulture) +
                        "; background formatting=" +
                        (formatElapsed * 1000.0 / Stopwatch.Frequency).ToString("F3",
                        System.Globalization.CultureInfo.InvariantCulture) + ".\n";
                    // Text longer than 65536 characters is cut to that length, and a marker is
                    // added.
                    if (text.Length > 65536)
                        text = text.Substring(0, 65536) + "\n[Truncated]";
                    long writeStart = Stopwatch.GetTimestamp();
                    Directory.CreateDirectory(pending.Folder);
                    // Files named by this writer carry a fixed-width UTC stamp, so ordinal order
                    // is oldest first. The loop removes the oldest old.Length-63 files. Example:
                    // with 70 files, 7 are deleted, and the new file makes 64.
                    string[] old = Directory.GetFiles(pending.Folder, "spouse-auto-*.txt");
                    Array.Sort(old, StringComparer.Ordinal);
                    for (int i = 0; i <= old.Length - 64; i++) File.Delete(old[i]);
                    string name = "spouse-auto-" +
                        DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" +
                        Guid.NewGuid().ToString("N") + ".txt";
                    File.WriteAllText(Path.Combine(pending.Folder, name), text);
                    if (pending.Costs != null)
                        pending.Costs.Write(Stopwatch.GetTimestamp() - writeStart);
                }
                catch (Exception error)
                {
                    lock (Gate)
                    {
                        // Any failure stores the message, drops pending reports and disables the
                        // writer, so CanAccept stays false from then on.
                        _error = error.Message;
                        _disabled = true;
                        Queue.Clear();
                        _running = false;
                        Monitor.PulseAll(Gate);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Clears the error as it returns it, so Sample logs each failure only once.
        /// </summary>
        internal static string TakeError()
        {
            lock (Gate)
            {
                string error = _error;
                _error = null;
                return error;
            }
        }

        /// <summary>
        /// Waits up to the given milliseconds for the worker to finish. Monitor.Wait gives up the
        /// lock while it waits, and the loop checks the deadline again after each wake. Returns
        /// false on timeout.
        /// </summary>
        internal static bool WaitForIdle(int milliseconds)
        {
            lock (Gate)
            {
                var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
                while (_running)
                {
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0) return false;
                    Monitor.Wait(Gate, remaining);
                }
                return true;
            }
        }
    }
}
