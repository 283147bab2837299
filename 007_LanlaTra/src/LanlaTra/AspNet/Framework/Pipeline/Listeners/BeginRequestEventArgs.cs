/*
 * Event data pairing a request's HTTP context with its protect information at request start; both
 * are fixed at construction.
 */
using System;
using System.Web;
using LanlaTra.Product.Protect;

namespace LanlaTra.AspNet.Framework.Pipeline.Listeners
{
	public class BeginRequestEventArgs : EventArgs
	{
		public HttpContextBase HttpContext { get; }
		public ProtectInfo ProtectInfo { get; }

		public BeginRequestEventArgs(HttpContextBase httpContext, ProtectInfo protectInfo)
		{
			HttpContext = httpContext;
			ProtectInfo = protectInfo;
		}
	}
}
