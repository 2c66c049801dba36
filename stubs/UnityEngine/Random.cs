// Stand-in for Unity's UnityEngine.Random: a shared pseudo-random generator.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, so value and the float Range never reach their maximum,
        /// unlike Unity's inclusive range.
        /// </summary>
        public static float value { get { lock (rng) return (float)rng.NextDouble(); } }
        public static int Range(int minInclusive, int maxExclusive) { lock (rng) return maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive); }
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }
}
