/*
 * Relays pipeline begin and end notifications to subscribers as .NET events, passing the HTTP
 * context and the request data taken from the protect info, plus the response definition at the
 * end. Each method copies the event delegate to a local before the null test, so a handler removed
 * between the test and the call cannot cause a null invocation; with no subscribers the call
 * returns at once.
 */
using System;
using System.Web;
using LanlaTra.Model.Http;
using LanlaTra.Model;
using LanlaTra.AspNet.Framework.Pipeline.Listeners;
using LanlaTra.Product.Protect;

namespace LanlaTra.AspNet.Pipeline.Listeners
{
	public class BeginRequestEventArgs : EventArgs
	{
		public HttpContextBase HttpContext { get; }
		public RequestData Request { get; }

		public BeginRequestEventArgs(HttpContextBase httpContext, RequestData request)
		{
			HttpContext = httpContext;
			Request = request;
		}
	}

	public class EndRequestEventArgs : EventArgs
	{
		public HttpContextBase HttpContext { get; }

		public RequestData Request { get; }

		public ResponseDefinition Response { get; }

		public EndRequestEventArgs(HttpContextBase httpContext, RequestData request, ResponseDefinition response)
		{
			HttpContext = httpContext;
			Request = request;
			Response = response;
		}
	}

	/// <summary>
	/// Use this class to publish events to run through the asp net pipeline
	/// </summary>
	public class AspNetEventPublisher : IAspNetEventPublisher, IAspNetPipelineListener
	{
		public event EventHandler<BeginRequestEventArgs> OnBeginRequest;
		public event EventHandler<EndRequestEventArgs> OnEndRequest;

		public void BeginRequest(HttpContextBase httpContext, ProtectInfo protectInfo)
		{
			var onBegin = OnBeginRequest;
			if (onBegin == null)
			{
				return;
			}

			// protectInfo is read only here, so a null protectInfo throws only when at least one
			// handler is subscribed.
			onBegin(this, new BeginRequestEventArgs(httpContext, protectInfo.RequestData));
		}

		public void EndRequest(HttpContextBase httpContext, ProtectInfo protectInfo, ResponseDefinition response)
		{
			var onEnd = OnEndRequest;
			if (onEnd == null)
			{
				return;
			}

			// Same rule as in BeginRequest: protectInfo is read only after a subscriber is found.
			onEnd(this, new EndRequestEventArgs(httpContext, protectInfo.RequestData, response));
		}
	}
}
