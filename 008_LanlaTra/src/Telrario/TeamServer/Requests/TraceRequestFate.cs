/*
 * Holds the string constants naming the fates a trace request can be given.
 */
using Telrario.TeamServer.Clients;
using Telrario.TeamServer.Services;


namespace Telrario.TeamServer.Requests
{
	/// <summary>
	/// Constant container class with trace fates
	/// </summary>
	/// 
	static public class TraceRequestFate
	{
		#region Constants

		/// <summary>
		/// Being const, these values are copied into calling assemblies at compile time, so
		/// changing them requires recompiling callers.
		/// </summary>
		public const string TraceFate_LateStageSuppress = "LateStageSuppress";
		public const string TraceFate_Preflighted = "Preflighted";
		public const string TraceFate_NewFinding = "NewFinding";

		#endregion
	}
}
