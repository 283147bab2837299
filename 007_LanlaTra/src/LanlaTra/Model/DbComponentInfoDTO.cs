/*
 * Carries a connection string and database type as a value object whose equality and hash depend
 * only on those two strings, so equal instances work as dictionary keys or set members.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Model
{
    public class DbComponentInfoDTO
    {
        public string ConnectionString { get; init; }

        public string DbType { get; init; }

        /// <summary>
        /// Uses string ==, so matching is ordinal and case-sensitive, and two null fields count as
        /// equal.
        /// </summary>
        private bool Equals(DbComponentInfoDTO other)
        {
            return ConnectionString == other.ConnectionString
                   && DbType == other.DbType;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check keeps a subclass instance from equalling a base instance that
            // holds the same values.
            if (obj.GetType() != GetType()) return false;
            return Equals((DbComponentInfoDTO) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Unchecked lets the multiply by 397 wrap on overflow instead of throwing; a null
                // field contributes 0.
                return ((ConnectionString != null ? ConnectionString.GetHashCode() : 0) * 397)
                       ^ (DbType != null ? DbType.GetHashCode() : 0);
            }
        }

        public static bool operator ==(DbComponentInfoDTO left, DbComponentInfoDTO right)
        {
            // Static object.Equals returns true for two nulls and false when only one side is
            // null; otherwise it calls the override.
            return Equals(left, right);
        }

        public static bool operator !=(DbComponentInfoDTO left, DbComponentInfoDTO right)
        {
            return !Equals(left, right);
        }
    }
}
