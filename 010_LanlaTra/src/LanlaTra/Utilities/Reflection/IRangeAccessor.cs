using System;

namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// System.Range accessor type
    /// </summary>
    public interface IRangeAccessor : IObjectAccessor
    {
        /// <summary>
        /// Turns the range into offset and length within length, as System.Range does.
        /// </summary>
        public (int Offset, int Length) GetOffsetAndLength(int length);
    }
}
