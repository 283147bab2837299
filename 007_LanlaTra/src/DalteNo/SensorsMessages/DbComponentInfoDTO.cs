/*
 * Describes a database component by connection string and type, with value equality over both
 * fields so that equal descriptors match in hash-based collections.
 */
namespace DalteNo.SensorsMessages
{
    public class DbComponentInfoDTO
    {

        public string ConnectionString { get; set; }
        public string DbType { get; set; }


        public override bool Equals(object obj)
        {
            if (obj is DbComponentInfoDTO other)
            {
                // String == compares ordinally and case-sensitively, so connection strings
                // differing only in case are unequal.
                return other.ConnectionString == ConnectionString
                    && other.DbType == DbType;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // A null field hashes as zero, consistent with Equals treating two nulls as equal.
            return CombineHashcodes(ConnectionString?.GetHashCode() ?? 0,
                                    DbType?.GetHashCode() ?? 0);
        }

        static int CombineHashcodes(int h1, int h2)
        {
            // Computes h1*33 XOR h2, which wraps silently on overflow in the default unchecked
            // context. The field order matters: swapping the two inputs changes the hash.
            return (((h1 << 5) + h1) ^ h2);
        }
    }
}
