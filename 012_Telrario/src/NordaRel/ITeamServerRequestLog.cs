using System.Net.Http;

namespace NordaRel
{
	/// <summary>
	/// Interface that provides String Builder for diagnostic logging TS requests
	/// </summary>
	public interface ITeamServerRequestLog 
	{
		/// <summary>
		/// If should log expected response is true
		/// </summary>
		bool ShouldLogExpectedResponses { get; }

		/// <summary>
		/// Whether we should log unexpected responses
		/// </summary>
		bool ShouldLogUnexpectedResponses { get; }

		/// <summary>
		/// Method to log TS response (if ShouldLogExpected is true)
		/// </summary>
		void LogExpectedResponse(string logMessage);
		
		/// <summary>
		/// Method to log unexpected response (if ShouldLogUnexpectedResponse is true)
		/// </summary>
		void LogUnexpectedResponse(string logMessage);
		
		/// <summary>
		/// Method to log TS error (always logs)
		/// </summary>
		void LogError(string logMessage);
	}
}
