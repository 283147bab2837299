using System;

namespace DalteNo.Logs
{
    /// <summary>
    /// Identifies one logical flow of work in the logs. A reference type, so that "no id" is null
    /// (the default of <see cref="CorrelationIdContext.Current"/>); two ids are equal when their
    /// values are.
    /// </summary>
    public sealed class CorrelationId : IEquatable<CorrelationId>
    {
        private readonly long _value;

        public CorrelationId(long value)
        {
            _value = value;
        }

        public bool Equals(CorrelationId other)
        {
            return !ReferenceEquals(other, null) && _value == other._value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CorrelationId);
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        public static bool operator ==(CorrelationId left, CorrelationId right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(CorrelationId left, CorrelationId right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return _value.ToString("X");
        }
    }
}
