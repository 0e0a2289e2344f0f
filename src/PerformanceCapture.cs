/*
 * Measures main-thread time spent inside chosen methods, frame by frame, by patching them with
 * Harmony prefix and finalizer hooks, then writes a text report. A caller builds it from matching
 * method and name arrays, calls Start to install the hooks, and calls Tick once per frame. Tick
 * opens and closes sample frames, and the hooks add time only while a frame is open on the capture
 * thread. A static slot read by the static hooks allows one active capture at a time. Finish
 * removes the hooks, and Report summarises the results once running has stopped.
 */
using QFSW.QC;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using HarmonyLib;

namespace MelveLin
{
    internal sealed class PerformanceCapture : IDisposable
    {
        /// <summary>
        /// Sampling starts one second after Start and stops fifteen seconds later or at MaxFrames
        /// complete frames, whichever comes first.
        /// </summary>
        internal const double Duration = 15.0, Warmup = 1.0;
        internal const int MaxFrames = 10000;
        /// <summary>
        /// Static because the Harmony hooks are static; Start claims this slot and Finish releases
        /// it only while it still points to this instance.
        /// </summary>
        private static PerformanceCapture _active;

        /// <summary>
        /// Carried from prefix to finalizer; a default Stamp with a null Owner means the call is
        /// not timed.
        /// </summary>
        internal struct Stamp
        {
            internal PerformanceCapture Owner;
            internal int Index;
            internal int Frame;
            internal long Started;
        }

        private readonly Harmony _hooks = new Harmony("local.welmebex.sunhaven.melvelin.performance-capture");
        private readonly string[] _names;
        private readonly System.Collections.Generic.Dictionary<MethodBase, int> _indices =
            new System.Collections.Generic.Dictionary<MethodBase, int>();
        /// <summary>
        /// Thread that built the capture; calls on any other thread are ignored.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// _methodFrames has one row per complete frame and one column per method, so frame f and
        /// method i sit at f * methodCount + i; with 3 methods, frame 2's method 1 is at index 7.
        /// </summary>
        private readonly double[] _frames = new double[MaxFrames], _methodFrames;
        /// <summary>
        /// The pending arrays hold the open frame's values and are folded into the totals, call
        /// counts and per-call maximum only when the frame closes with a valid time.
        /// </summary>
        private readonly double[] _pending, _pendingMax, _totals, _maxCall;
        private readonly int[] _pendingCalls, _calls, _gcStart = new int[3], _gcEnd = new int[3];
        private long _heapStart, _heapEnd;
        private bool _baseline;
        private int _frame = -1;
        private bool _open;
        private int _count;
        /// <summary>
        /// Stopwatch seconds for the end of warm-up and the end of the capture.
        /// </summary>
        private double _ready, _until;

        internal bool Running { get; private set; }
        internal string Reason { get; private set; }
        internal int Frames { get { return _count; } }
        internal string CleanupError { get; private set; }

        internal PerformanceCapture(MethodInfo[] methods, string[] names)
        {
            // At most 48 targets, which caps _methodFrames at 480,000 doubles.
            if (methods == null || names == null || methods.Length == 0 || methods.Length != names.Length || methods.Length > 48)
                throw new ArgumentException("Invalid performance targets.");
            _names = (string[])names.Clone();
            int total = names.Length;
            _methodFrames = new double[MaxFrames * total];
            _pending = new double[total]; _pendingMax = new double[total]; _totals = new double[total]; _maxCall = new double[total];
            _pendingCalls = new int[total]; _calls = new int[total];
            for (int i = 0; i < total; i++)
            {
                // Null or repeated methods are rejected because each method must map to exactly
                // one column.
                if (methods[i] == null || _indices.ContainsKey(methods[i]))
                    throw new ArgumentException("Missing or duplicate performance target: " + names[i]);
                _indices.Add(methods[i], i);
            }
        }

        internal void Start()
        {
            // _active is set before patching, so a failure partway through can Finish and release
            // it; the hooks ignore calls until Running is true and a frame is open.
            if (_active != null || Running) throw new InvalidOperationException("A performance capture is already active.");
            _active = this;
            try
            {
                // The prefix is placed first and the finalizer last among patches, so time spent
                // in other patches is included. A finalizer also runs when the method throws.
                HarmonyMethod before = new HarmonyMethod(typeof(PerformanceCapture), "Before") { priority = Priority.First };
                HarmonyMethod after = new HarmonyMethod(typeof(PerformanceCapture), "After") { priority = Priority.Last };
                foreach (MethodBase method in _indices.Keys) _hooks.Patch(method, prefix: before, finalizer: after);
                Running = true; _ready = Seconds() + Warmup; _until = _ready + Duration;
            }
            catch { Finish("capture setup failed"); throw; }
        }

        internal static double Seconds() { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; }
        /// <summary>
        /// A repeat call for the open frame does nothing. A new frame number closes the previous
        /// sample with previousFrameMs and opens the next one. Until warm-up ends, no frame opens
        /// and nothing is timed.
        /// </summary>
        internal void Tick(double now, int frame, double previousFrameMs, string interruption)
        {
            if (!Running) return;
            // An interruption discards the open frame without recording it.
            if (interruption != null) { Finish(interruption); return; }
            if (_open && frame == _frame) return;
            if (_open) CloseFrame(previousFrameMs);
            // Duration and the sample limit are checked after the open frame closes, so the last
            // complete sample is kept.
            if (_count >= MaxFrames || now >= _until) { Finish(_count >= MaxFrames ? "sample limit" : "completed"); return; }
            if (now < _ready) return;
            // The heap and GC baseline is taken once, at the first sampled frame, so warm-up
            // allocations are left out.
            if (!_baseline) { _baseline = true; _heapStart = GC.GetTotalMemory(false); for (int i = 0; i < 3; i++) _gcStart[i] = GC.CollectionCount(i); }
            _frame = frame; _open = true;
        }

        /// <summary>
        /// A frame time that is zero, negative, NaN or infinite drops the whole sample, method
        /// timings included; the pending buffers are cleared either way.
        /// </summary>
        private void CloseFrame(double ms)
        {
            _open = false;
            if (ms > 0.0 && !double.IsNaN(ms) && !double.IsInfinity(ms))
            {
                _frames[_count] = ms;
                for (int i = 0; i < _names.Length; i++)
                {
                    _methodFrames[_count * _names.Length + i] = _pending[i];
                    _totals[i] += _pending[i]; _calls[i] += _pendingCalls[i];
                    _maxCall[i] = Math.Max(_maxCall[i], _pendingMax[i]);
                }
                _count++;
            }
            Array.Clear(_pending, 0, _pending.Length);
            Array.Clear(_pendingMax, 0, _pendingMax.Length);
            Array.Clear(_pendingCalls, 0, _pendingCalls.Length);
        }

        private static void Before(MethodBase __originalMethod, out Stamp __state)
        {
            __state = new Stamp();
            PerformanceCapture owner = _active; int index;
            // Only calls to a registered method, on the capture thread, while a frame is open, are
            // timed.
            if (owner == null || !owner.Running || !owner._open || Thread.CurrentThread.ManagedThreadId != owner._thread ||
                !owner._indices.TryGetValue(__originalMethod, out index)) return;
            __state = new Stamp { Owner = owner, Index = index, Frame = owner._frame, Started = Stopwatch.GetTimestamp() };
        }

        /// <summary>
        /// Time counts only if the same frame is still open, so a call that spans a frame boundary
        /// is dropped. Returning the original exception leaves any throw unchanged.
        /// </summary>
        private static Exception After(Exception __exception, Stamp __state)
        {
            PerformanceCapture owner = __state.Owner;
            if (owner != null && owner.Running && owner._open && owner._frame == __state.Frame)
            {
                double ms = (Stopwatch.GetTimestamp() - __state.Started) * 1000.0 / Stopwatch.Frequency;
                owner._pending[__state.Index] += ms; owner._pendingMax[__state.Index] = Math.Max(owner._pendingMax[__state.Index], ms); owner._pendingCalls[__state.Index]++;
            }
            return __exception;
        }

        /// <summary>
        /// Reached from Tick, from Start's failure path or from Dispose. The GC end values are read
        /// only if a baseline exists, and an unpatch error is stored instead of thrown.
        /// </summary>
        private void Finish(string reason)
        {
            Running = false; _open = false; Reason = reason;
            if (ReferenceEquals(_active, this)) _active = null;
            if (_baseline) { _heapEnd = GC.GetTotalMemory(false); for (int i = 0; i < 3; i++) _gcEnd[i] = GC.CollectionCount(i); }
            try { _hooks.UnpatchSelf(); } catch (Exception ex) { CleanupError = ex.Message; }
        }

        public void Dispose() { if (Running || ReferenceEquals(_active, this)) Finish("runtime disabled or game closed"); }
        private static string Fixed3(double value) { return value.ToString("F3", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Nearest-rank percentile on a sorted array at index ceil(n * fraction) - 1; for example,
        /// 20 samples at 0.95 gives index 18. An empty array gives 0.
        /// </summary>
        private static double Percentile(double[] sorted, double fraction)
        {
            if (sorted.Length == 0) return 0.0;
            return sorted[Math.Max(0, (int)Math.Ceiling(sorted.Length * fraction) - 1)];
        }

        internal string Report(string header)
        {
            if (Running) throw new InvalidOperationException("Stop capture before reporting.");
            StringBuilder sb = new StringBuilder(header);
            sb.AppendLine().AppendLine("Stop reason: " + Reason).AppendLine("Complete sampled frames: " + _count);
            if (CleanupError != null) sb.AppendLine("Timing-hook cleanup error: " + CleanupError);
            sb.AppendLine("Timing: main-thread elapsed wall time, inclusive of child calls. Rows overlap; DO NOT ADD them.")
              .AppendLine("This is an instrumented sample, not a profiler-free FPS benchmark. Setup/warm-up and the interrupted final frame are excluded.")
              .AppendLine("Zero calls can mean inactive code or JIT inlining. This sampler is not a complete native engine profiler.")
              .AppendLine("Unmeasured frame time includes native game/other mods, rendering/GPU waits and scheduling. No GPU timing or proven cause is inferred.");
            if (_count == 0) return sb.AppendLine("No complete frames captured.").ToString();
            // Sorted copy for percentiles; _frames keeps the original order for the per-frame
            // lookups below.
            double[] copy = new double[_count]; Array.Copy(_frames, copy, _count); Array.Sort(copy);
            double total = 0; int over120 = 0, over80 = 0, over60 = 0; int i;
            for (i = 0; i < _count; i++) { total += _frames[i]; if (_frames[i] > 8.333) over120++; if (_frames[i] > 12.5) over80++; if (_frames[i] > 16.667) over60++; }
            // Frames divided by summed frame time: 900 frames totalling 15000 ms gives 60 FPS.
            sb.AppendLine("Observed FPS (frames / elapsed frame time): " + Fixed3(_count * 1000.0 / total));
            sb.AppendLine("Frame ms: average=" + Fixed3(total / _count) + "; median=" + Fixed3(Percentile(copy, .5)) + "; p95=" + Fixed3(Percentile(copy, .95)) + "; max=" + Fixed3(copy[_count - 1]));
            sb.AppendLine("Frames over 8.333ms (~120 FPS): " + over120 + "; over 12.5ms (~80 FPS): " + over80 + "; over 16.667ms (~60 FPS): " + over60);
            sb.AppendLine("Managed heap delta bytes (not allocated bytes): " + (_heapEnd - _heapStart) + "; GC collections gen0/1/2: " + (_gcEnd[0] - _gcStart[0]) + "/" + (_gcEnd[1] - _gcStart[1]) + "/" + (_gcEnd[2] - _gcStart[2]) + ". No GC was forced.");
            sb.AppendLine("Method | calls | total ms | avg ms/frame | p95 ms/frame | max ms/frame | max ms/call");
            System.Collections.Generic.List<int> order = new System.Collections.Generic.List<int>();
            for (i = 0; i < _names.Length; i++) order.Add(i);
            // Methods are ranked by total time, highest first, and the copy buffer is reused to
            // sort each method's per-frame column.
            order.Sort(delegate(int a, int b) { return _totals[b].CompareTo(_totals[a]); });
            foreach (int index in order)
            {
                for (i = 0; i < _count; i++) copy[i] = _methodFrames[i * _names.Length + index];
                Array.Sort(copy);
                sb.AppendLine(_names[index] + " | " + _calls[index] + " | " + Fixed3(_totals[index]) + " | " + Fixed3(_totals[index] / _count) + " | " + Fixed3(Percentile(copy, .95)) + " | " + Fixed3(copy[_count - 1]) + " | " + Fixed3(_maxCall[index]));
            }
            System.Collections.Generic.List<int> frameOrder = new System.Collections.Generic.List<int>();
            for (i = 0; i < _count; i++) frameOrder.Add(i);
            frameOrder.Sort(delegate(int a, int b) { return _frames[b].CompareTo(_frames[a]); });
            sb.AppendLine("Slowest complete frames (largest measured inclusive rows, not causal attribution):");
            for (i = 0; i < Math.Min(10, frameOrder.Count); i++)
            {
                int frameIndex = frameOrder[i];
                // For each of the ten slowest frames, methods are re-ranked by that frame's time
                // and the top four are listed; sample numbers are 1-based.
                order.Sort(delegate(int a, int b) { return _methodFrames[frameIndex * _names.Length + b].CompareTo(_methodFrames[frameIndex * _names.Length + a]); });
                sb.Append("sample ").Append(frameIndex + 1).Append("; frame ms=").Append(Fixed3(_frames[frameIndex]));
                for (int j = 0; j < Math.Min(4, order.Count); j++) sb.Append("; ").Append(_names[order[j]]).Append('=').Append(Fixed3(_methodFrames[frameIndex * _names.Length + order[j]]));
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
