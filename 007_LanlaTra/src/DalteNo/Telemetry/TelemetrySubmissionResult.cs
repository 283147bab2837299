namespace DalteNo.Telemetry
{
	/// <summary>
	/// Used to indicate the result of a request to the backend ASP.NET service.
	/// </summary>
	public enum TelemetrySubmissionResult
	{
		/// <summary>
		/// The request was successful.
		/// </summary>
		Success = 0,
		/// <summary>
		/// An error occurred but the consumer should retry the request. This implies
		/// no permanent information about the request was evaluated and or sent to 
		/// downstream TeamServer instances.
		/// </summary>
		TransientError = 1,
		/// <summary>
		/// A permanent error occurred and the consumer should not retry this request. This implies
		/// that data about the request was evaluated by the backend service.
		/// </summary>
		PermanentError = 2
	}
}
