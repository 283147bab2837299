/*
 * Holds a connection string and a database type as a value object. Two instances are equal when
 * both strings match ordinally. The hash is built from the same two fields, so equal instances
 * hash alike in sets and dictionaries.
 */
namespace LanlaTra.Model
{
    public class DbComponentInfoDTO
    {
        private bool Equals(DbComponentInfoDTO other)
        {
            return ConnectionString == other.ConnectionString && DbType == other.DbType;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Comparing exact runtime types keeps a subclass instance from ever equaling a base
            // instance.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((DbComponentInfoDTO)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // ConnectionString's hash is multiplied by 397 before being XORed with DbType's
                // hash, and a null field contributes 0.
                return ((ConnectionString != null ? ConnectionString.GetHashCode() : 0) * 397) ^ (DbType != null ? DbType.GetHashCode() : 0);
            }
        }

        public static bool operator ==(DbComponentInfoDTO left, DbComponentInfoDTO right)
        {
            // With two arguments this is the static object.Equals, which handles null on either
            // side before reaching the override above.
            return Equals(left, right);
        }

        public static bool operator !=(DbComponentInfoDTO left, DbComponentInfoDTO right)
        {
            return !Equals(left, right);
        }

        public string ConnectionString { get; init; }
        public string DbType { get; init; }
    }
}
