/*
 * Holds one shared stopwatch, lap list and countdown timer for the time windows, reached through
 * the lazily created Instance. The stopwatch uses System.Diagnostics.Stopwatch. The countdown
 * stores the remaining time as of its last start or pause, together with the wall-clock start
 * moment, and subtracts the elapsed time when asked. A Windows Forms timer firing every 200 ms
 * detects the countdown reaching zero, plays the alarm, raises TimerStateChanged then
 * TimerFinished, and then raises Tick so windows can refresh. Each state-changing operation
 * updates its fields before raising its event. LapInfo is the lap record, with display formatting
 * and parsing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace FirstInfoView
{
    /// <summary>
    /// Provides shared time logic used by Lap / Timer / Stopwatch windows.
    /// Implemented as a singleton-style static instance.
    /// </summary>
    public class TimeToolsService : IDisposable
    {
        /// <summary>
        /// Used only to serialise the first creation of the instance; the instance's own fields are
        /// not locked.
        /// </summary>
        private static readonly object _lock = new();
        private static TimeToolsService? _instance;

        /// <summary>
        /// Gets the singleton instance of TimeToolsService.
        /// </summary>
        public static TimeToolsService Instance
        {
            get
            {
                // Fast path that skips the lock once the instance exists.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Rechecked inside the lock so two threads racing past the outer check
                        // still create only one service.
                        _instance ??= new TimeToolsService();
                    }
                }
                // The Forms timer created here delivers ticks through the message loop of the
                // thread that first reads Instance.
                return _instance;
            }
        }

        // ========== Stopwatch ==========
        private readonly Stopwatch _stopwatch = new();
        /// <summary>
        /// Newest first: every lap is inserted at index 0, so index 0 is always the latest and the
        /// Start lap sits at the end.
        /// </summary>
        private readonly List<LapInfo> _laps = new();
        /// <summary>
        /// Set by the first start after construction or reset and cleared by reset; it ensures only
        /// one Start lap is recorded per session.
        /// </summary>
        private bool _stopwatchHasStarted;

        /// <summary>
        /// Gets the current elapsed time of the stopwatch.
        /// </summary>
        public TimeSpan StopwatchElapsed => _stopwatch.Elapsed;
        /// <summary>
        /// Gets whether the stopwatch is currently running.
        /// </summary>
        public bool StopwatchIsRunning => _stopwatch.IsRunning;
        /// <summary>
        /// Gets whether the stopwatch has been started at least once.
        /// </summary>
        public bool StopwatchHasStarted => _stopwatchHasStarted;
        /// <summary>
        /// Gets the list of recorded laps (read-only).
        /// </summary>
        public IReadOnlyList<LapInfo> Laps => _laps.AsReadOnly();

        // ========== Timer ==========
        private TimeSpan _timerDuration = TimeSpan.FromMinutes(25);
        /// <summary>
        /// While running, this is the remaining time as of _timerStartedAt; while paused or
        /// stopped, it is the exact remaining time.
        /// </summary>
        private TimeSpan _timerRemaining = TimeSpan.FromMinutes(25);
        private bool _timerRunning;
        /// <summary>
        /// Only meaningful while _timerRunning is true; wall-clock based, so a system clock change
        /// shifts the computed remaining time.
        /// </summary>
        private DateTime _timerStartedAt;
        private readonly System.Windows.Forms.Timer _tickTimer;
        /// <summary>
        /// MinValue makes the first reset's click interval enormous, so it can never count as a
        /// double-click.
        /// </summary>
        private DateTime _lastResetClick = DateTime.MinValue;

        /// <summary>
        /// Gets the total timer duration.
        /// </summary>
        public TimeSpan TimerDuration => _timerDuration;
        /// <summary>
        /// Gets the remaining time on the timer.
        /// </summary>
        public TimeSpan TimerRemaining => GetCurrentTimerRemaining();
        /// <summary>
        /// Gets whether the timer is currently running.
        /// </summary>
        public bool TimerIsRunning => _timerRunning;
        /// <summary>
        /// Gets whether the timer has finished (reached zero).
        /// </summary>
        public bool TimerIsFinished { get; private set; } = false;

        // ========== Events ==========
        /// <summary>
        /// Raised every tick to update UI.
        /// </summary>
        public event EventHandler? Tick;
        /// <summary>
        /// Raised when stopwatch state changes (start, pause, reset).
        /// </summary>
        public event EventHandler? StopwatchStateChanged;
        /// <summary>
        /// Raised when timer state changes (start, pause, reset, set duration).
        /// </summary>
        public event EventHandler? TimerStateChanged;
        /// <summary>
        /// Raised when laps list changes (new lap added or reset).
        /// </summary>
        public event EventHandler? LapsChanged;
        /// <summary>
        /// Raised when timer reaches zero.
        /// </summary>
        public event EventHandler? TimerFinished;

        // ========== Constructor (private for singleton) ==========
        private TimeToolsService()
        {
            _tickTimer = new System.Windows.Forms.Timer();
            // Finishing is detected only on a tick, so the alarm can come up to about 200 ms after
            // the countdown reaches zero.
            _tickTimer.Interval = 200; // Update UI roughly 5 times per second
            _tickTimer.Tick += OnTick;
            // Runs for the service's whole life, even when nothing is timing, so Tick fires
            // continuously until Dispose.
            _tickTimer.Start();
        }

        // ========== Stopwatch Operations ==========

        /// <summary>
        /// Starts the stopwatch (records initial lap if first start).
        /// </summary>
        public void StopwatchStart()
        {
            // Starting an already running stopwatch does nothing and raises no event.
            if (!_stopwatch.IsRunning)
            {
                _stopwatch.Start();
                // A resume after a pause skips this, so only the first start of a session adds the
                // Start lap with zero elapsed.
                if (!_stopwatchHasStarted)
                {
                    // Record a start lap
                    _laps.Insert(0, new LapInfo(DateTime.Now, TimeSpan.Zero, "Start"));
                    _stopwatchHasStarted = true;
                    // LapsChanged is raised before StopwatchStateChanged for a first start.
                    LapsChanged?.Invoke(this, EventArgs.Empty);
                }
                StopwatchStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Pauses the stopwatch.
        /// </summary>
        public void StopwatchPause()
        {
            if (_stopwatch.IsRunning)
            {
                _stopwatch.Stop();
                StopwatchStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Toggles stopwatch between start and pause.
        /// </summary>
        public void StopwatchToggle()
        {
            if (_stopwatch.IsRunning) StopwatchPause();
            else StopwatchStart();
        }

        /// <summary>
        /// Records a lap time.
        /// </summary>
        public void StopwatchLap()
        {
            // Laps are allowed while paused if time has accumulated; before any start or right
            // after a reset, elapsed is zero and nothing is recorded.
            if (_stopwatch.IsRunning || _stopwatch.Elapsed > TimeSpan.Zero)
            {
                // Stores the cumulative elapsed time, not the split since the previous lap.
                _laps.Insert(0, new LapInfo(DateTime.Now, _stopwatch.Elapsed));
                LapsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the stopwatch to zero and clears all laps.
        /// </summary>
        public void StopwatchReset()
        {
            // Clears elapsed time, laps and the started flag together, so the next start records a
            // fresh Start lap.
            _stopwatch.Reset();
            _laps.Clear();
            _stopwatchHasStarted = false;
            LapsChanged?.Invoke(this, EventArgs.Empty);
            StopwatchStateChanged?.Invoke(this, EventArgs.Empty);
        }

        // ========== Timer Operations ==========

        /// <summary>
        /// Sets the timer duration.
        /// </summary>
        /// <param name="hours">Hours component.</param>
        /// <param name="minutes">Minutes component.</param>
        /// <param name="seconds">Seconds component (default 0).</param>
        public void TimerSetDuration(int hours, int minutes, int seconds = 0)
        {
            // Ignored while the timer runs, without any event.
            if (!_timerRunning)
            {
                // Components are summed without range checks, for example (0, 90, 0) gives 1:30:00
                // and (1, 30, 15) gives 1:30:15.
                _timerDuration = TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds);
                _timerRemaining = _timerDuration;
                TimerIsFinished = false;
                TimerStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Starts the timer countdown.
        /// </summary>
        public void TimerStart()
        {
            if (!_timerRunning)
            {
                // Resumes from the paused remaining time, but a finished timer at zero, or a
                // remaining time above the duration, restarts from the full duration.
                if (_timerRemaining <= TimeSpan.Zero || _timerRemaining > _timerDuration)
                    _timerRemaining = _timerDuration;
                // Start moment for the running interval; TimerPause and GetCurrentTimerRemaining
                // subtract from it.
                _timerStartedAt = DateTime.Now;
                _timerRunning = true;
                // Clears any finished state left from a previous run.
                TimerIsFinished = false; // starting again => not finished
                TimerStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Pauses the timer.
        /// </summary>
        public void TimerPause()
        {
            if (_timerRunning)
            {
                // Folds the running interval into the stored remaining time, for example 10:00
                // remaining, started at 12:00:00 and paused at 12:03:20, leaves 6:40.
                var elapsed = DateTime.Now - _timerStartedAt;
                _timerRemaining -= elapsed;
                // Clamped so pausing after the end but before the next tick leaves zero rather
                // than a negative span.
                if (_timerRemaining < TimeSpan.Zero) _timerRemaining = TimeSpan.Zero;
                _timerRunning = false;
                TimerStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Toggles timer between start and pause.
        /// </summary>
        public void TimerToggle()
        {
            if (_timerRunning) TimerPause();
            else TimerStart();
        }

        /// <summary>
        /// Resets the timer to the duration.
        /// Supports legacy 25-minute restore on rapid double-click.
        /// </summary>
        /// <param name="hours">Optional new hours component.</param>
        /// <param name="minutes">Optional new minutes component.</param>
        /// <param name="seconds">Optional new seconds component.</param>
        public void TimerReset(int? hours = null, int? minutes = null, int? seconds = null)
        {
            // Stops without folding in elapsed time, because remaining is replaced by the full
            // duration below.
            _timerRunning = false;
            TimerIsFinished = false;

            // Rapid double-click detection for restoring legacy 25:00
            var now = DateTime.Now;
            var clickDelta = (now - _lastResetClick).TotalMilliseconds;
            // Two resets within 500 ms set the duration to 25 minutes, whatever arguments the
            // second call passes.
            if (clickDelta < 500) // < 500 ms = fast double-click
            {
                _timerDuration = TimeSpan.FromMinutes(25);
            }
            else
            {
                // No explicit values provided => keep existing duration
                if (hours.HasValue || minutes.HasValue || seconds.HasValue)
                {
                    // Missing components default to 0 hours, 25 minutes and 0 seconds, for example
                    // TimerReset(hours: 1) gives 1:25:00 and TimerReset(seconds: 30) gives
                    // 0:25:30.
                    _timerDuration = TimeSpan.FromHours(hours ?? 0)
                                     + TimeSpan.FromMinutes(minutes ?? 25)
                                     + TimeSpan.FromSeconds(seconds ?? 0);
                }
            }
            // Recorded on every call, so a third rapid reset also counts as a double-click.
            _lastResetClick = now;

            // A reset always leaves the timer stopped with its full duration remaining.
            _timerRemaining = _timerDuration;
            TimerStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets the timer duration split into hours, minutes, seconds components.
        /// </summary>
        public (int hours, int minutes, int seconds) GetTimerDurationComponents()
        {
            // TotalHours is truncated rather than wrapped at 24, so a 26:05:00 duration gives (26,
            // 5, 0).
            return ((int)_timerDuration.TotalHours, _timerDuration.Minutes, _timerDuration.Seconds);
        }

        /// <summary>
        /// Calculates the current remaining time taking into account if timer is running.
        /// </summary>
        private TimeSpan GetCurrentTimerRemaining()
        {
            // While running, the stored remaining time is reduced by the wall-clock time since
            // start; the stored field itself is left unchanged.
            if (_timerRunning)
            {
                var elapsed = DateTime.Now - _timerStartedAt;
                var current = _timerRemaining - elapsed;
                // Clamped at zero, so an overdue timer reports 00:00:00 until the next tick stops
                // it.
                return current < TimeSpan.Zero ? TimeSpan.Zero : current;
            }
            return _timerRemaining;
        }

        // ========== Tick Handler ==========

        private void OnTick(object? sender, EventArgs e)
        {
            // Check if a "running" session of the timer has finished. Prevent repeated alarms/events.
            if (_timerRunning && GetCurrentTimerRemaining() <= TimeSpan.Zero)
            {
                // Cleared before raising events so handlers see a stopped timer and the next tick
                // cannot fire the alarm again.
                _timerRunning = false; // Stop now
                _timerRemaining = TimeSpan.Zero;
                TimerIsFinished = true;

                // Play alarm sound
                try { System.Media.SystemSounds.Exclamation.Play(); } catch { }

                // Trigger events properly
                TimerStateChanged?.Invoke(this, EventArgs.Empty);
                // TimerStateChanged is raised before TimerFinished.
                TimerFinished?.Invoke(this, EventArgs.Empty);
            }

            // Raised on every tick, whether or not anything is running.
            Tick?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Formats a TimeSpan as HH:mm:ss.
        /// </summary>
        public static string FormatStopwatchSpan(TimeSpan ts)
        {
            // Truncates to whole seconds and keeps hours beyond 24, for example 1 day 2:03:04.9
            // becomes 26:03:04.
            return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
        }

        /// <summary>
        /// Formats a TimeSpan as HH:mm:ss for timer display.
        /// </summary>
        public static string FormatTimerSpan(TimeSpan ts)
        {
            // Uses the same format as the stopwatch display.
            return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
        }

        /// <summary>
        /// Updates the description of a lap at the specified index.
        /// </summary>
        /// <param name="index">The index of the lap in the list.</param>
        /// <param name="description">The new description text.</param>
        public void UpdateLapDescription(int index, string description)
        {
            // Indexes follow Laps, newest first; an out-of-range index is ignored without an
            // event.
            if (index >= 0 && index < _laps.Count)
            {
                // A null description is stored as an empty string.
                _laps[index].Description = description ?? "";
                LapsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets the LapInfo at the specified index, or null if index is out of range.
        /// </summary>
        /// <param name="index">Zero-based index.</param>
        public LapInfo? GetLap(int index)
        {
            // Returns the stored object itself, so changes to it bypass LapsChanged.
            if (index >= 0 && index < _laps.Count) return _laps[index];
            return null;
        }

        private bool _disposed;

        /// <summary>
        /// Releases resources used by TimeToolsService.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing; Instance keeps returning this object afterwards, but with
            // its tick stopped.
            if (!_disposed)
            {
                _tickTimer.Stop();
                _tickTimer.Dispose();
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Holds information about a single lap: absolute time, elapsed time, and optional description.
    /// </summary>
    public class LapInfo
    {
        /// <summary>
        /// Date and time of the lap.
        /// </summary>
        public DateTime Time { get; set; }
        /// <summary>
        /// Elapsed time from start when lap was recorded.
        /// </summary>
        public TimeSpan Elapsed { get; set; }
        /// <summary>
        /// Optional description of the lap.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Initializes a new LapInfo.
        /// </summary>
        /// <param name="time">Lap time.</param>
        /// <param name="elapsed">Elapsed time.</param>
        /// <param name="description">Optional description.</param>
        public LapInfo(DateTime time, TimeSpan elapsed, string description = "")
        {
            // Properties are settable, so a lap record can be changed after creation.
            Time = time;
            Elapsed = elapsed;
            Description = description;
        }

        /// <summary>
        /// Gets a display string in format: "HH:mm:ss  —  HH:mm:ss" or with description.
        /// </summary>
        public string ToDisplayString()
        {
            // Only the time of day is shown; the date part of Time is dropped.
            string timeStr = Time.ToString("HH:mm:ss");
            // Elapsed is shown in whole seconds.
            string elapsedStr = TimeToolsService.FormatStopwatchSpan(Elapsed);
            // A blank or whitespace-only description is omitted together with its separator.
            if (!string.IsNullOrWhiteSpace(Description))
                return $"{timeStr}  —  {elapsedStr} — {Description}";
            return $"{timeStr}  —  {elapsedStr}";
        }

        /// <summary>
        /// Parses a display string back into a LapInfo object.
        /// </summary>
        /// <param name="lapString">Formatted lap string.</param>
        /// <returns>LapInfo or null if parsing fails.</returns>
        public static LapInfo? FromString(string lapString)
        {
            // The pattern is unanchored and reads the elapsed part as ToDisplayString writes it,
            // in whole seconds with hours beyond 99 kept, or with three millisecond digits, as in
            // "12:00:05  —  00:01:02.345 — note"; the description runs to the end of the line.
            var match = System.Text.RegularExpressions.Regex.Match(lapString,
                @"(\d{2}:\d{2}:\d{2})\s+—\s+(\d{2,}:\d{2}:\d{2}(?:\.\d{3})?)(?:\s+—\s+(.+))?");
            // With only a time of day parsed, the date of the result is the current date.
            if (match.Success && DateTime.TryParseExact(match.Groups[1].Value, "HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime lapTime))
            {
                var timeParts = match.Groups[2].Value.Split(':');
                if (timeParts.Length == 3)
                {
                    var milliParts = timeParts[2].Split('.');
                    if (milliParts.Length <= 2 &&
                        int.TryParse(timeParts[0], out int h) &&
                        int.TryParse(timeParts[1], out int m) &&
                        int.TryParse(milliParts[0], out int s) &&
                        int.TryParse(milliParts.Length == 2 ? milliParts[1] : "0", out int ms))
                    {
                        // Parts map to hours, minutes, seconds and milliseconds, so 00:01:02.345
                        // becomes 1 minute 2.345 seconds.
                        var elapsed = new TimeSpan(0, h, m, s, ms);
                        // The pattern always has three groups, so Success is what tells whether a
                        // description was present.
                        string desc = match.Groups.Count > 3 && match.Groups[3].Success ? match.Groups[3].Value.Trim() : "";
                        return new LapInfo(lapTime, elapsed, desc);
                    }
                }
            }
            // Any mismatch or parse failure returns null instead of throwing.
            return null;
        }
    }
}
