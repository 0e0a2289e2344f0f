// Stand-in for the game's clock (DayCycle: date and time of day advancing with frames); not the game's code.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Wish
{
    // Game time. The calendar has 28-day seasons (DateTime months 1-4), four to a year; a day
    // runs from 6:00 until 2:00 the next night, when it ends and the next starts at 6:00.
    public class DayCycle : SingletonBehaviour<DayCycle>
    {
        // Days since the save began (1 on the first day).
        public static int Day { get; private set; } = 1;
        public static event Action onDayEnd;

        // Game minutes per real second.
        public float minutesPerSecond = 1f;
        public bool paused;
        private DateTime _time = new DateTime(1, 1, 1, 6, 0, 0);
        private DateTime _dayStart = new DateTime(1, 1, 1, 6, 0, 0);
        private bool _transitionPending;

        public DateTime Time
        {
            get => _time;
            set { _time = value; _dayStart = new DateTime(value.Year, value.Month, value.Day, 6, 0, 0); if (value.Hour < 6 && _dayStart > DateTime.MinValue.AddDays(1)) _dayStart = _dayStart.AddDays(-1); }
        }
        public bool TransitioningDays { get; private set; }
        // From the 2:00 end of the day until the next day has begun.
        public bool DayEnding { get; private set; }
        public bool MiddleOfNight => _time.Hour < 6;

        private void Update()
        {
            if (_transitionPending) { FinishDayEnd(); return; }
            if (paused || TransitioningDays) return;
            DateTime next = _time.AddSeconds(UnityEngine.Time.deltaTime * minutesPerSecond * 60f);
            DateTime end = _dayStart.AddHours(20);
            if (next >= end) { _time = end; DayEnding = true; DayEnd(); return; }
            _time = next;
        }

        // Starts the change to the next day; it completes on the next frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DayEnd()
        {
            if (TransitioningDays) return;
            TransitioningDays = true;
            _transitionPending = true;
            onDayEnd?.Invoke();
        }

        private void FinishDayEnd()
        {
            _transitionPending = false;
            _time = _dayStart = NextMorning(_dayStart);
            Day++;
            TransitioningDays = false;
            DayEnding = false;
        }

        // The host's day change, received by the others: the new date is year, season and day.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyNetworkDayEnd(int year, int season, int day)
        {
            _time = _dayStart = new DateTime(Math.Max(1, year), Math.Min(4, Math.Max(1, season)), Math.Min(28, Math.Max(1, day)), 6, 0, 0);
            Day++;
            TransitioningDays = false;
            DayEnding = false;
            _transitionPending = false;
        }

        // Host/test helper: ends the current day now (as sleeping does).
        public void EndDay() => DayEnd();

        // 6:00 of the game day after the one starting at `t` (28-day seasons, 4 seasons a year).
        private static DateTime NextMorning(DateTime t)
        {
            int day = t.Day + 1, month = t.Month, year = t.Year;
            if (day > 28) { day = 1; month++; }
            if (month > 4) { month = 1; year++; }
            return new DateTime(year, month, day, 6, 0, 0);
        }
    }
}
