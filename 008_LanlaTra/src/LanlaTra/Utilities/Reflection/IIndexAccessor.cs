namespace LanlaTra.Utilities.Reflection
{
	/// <summary>Accessor for an `Index`.</summary>
	public interface IIndexAccessor : IObjectAccessor
	{
		/// <summary>Determine the offset based on a specific length.</summary>
		/// <param name="length">The length.</param>
		/// <returns>The offset.</returns>
		int GetOffset(int length);
	}
}
