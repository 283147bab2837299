namespace LanlaTra.Utilities.Reflection
{
	/// <summary>Creates <see cref="IRangeAccessor"/> instances.</summary>
	public interface IRangeAccessorFactory
	{
		/// <summary>Creates an <see cref="IRangeAccessor"/>.</summary>
		/// <param name="instance">An instance of `Range`.</param>
		/// <returns>The bound <see cref="IRangeAccessor"/>.</returns>
		IRangeAccessor Create(object instance);
	}
}
