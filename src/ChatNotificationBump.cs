/*
 * Tracks a short scale bump: Restart stamps a start time, ScaleAt turns the elapsed time into a
 * multiplier, and Reset or completion returns the scale to 1.
 */
using System;

namespace MelveLin
{
    internal struct ChatNotificationBump
    {
        internal const float PeakScale = 1.18f;
        private const double HoldSeconds = 0.06;
        private const double DurationSeconds = 0.2;
        private double? _startedAt;

        internal bool Active { get { return _startedAt.HasValue; } }

        internal void Restart(double now)
        {
            _startedAt = now;
        }

        internal void Reset()
        {
            _startedAt = null;
        }

        // Cosine ease-out after a brief plateau: the scale crests once, stops,
        // and settles to exactly 1.
        internal float ScaleAt(double now)
        {
            if (!_startedAt.HasValue) return 1f;
            double elapsed = now - _startedAt.Value;
            if (elapsed <= HoldSeconds) return PeakScale;
            if (elapsed >= DurationSeconds)
            {
                // Clearing the start here makes Active false once the bump finishes.
                Reset();
                return 1f;
            }
            // The scale holds 1.18 for 0.06 s, then eases over 0.14 s. At 0.13 s elapsed, progress
            // is 0.5, eased is 0.5 and the scale is 1.09.
            double progress = (elapsed - HoldSeconds) / (DurationSeconds - HoldSeconds);
            double eased = (1d + Math.Cos(Math.PI * progress)) * 0.5;
            return 1f + (PeakScale - 1f) * (float)eased;
        }
    }
}
