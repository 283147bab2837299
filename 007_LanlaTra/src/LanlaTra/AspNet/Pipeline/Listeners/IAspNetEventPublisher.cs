using System;

namespace LanlaTra.AspNet.Pipeline.Listeners
{
	/// <summary>
	/// The request start and end events that AspNetEventPublisher raises for the sensors that
	/// subscribe to them (SignalRSensorPlugin).
	/// </summary>
	public interface IAspNetEventPublisher
	{
		event EventHandler<BeginRequestEventArgs> OnBeginRequest;
		event EventHandler<EndRequestEventArgs> OnEndRequest;
	}
}
