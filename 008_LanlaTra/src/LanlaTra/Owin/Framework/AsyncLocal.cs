using System;
using System.Runtime.Remoting.Messaging;

namespace LanlaTra.Owin.Framework
{
	/// <summary>
	/// A data structure to let us easily set and get a single value.
	/// </summary>
	/// <typeparam name="T">The type of object to store.</typeparam>
	public class AsyncLocal<T>
	{
		/// <summary>
		/// The name of the value in LocalData.
		/// </summary>
		private readonly string _name = Guid.NewGuid().ToString("N");
		/// <summary>
		/// This class represents the object to store.
		/// </summary>
		private sealed class Wrapper : MarshalByRefObject
		{
			/// <summary>
			/// The value to store.
			/// </summary>
			public T Value { get; set; }
		}

		/// <summary>
		/// Gets or sets the value in the logical context.
		/// </summary>
		public T Value
		{
			/// <summary>
			/// Tries to get the value from the LocalData.
			/// </summary>
			/// <returns>Returns the value in LocalData. if the value is set, returns it, else returns default(T).</returns>
			get
			{
				// Each set stores a fresh Wrapper, so a missing holder means this key was never
				// set on the current logical flow.
				var holder = CallContext.LogicalGetData(this._name) as Wrapper;
				T output;
				if (holder != null)
				{
					output = holder.Value;
				}
				else
				{
					// Unset values read as default(T), so a null reference type is
					// indistinguishable from never set.
					output = default(T);
				}
				return output;
			}
			/// <summary>
			/// Sets the value in LocalData to the given value.
			/// </summary>
			set => CallContext.LogicalSetData(_name, new Wrapper() { Value = value });
		}
	}
}
