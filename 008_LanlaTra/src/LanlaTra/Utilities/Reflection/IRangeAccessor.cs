namespace LanlaTra.Utilities.Reflection
{
	/// <summary>Accessor for a `Range`.</summary>
	public interface IRangeAccessor : IObjectAccessor
	{
		/// <summary>Determine the offset and length based on a specific length.</summary>
		/// <param name="length">The length</param>
		/// <returns>The offset and length to be used for slicing.</returns>
		(int offset, int length) GetOffsetAndLength(int length);
	}
}
