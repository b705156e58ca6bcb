// ReSharper disable once CheckNamespace
internal sealed class StringHasher
{
    /// <summary>
    /// Null gives 0 and an empty string gives 2166136261; otherwise each char is XORed into the
    /// hash, then multiplied.
    /// </summary>
    internal static uint ComputeStringHash(string s)
    {
        uint hash = 0;
        if (s != null)
        {
            hash = 2166136261;
            for (int i = 0; i < s.Length; ++i)
            {
                hash = (s[i] ^ hash) * 16777619;
            }
        }
        return hash;
    }
}
