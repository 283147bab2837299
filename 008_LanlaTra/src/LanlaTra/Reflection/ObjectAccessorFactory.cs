/*
 * Builds accessor objects by reflection: a type qualifies only if it implements IObjectAccessor
 * and has a public constructor taking (object) or (IObjectAccessorFactory, object). Otherwise null
 * is returned and a debug message is logged.
 */
using System;
using System.Linq;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Reflection
{
	public class ObjectAccessorFactory : IObjectAccessorFactory
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("ObjectAccessorFactory");

		public object Create(Type type, object instance)
		{
			// GetInterfaces also lists inherited interfaces, so implementing IObjectAccessor
			// through a base class still qualifies.
			if (!type.GetInterfaces().Contains(typeof(IObjectAccessor)))
			{
				Logger.Debug($"Type '{type}' does not implement {nameof(IObjectAccessor)}.");
				return null;
			}

			var arguments = CreateConstructorArgumentArray(type, instance);

			if (arguments == null) return null;

			return Activator.CreateInstance(type, arguments);
		}

		public T Create<T>(object instance)
		{
			return (T)Create(typeof(T), instance);
		}

		private object[] CreateConstructorArgumentArray(Type type, object instance)
		{
			var constructors = type.GetConstructors();

			// The first constructor matching either shape wins, in the order GetConstructors
			// returns them.
			for (var i = 0; i < constructors.Length; i++)
			{
				var parameters = constructors[i].GetParameters();

				if (parameters.Length == 1
					&& parameters[0].ParameterType.FullName == typeof(object).FullName)
				{
					return new object[] { instance };
				}

				if (parameters.Length == 2
					&& parameters[0].ParameterType.FullName == typeof(IObjectAccessorFactory).FullName
					&& parameters[1].ParameterType.FullName == typeof(object).FullName)
				{
					// Passing this factory lets the new accessor create nested accessors with it.
					return new object[] { this, instance };
				}
			}

			Logger.Debug($"Type '{type}' does not have a suitable constructor.");
			return null;
		}
	}
}
