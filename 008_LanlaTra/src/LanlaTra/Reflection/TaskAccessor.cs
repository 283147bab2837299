/*
 * Reads the Result property of a wrapped object through a reflected getter built once in the
 * constructor; the Result property below calls it on each access.
 */
using System;
using System.Reflection;

namespace LanlaTra.Reflection
{
	public class TaskAccessor<T> : IObjectAccessor where T : IObjectAccessor
	{
		private readonly Func<T> _getResultDelegate;

		public bool IsFullyBound
		{
			get
			{
				// Both conditions are needed: a non-null Instance whose type exposes no bindable
				// Result still leaves the delegate null.
				return Instance != null && _getResultDelegate != null;
			}
		}

		public object Instance { get; set; }

		public T Result
		{
			get
			{
				if (_getResultDelegate != null)
				{
					return _getResultDelegate();
				}

				// Unbound accessors report default(T) instead of throwing.
				return default(T);
			}
		}

		public TaskAccessor(object instance, Func<object, T> resultFactory)
		{
			// Assigning Instance later through the setter does not rebuild the delegate, which
			// stays tied to this constructor argument.
			Instance = instance;

			if (instance != null)
			{
				var accessor = Reflect.OnInstanceSkipTypeCheck(instance);

				if (accessor.CanBind)
				{
					_getResultDelegate = accessor
						.ForProperty(nameof(Result), BindingFlags.Instance | BindingFlags.Public)
						.BuildGetValueDelegate<T>(resultFactory);
				}
			}
		}
	}
}
