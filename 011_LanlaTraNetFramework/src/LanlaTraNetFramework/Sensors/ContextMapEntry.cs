using System.Collections.Generic;
using DalteNo;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors
{
	/// <summary>
	/// The purpose of this class is to chache basically the request context for a HTTP request.
	/// It stores the assessment and protection results, and owns the decision to analize the request or not.
	/// </summary>
	public class ContextMapEntry
	{
		/// <summary>
		/// A flag indicating whether the request should be analyzed.
		/// </summary>
		public bool ShouldRequestBeAnalyzed { get; private set; }

		/// <summary>
		/// Holds the request's data
		/// </summary>
		public RequestContext RequestData { get; private set; }

		/// <summary>
		/// Holds the assessment eval results for the request
		/// </summary>
		public TraceMap AssessTraceMap { get; private set; }

		/// <summary>
		/// Holds the location of the untrusted input for the request
		/// </summary>
		public IConcurrentDictionary<InputOriginSourceType, List<string>> AssessInputSources { get; private set; }

		/// <summary>
		/// Creates the Context map for a given request
		/// </summary>
		/// <param name="shouldRequestBeAnalyzed">A flag indicating whether the request is being analyzed or not.</param>
		/// <param name="requestData">The data extracted from the request and required for Assess and Protect analysis.</param>
		/// <param name="assessTraceMap">Holds the assessment eval results for the request</param>
		/// <param name="assessInputSources">Holds the location of the untrusted input for the request</param>
		public ContextMapEntry(bool shouldRequestBeAnalyzed, RequestContext requestData, TraceMap assessTraceMap, IConcurrentDictionary<InputOriginSourceType, List<string>> assessInputSources)
		{
			// Stores the values as passed; none are checked for null, so callers that skip
			// analysis may still hand in partial data and readers must not assume otherwise.
			RequestData = requestData;
			AssessTraceMap = assessTraceMap;
			// ShouldRequestBeAnalyzed is fixed at construction and has a private setter, so the
			// analyze decision for this request cannot change afterwards.
			ShouldRequestBeAnalyzed = shouldRequestBeAnalyzed;
			AssessInputSources = assessInputSources;
		}
	}
}
