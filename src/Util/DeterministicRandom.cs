/*
 * Advances an integer seed by a linear congruential step and scales it to floats, so equal seeds
 * repeat equal sequences.
 */
namespace VelbeTec.Sdk.Util;

// Small deterministic helpers.
public static class DeterministicRandom
{
    public static int NextSeed(int seed) => unchecked(seed * 1103515245 + 12345);

    public static float Next01(ref int seed)
    {
        seed = NextSeed(seed);
        // Masking the sign bit keeps the result within 0 to 1, both ends included.
        return (seed & int.MaxValue) / (float)int.MaxValue;
    }

    public static float Range(ref int seed, float min, float max) =>
        min + Next01(ref seed) * (max - min);
}
