// Stand-in for Unity's UnityEngine.Time: frame and fixed-step clocks driven by PlayerLoop.RunFrame.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        const double MaximumDeltaTime = 1.0 / 3.0;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double frameTime, fixedTime;
        static float frameDelta;
        static bool inFixed;

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixed ? fixedTime : frameTime;
        public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// This value cannot be changed here, while Unity lets fixedDeltaTime be set at run time.
        /// </summary>
        public static float fixedDeltaTime { get; } = 0.02f;
        public static int frameCount { get; private set; }
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            frameDelta = (float)Math.Min(dt, MaximumDeltaTime);
            frameTime += frameDelta;
        }

        internal static bool NextFixedStep()
        {
            if (fixedTime + fixedDeltaTime > frameTime + 1e-9) return false;
            fixedTime += fixedDeltaTime;
            inFixed = true;
            return true;
        }

        internal static void EndFixed() => inFixed = false;
    }
}
