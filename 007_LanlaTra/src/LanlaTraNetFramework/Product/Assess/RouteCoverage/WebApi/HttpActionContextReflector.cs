/*
 * Reads the action and controller out of a Web API action-context object by reflection, so the
 * context's type is never referenced at compile time. The constructor looks up the public
 * ActionDescriptor and ControllerContext properties once for the given context type. Each public
 * method reads one of those property values and passes it to a reflector picked by the value's
 * runtime type. Those reflectors come from the injected factories and are cached per type in
 * concurrent dictionaries. A missing property or a null value gives a shared empty result or null
 * instead of an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using DalteNo.Logs;
using NLog;

using LanlaTraNetFramework.RouteCoverage.WebApi;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
	public class HttpActionContextReflector : IHttpActionContextReflector
	{
		#region Fields

		private readonly PropertyInfo _actionDescriptorProperty;
		private readonly IActionDescriptorReflectorFactory _descriptorReflectorFactory;
		private readonly PropertyInfo _controllerContextProperty;
		private readonly IHttpControllerContextReflectorFactory _controllerReflectorFactory;
		/// <summary>
		/// Keyed by the runtime type of the descriptor or controller-context value, so each
		/// distinct type gets its own reflector with its own property lookups.
		/// </summary>
		private readonly ConcurrentDictionary<Type, IActionDescriptorReflector> _descriptorReflectors = new ConcurrentDictionary<Type, IActionDescriptorReflector>();
		private readonly ConcurrentDictionary<Type, IHttpControllerContextReflector> _controllerReflectors = new ConcurrentDictionary<Type, IHttpControllerContextReflector>();
		/// <summary>
		/// Returned as the same instance for every failure case, so callers get empty strings for
		/// both name and parameters rather than null.
		/// </summary>
		private readonly WebApiAction _emptyAction = new WebApiAction(string.Empty, string.Empty);
		private readonly WebApiController _emptyController = new WebApiController(string.Empty, string.Empty);

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HttpActionContextReflector));

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Lookup failures are only logged. A null PropertyInfo is kept, and the matching Get
		/// method then short-circuits on every call.
		/// </summary>
		public HttpActionContextReflector(Type httpActionContextType, IActionDescriptorReflectorFactory descriptorReflectorFactory, IHttpControllerContextReflectorFactory controllerReflectorFactory)
		{
			_descriptorReflectorFactory = descriptorReflectorFactory;

			_actionDescriptorProperty = httpActionContextType.GetProperty("ActionDescriptor", BindingFlags.Instance | BindingFlags.Public);
			if (_actionDescriptorProperty == null)
			{
				Logger.Warn(() => $"Failed to find 'ActionDescriptor' property on type:{httpActionContextType.Name}");
			}

			_controllerReflectorFactory = controllerReflectorFactory;

			_controllerContextProperty = httpActionContextType.GetProperty("ControllerContext", BindingFlags.Instance | BindingFlags.Public);
			if (_controllerContextProperty == null)
			{
				Logger.Warn(() => $"Failed to find 'ControllerContext' property on type:{httpActionContextType.Name}");
			}
		}

		#endregion Constructors

		#region Implemented Interfaces

		#region IHttpActionContextReflector

		public WebApiAction GetAction(object httpActionContext)
		{
			if (httpActionContext == null)
			{
				return _emptyAction;
			}
			if (_actionDescriptorProperty == null)
			{
				return _emptyAction;
			}

			object actionDescriptor = _actionDescriptorProperty.GetValue(httpActionContext);
			if (actionDescriptor == null)
			{
				return _emptyAction;
			}

			// Uses the descriptor's actual type, not the property's declared type, so subclasses
			// with different members are handled by separate cached reflectors.
			return GetDescriptionReflector(actionDescriptor.GetType()).BuildAction(actionDescriptor);
		}

		public WebApiController GetController(object httpActionContext)
		{
			if(_controllerContextProperty == null)
			{
				return _emptyController;
			}

			object controllerContext = _controllerContextProperty.GetValue(httpActionContext);
			if(controllerContext == null)
			{
				return _emptyController;
			}

			return GetControllerReflector(controllerContext.GetType()).BuildController(controllerContext);
		}

		/// <summary>
		/// Returns the Configuration value of the controller when the controller-context reflector
		/// can reach it, otherwise null.
		/// </summary>
		public object GetControllerConfiguration(object httpActionContext)
		{
			if(_controllerContextProperty == null)
			{
				return null;
			}
			object controllerContext = _controllerContextProperty.GetValue(httpActionContext);
			if(controllerContext == null)
			{
				return null;
			}

			return GetControllerReflector(controllerContext.GetType()).GetConfiguration(controllerContext);
		}

		#endregion IHttpActionContextReflector

		#endregion Implemented Interfaces

		#region Methods

		/// <summary>
		/// Lookup-or-create. If two threads miss at once, the factory can run twice for one type.
		/// TryAdd keeps the first reflector, and the other caller uses its own instance just for
		/// that call.
		/// </summary>
		private IActionDescriptorReflector GetDescriptionReflector(Type type)
		{
			if (!_descriptorReflectors.TryGetValue(type, out var reflector))
			{
				reflector = _descriptorReflectorFactory.Create(type);
				_descriptorReflectors.TryAdd(type, reflector);
			}
			return reflector;
		}

		private IHttpControllerContextReflector GetControllerReflector(Type type)
		{
			if (!_controllerReflectors.TryGetValue(type, out var reflector))
			{
				reflector = _controllerReflectorFactory.Create(type);
				_controllerReflectors.TryAdd(type, reflector);
			}
			return reflector;
		}

		#endregion Methods
	}
}
