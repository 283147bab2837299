using Telrario.TeamServer.Requests;


namespace Telrario.TeamServer.Logs
{
	/// <summary>
	/// Interface defining a client logging channel.<para/>
	/// This interface is currently used to support fate reporting functionality
	/// for <see cref="Telrario.TeamServer.Requests.SendTraceRequest"/> type instances.
	/// </summary>
	/// 
	public interface IClientLogger
	{
		/// <summary>
		/// Writes a new fate to log channel.
		/// </summary>
		/// 
		/// <param name="request"><see cref="SendTraceRequest"/> to build fate.</param>
		/// <param name="ruleId">Triggered rule.</param>
		/// 
		void LogTraceFate( TeamServerBaseRequest request, string ruleId );
	}
}
