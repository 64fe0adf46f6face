using System;
using System.Diagnostics;

namespace MDXUtilityToolkit
{
    /// <summary>
    /// The framework's clock, in seconds. GetTime counts only while running: Stop freezes it and
    /// Start resumes from the frozen value. GetElapsedTime gives the seconds since its last call.
    /// </summary>
    public static class FrameworkTimer
    {
        private static Stopwatch watch = Stopwatch.StartNew();
        private static double lastElapsedTime;

        public static bool IsStopped { get { return !watch.IsRunning; } }

        public static void Reset()
        {
            bool running = watch.IsRunning;
            watch.Reset();
            lastElapsedTime = 0;
            if (running)
                watch.Start();
        }

        public static void Start()
        {
            watch.Start();
        }

        public static void Stop()
        {
            watch.Stop();
        }

        /// <summary>Seconds counted since the last Reset.</summary>
        public static double GetTime()
        {
            return watch.Elapsed.TotalSeconds;
        }

        /// <summary>Seconds since the previous call (0 while stopped).</summary>
        public static double GetElapsedTime()
        {
            double now = GetTime();
            double elapsed = now - lastElapsedTime;
            lastElapsedTime = now;
            // Reset between two calls would make this negative.
            return elapsed < 0 ? 0 : elapsed;
        }
    }
}
