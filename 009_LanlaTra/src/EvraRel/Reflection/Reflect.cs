/*
 * Builds typed delegates that read, write or invoke a named member through reflection. OnInstance
 * or OnStatic records the target and sets CanBind by an exact full-name comparison, so derived or
 * differently named types never bind. ForProperty, ForField or ForMethod looks the member up. The
 * Build methods return null when the member is missing or CanBind is false; otherwise they return
 * a closure that performs the reflection call on every invocation against the builder's current
 * Instance.
 */
using System;
using System.Reflection;

namespace EvraRel.Reflection
{
	public static class Reflect
	{
		/// <summary>
		/// GetType is called on instance, so a null instance throws here.
		/// </summary>
		public static ReflectBuilder OnInstance(object instance, string assertType)
		{
			var b = new ReflectBuilder()
			{
				Instance = instance,
				Type = instance.GetType(),
				CanBind = instance.GetType().FullName == assertType
			};

			return b;
		}

		public static ReflectBuilder OnStatic(Type type, string assertType)
		{
			// Instance stays null so the resulting delegates call static members.
			var b = new ReflectBuilder()
			{
				Instance = null,
				Type = type,
				CanBind = type.FullName == assertType
			};

			return b;
		}
	}

	public class ReflectBuilder
	{
		public object Instance { get; set; }
		public Type Type { get; set; }
		public bool CanBind { get; set; }

		public ReflectPropertyBuilder ForProperty(string name, BindingFlags bindingFlags)
		{
			return new ReflectPropertyBuilder(Type.GetProperty(name, bindingFlags), this);
		}
		
		/// <summary>
		/// Type.GetMethod throws AmbiguousMatchException when several overloads match the name and
		/// flags, so this fits only members with a single match.
		/// </summary>
		public ReflectMethodBuilder ForMethod(string name, BindingFlags bindingFlags)
		{
			return new ReflectMethodBuilder(Type.GetMethod(name, bindingFlags), this);
		}

		public ReflectFieldBuilder ForField(string name, BindingFlags bindingFlags)
		{
			return new ReflectFieldBuilder(Type.GetField(name, bindingFlags), this);
		}
	}

	public class ReflectPropertyBuilder
	{
		private readonly PropertyInfo _info;
		private readonly ReflectBuilder _builder;

		public ReflectPropertyBuilder(PropertyInfo info, ReflectBuilder builder)
		{
			this._info = info;
			this._builder = builder;
		}

		public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
		{
			// A missing member and a failed type check both give null, which the accessors report
			// through IsFullyBound.
			if (_info == null || !_builder.CanBind)
				return null;

			if (converter == null)
			{
				// The default converter is a plain cast, which throws InvalidCastException at call
				// time when the value is not a TReturn.
				converter = a => (TReturn)a;
			}

			var func = new Func<TReturn>(() =>
			{
				var result = _info.GetValue(_builder.Instance);
				// A null value skips the converter; for a value type such as int the delegate then
				// returns 0.
				if (result == null)
				{
					return default(TReturn);
				}

				var converted = converter.Invoke(result);
				
				return converted;
			});

			return func;
		}

		public Action<TValue> BuildSetValueDelegate<TValue>()
		{
			if (_info == null || !_builder.CanBind)
				return null;

			// The value is written without conversion, so SetValue throws ArgumentException when
			// TValue does not fit the property type.
			var action = new Action<TValue>((x) => _info.SetValue(_builder.Instance, x));
			
			return action;
		}

	}

	public class ReflectFieldBuilder
	{
		private readonly FieldInfo _info;
		private readonly ReflectBuilder _builder;

		public ReflectFieldBuilder(FieldInfo info, ReflectBuilder builder)
		{
			this._info = info;
			this._builder = builder;
		}

		public Func<TReturn> BuildGetValueDelegate<TReturn>(Func<object, TReturn> converter = null)
		{
			// Same rules as the property version: null when unbound, null values map to
			// default(TReturn), otherwise the converter's result.
			if (_info == null || !_builder.CanBind)
				return null;

			if (converter == null)
			{
				converter = a => (TReturn)a;
			}
			
			var func = new Func<TReturn>(() =>
			{
				var result = _info.GetValue(_builder.Instance);
				if (result == null)
				{
					return default(TReturn);
				}

				var converted = converter.Invoke(result);

				return converted;
			});

			return func;
		}

		public Action<TValue> BuildSetValueDelegate<TValue>()
		{
			if (_info == null || !_builder.CanBind)
				return null;

			var action = new Action<TValue>((x) => _info.SetValue(_builder.Instance, x));

			return action;
		}

	}

	public class ReflectMethodBuilder
	{
		private readonly MethodInfo _info;
		private readonly ReflectBuilder _builder;

		public ReflectMethodBuilder(MethodInfo info, ReflectBuilder builder)
		{
			this._info = info;
			this._builder = builder;
		}

		public Func<object[], TReturn> BuildDelegateWithParameters<TReturn>(Func<object, TReturn> converter = null)
		{
			if (_info == null || !_builder.CanBind)
				return null;

			if (converter == null)
			{
				converter = a => (TReturn)a;
			}

			var func = new Func<object[], TReturn>((x) =>
			{
				// x goes straight to MethodInfo.Invoke, so its length must match the method's
				// parameter count.
				var result = _info.Invoke(_builder.Instance, x);
				if (result == null)
				{
					return default(TReturn);
				}

				var converted = converter.Invoke(result);

				return converted;
			});

			return func;
		}

		public Func<TReturn> BuildDelegate<TReturn>(Func<object, TReturn> converter = null)
		{
			var func = BuildDelegateWithParameters(converter);
			if (func == null)
				return null;

			// Calls the bound method with an empty argument array, so it fits only parameterless
			// methods. It returns null when binding failed.
			return new Func<TReturn>(() => func.Invoke(new object[] { }));
		}
	}
}
