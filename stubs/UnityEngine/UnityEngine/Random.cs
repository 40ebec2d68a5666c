// Stand-in of Unity's Random: uniform floats and ints from one shared generator.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random _rng = new System.Random();

        // Inclusive of both ends, as Unity's float Range.
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);

        // Max is exclusive; with max < min the range is taken the other way round.
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? _rng.Next(minInclusive, maxExclusive)
            : maxExclusive < minInclusive ? _rng.Next(maxExclusive + 1, minInclusive + 1) : minInclusive;

        public static float value => (float)_rng.NextDouble();
    }
}
