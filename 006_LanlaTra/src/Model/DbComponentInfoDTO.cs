/*
 * Gives database component info value equality: two instances match when both the connection
 * string and the database type are equal. A dictionary keyed on it therefore holds one entry per
 * pair. The hash combines both properties. The == and != operators go through the static
 * object.Equals, which handles nulls before it reaches the private comparison.
 */
namespace LanlaTra.Model
{
    public class DbComponentInfoDTO
    {
        public string ConnectionString { get; init; }
        public string DbType { get; init; }

        private bool Equals(DbComponentInfoDTO other)
        {
            return ConnectionString == other.ConnectionString && DbType == other.DbType;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((DbComponentInfoDTO)obj);
        }

        public override int GetHashCode()
        {
            // ReSharper disable NonReadonlyMemberInGetHashCode
            // - These properties will never be mutated
            unchecked
            {
                // Example: hashes 5 and 2 give 5*397 ^ 2 = 1985 ^ 2 = 1987. A null property
                // contributes 0, and unchecked lets the multiply wrap instead of throwing.
                return ((ConnectionString != null ? ConnectionString.GetHashCode() : 0) * 397) ^ (DbType != null ? DbType.GetHashCode() : 0);
            }
            // ReSharper restore NonReadonlyMemberInGetHashCode
        }

        public static bool operator ==(DbComponentInfoDTO left, DbComponentInfoDTO right)
        {
            // For two nulls this returns true, and for one null it returns false, without calling
            // the override.
            return Equals(left, right);
        }

        public static bool operator !=(DbComponentInfoDTO left, DbComponentInfoDTO right)
        {
            return !Equals(left, right);
        }
    }
}
