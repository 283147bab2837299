namespace LanlaTra.Utilities.Reflection
{
	/// <summary>Creates <see cref="IIndexAccessor"/> instances.</summary>
	public interface IIndexAccessorFactory
	{
		/// <summary>Creates an <see cref="IIndexAccessor"/>.</summary>
		/// <param name="instance">An instance of `Index`.</param>
		/// <returns>The bound <see cref="IIndexAccessor"/>.</returns>
		IIndexAccessor Create(object instance);
	}
}
