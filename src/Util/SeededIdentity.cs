/*
 * Picks names and palette entries from integer seeds and indexes.
 */
namespace VelbeTec.Sdk.Util
{
    public static class SeededIdentity
    {
        public static string Name(int seed, string[] adjectives, string[] nouns, int maxNumber = 100)
        {
            // Masking with int.MaxValue clears the sign bit, so a negative seed still gives a
            // valid index.
            var adjective = adjectives[(seed & int.MaxValue) % adjectives.Length];
            seed = DeterministicRandom.NextSeed(seed);
            var noun = nouns[(seed & int.MaxValue) % nouns.Length];
            seed = DeterministicRandom.NextSeed(seed);
            var number = (seed & int.MaxValue) % maxNumber;
            return adjective + noun + number.ToString();
        }

        public static T Pick<T>(T[] palette, int index)
        {
            // The index wraps around the palette length; for example, index 7 with a five-colour
            // palette picks element 2.
            return palette[index % palette.Length];
        }
    }
}
