namespace DalteNo.Policy.Dataflow
{
    /// <summary>
    /// 32-bit FNV-1a hash of a string's UTF-16 code units, the hash EventTags switches on.
    /// </summary>
    public static class FnvHashUtil
    {
        private const uint OffsetBasis = 2166136261;
        private const uint Prime = 16777619;

        public static uint ComputeStringHash(string s)
        {
            var hash = OffsetBasis;
            if (s != null)
            {
                for (var i = 0; i < s.Length; i++)
                {
                    hash = unchecked((s[i] ^ hash) * Prime);
                }
            }
            return hash;
        }
    }
}
