/*
 * Exposes the MessageHandler of a System.Web.Http.Owin.HttpMessageHandlerOptions object, wrapped
 * in an HttpServerAccessor so callers can continue down to the server's configuration.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace EvraRel.Reflection
{
	public class HttpMessageHandlerOptionsAccessor : IObjectAccessor
	{
		public object Instance { get { return _instance; } set { _instance = value; } }
		public bool IsFullyBound { get { return _messagehandler != null; } }
		public HttpServerAccessor MessageHandler { get { return _messagehandler(); } }

		private readonly Func<HttpServerAccessor> _messagehandler;
		private object _instance;

		public HttpMessageHandlerOptionsAccessor(object instance)
		{
			Instance = instance;

			// Each read builds a fresh wrapper, and a null handler comes back as null. A handler
			// of another type yields a wrapper whose IsFullyBound is false.
			_messagehandler = Reflect.OnInstance(instance, "System.Web.Http.Owin.HttpMessageHandlerOptions")
				.ForProperty("MessageHandler", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<HttpServerAccessor>(am => new HttpServerAccessor(am));
		}
	}
}
