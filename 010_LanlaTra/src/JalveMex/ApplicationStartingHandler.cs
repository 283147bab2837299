/*
 * Declares the delegate signatures for application-built and post-startup event handlers.
 */
using Microsoft.Extensions.Hosting;

namespace JalveMex
{
	public delegate void ApplicationBuiltHandler(object sender, ApplicationBuiltEventArgs args);
	public delegate void PostStartupHandler(object sender, PostStartupEventArgs args);
}
