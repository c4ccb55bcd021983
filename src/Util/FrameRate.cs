using System.Diagnostics;

namespace GifMake.Util
{
    /// <summary>
    /// Times the recorder's frames: each captured frame gets the milliseconds since the previous
    /// one (or since Start), so the playback follows the real capture pace.
    /// </summary>
    public static class FrameRate
    {
        private static readonly Stopwatch _watch = new Stopwatch();
        private static int _interval;

        /// <summary>
        /// Starts (or, after a pause, restarts) timing; interval is the capture timer's period.
        /// </summary>
        public static void Start(int interval)
        {
            _interval = interval;
            _watch.Restart();
        }

        public static void Stop()
        {
            _watch.Stop();
        }

        /// <summary>
        /// A fixed delay (snapshots) is returned as is. Otherwise the time since the last frame,
        /// or the timer's period when timing is stopped.
        /// </summary>
        public static int GetMilliseconds(int? fixedDelay)
        {
            if (fixedDelay.HasValue)
                return fixedDelay.Value;

            if (!_watch.IsRunning)
                return _interval;

            int elapsed = (int)_watch.ElapsedMilliseconds;
            _watch.Restart();
            return elapsed;
        }
    }
}
