/*
 * Turns a reflected method into typed delegates that call it on the builder's current Instance,
 * with BuildDelegate wrapping the parameterised form with an empty argument array.
 */
using System;
using System.Reflection;

namespace LanlaTra.Reflection
{
	public class ReflectMethodBuilder
	{
		private readonly MethodInfo _info;

		private readonly ReflectBuilder _builder;

		public ReflectMethodBuilder(MethodInfo info, ReflectBuilder builder)
		{
			_info = info;
			_builder = builder;
		}


		/// <summary>
		/// Returns null when the method is missing or the builder cannot bind; this is checked once
		/// here, while Instance is read on every invocation.
		/// </summary>
		public Func<object[], TReturn> BuildDelegateWithParameters<TReturn>(Func<object, TReturn> converter = null)
		{
			if (_info == null || !_builder.CanBind)
			{
				return null;
			}

			if (converter == null)
			{
				// The default converter is a plain cast, which throws InvalidCastException when
				// the returned object is not a TReturn.
				converter = (x) => (TReturn)x;
			}

			return invokeParameters => {
				var retVal = _info.Invoke( this._builder.Instance, invokeParameters );
				// A null return yields default(TReturn) without calling the converter.
				return retVal is null ? default(TReturn) : converter.Invoke( retVal );
			};
		}

		public Func<TReturn> BuildDelegate<TReturn>(Func<object, TReturn> converter = null)
		{
			var defaultInvoker = this.BuildDelegateWithParameters(converter);
			if (defaultInvoker == null)
			{
				return null;
			}

			return () => defaultInvoker(Array.Empty<object>());
		}
	}
}
