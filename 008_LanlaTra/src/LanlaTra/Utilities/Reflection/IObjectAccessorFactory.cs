using System;

namespace LanlaTra.Utilities.Reflection
{
	/// <summary>Represents a factory for creating instances of accessors.</summary>
	public interface IObjectAccessorFactory
	{
		/// <summary>Creates an object-bound accessor.</summary>
		/// <param name="type">Type of object to be bound.</param>
		/// <param name="instance">Instance of the object to be bound based on the given type.</param>
		/// <returns>An instance of the type bound to the accessor.</returns>
		object Create(Type type, object instance);

		/// <summary>
		/// Creates an object-bound accessor.
		/// Uses type inference to determine proper instance, this is simpler than the non-generic overload.
		/// </summary>
		/// <typeparam name="T">Type of object to be created, interface of accessor.</typeparam>
		/// <param name="instance">Instance of the object being bound for the desired type.</param>
		/// <returns>An instance of the type bound to the accessor.</returns>
		T Create<T>(object instance);
	}
}
