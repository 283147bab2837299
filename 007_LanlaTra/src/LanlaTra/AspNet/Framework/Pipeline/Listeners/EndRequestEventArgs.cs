/*
 * Event data for request end, carrying the HTTP context, the protect information and the response
 * definition; all three are set once at construction and are read-only.
 */
using System;
using System.Web;
using LanlaTra.Model;
using LanlaTra.Product.Protect;

namespace LanlaTra.AspNet.Framework.Pipeline.Listeners
{
	public class EndRequestEventArgs : EventArgs
	{
		public HttpContextBase HttpContext { get; }
		public ProtectInfo ProtectInfo { get; }
		public ResponseDefinition Response { get; }

		public EndRequestEventArgs(HttpContextBase httpContext, ProtectInfo protectInfo, ResponseDefinition response)
		{
			HttpContext = httpContext;
			ProtectInfo = protectInfo;
			Response = response;
		}
	}
}
