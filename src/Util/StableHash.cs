/*
 * Computes a string hash that stays the same across processes, unlike string.GetHashCode.
 */
namespace VelbeTec.Sdk.Util
{
    public static class StableHash
    {
        public static int Compute(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }

            unchecked
            {
                var hash = 17;
                for (var i = 0; i < value.Length; i += 1)
                {
                    // Starts from 17 and multiplies by 31 with wrapping overflow; "a" gives
                    // 17*31+97 = 624, and null or empty input gives 0.
                    hash = (hash * 31) + value[i];
                }

                return hash;
            }
        }
    }
}
