namespace LanlaTra.Findings
{
	using System.Collections.Generic;

	using DalteNo;
	using LanlaTra.Model.Trace;
	using LanlaTra.Sensors;

	/// <summary>
	/// Helper class used to create a Finding.
	/// </summary>
	public interface IFindingHelper
	{
		/// <summary>
		/// Sends the finding.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="finding">The finding.</param>
		void SendFinding(RequestContext context, FindingSensors finding);

        /// <summary>
        /// Sends the findings.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="findings">The findings.</param>
        void SendFindings(RequestContext context, List<FindingSensors> findings);

        /// <summary>
        /// Starts the cleanup timer that handles findings for reporting
        /// sensors after a certain amount of time that may not have been
        /// handled properly.
        /// </summary>
        void StartCleanupTimer();
        }
}
