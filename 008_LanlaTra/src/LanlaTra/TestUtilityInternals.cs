/*
 * Provides static helpers that let test code plant taint sources into the current assess trace map
 * and then read back what the agent recorded. AddSource builds a source event against a fixed
 * query-string source rule and hands it to an inserter, while IsTracked, TraceContainsTag and
 * GetVulnerabilities read the same assess context. Route discovery and per-request activity
 * (technologies, db, ldap and web-service components) come from services resolved from the shared
 * dependency-injection container. Most helpers tolerate a missing container or context by
 * returning false or an empty result, or by doing nothing.
 */
using System.Web;
using Autofac;
using DalteNo;
using DalteNo.Configurations;
using LanlaTra.Assess;
using LanlaTra.Assess.DataFlow.Source.Creation;
using LanlaTra.Assess.StackTrace;
using LanlaTra.Logs;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Policy;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Http;
using LanlaTra.RouteCoverage;

namespace LanlaTra
{
	public static class TestUtilityInternals
	{
		/// <summary>
		/// Both tags are attached by the source rule. When an override range is given, each tag
		/// gets its own range over the same span.
		/// </summary>
		private static readonly string[] _sourceTags = new string[]
		{
			"CROSS_SITE",
			"UNTRUSTED"
		};

		/// <summary>
		/// Source rule that labels events made here as coming from
		/// TestUtility.Http.GetQueryStringValue. It uses target pointer "R", an empty stack
		/// denylist and a parameter origin.
		/// </summary>
		private static readonly SourceRule _querystringValueRule = new SourceRule(
			"TestUtility GetQueryStringValue",
			new CommonRuleDetails("System.String TestUtility.Http.GetQueryStringValue(System.String)", true, "", false, false, null, null),
			_sourceTags,
			new StackDenylist(null),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.PARAMETER,
			null,
			OperationType.None);

		/// <summary>
		/// Resolved on every access, so it can be null before the container is built; each caller
		/// null-checks it.
		/// </summary>
		private static IContainer Container => DependencyInjection.Container;

		public static void AddSource(object value, int overrideTagStart, int overrideTagLength)
		{
			// The dummy key stands in for the query-string argument. ReturnObject is the value
			// that becomes the tainted target.
			var context = new DataFlowContext(null, null, null, null)
			{
				ParamArray = new object[] {"dummyQuerystringKey"},
				ReturnObject = value
			};

			var assessContext = Container?.Resolve<IAssessContext>();
			var snapshotCreator = Container?.Resolve<ISnapshotCreator>();
			var settings = Container?.Resolve<IConfiguration>();

			var builder = new SourceEventBuilder(assessContext, snapshotCreator);

			var inserter = new AssessContextInserter(assessContext, settings);

			// The builder and inserter already exist at this point, but without a trace map no
			// event is built or inserted.
			if (assessContext?.TraceMap == null)
			{
				return;
			}

			// The context is passed by ref so the builder can update it before insertion.
			var sourceEvent = BuildDummySourceEvent(builder, value, ref context, overrideTagStart, overrideTagLength);

			inserter.AddSource(value, sourceEvent);
		}

		/// <summary>
		/// Build up assess events.
		/// </summary>
		/// <param name="eventBuilder">Builds an event.</param>
		/// <param name="value">The value.</param>
		/// <param name="context">The data flow context.</param>
		/// <param name="overrideTagStart">Start tag range set by the user.</param>
		/// <param name="overrideTagLength">The tag range length.</param>
		/// <returns>Assess event.</returns>
		public static AssessEvent BuildDummySourceEvent(SourceEventBuilder eventBuilder, object value, ref DataFlowContext context, int overrideTagStart, int overrideTagLength)
		{
			AssessEvent sourceEvent;
			var sourceName = string.Empty;

			// Strings and char arrays get content-aware builders; any other object is tracked as a
			// whole.
			if (value is string ss)
			{
				sourceName = ss;
				sourceEvent = eventBuilder.BuildForStringTarget(_querystringValueRule, sourceName, ref context, 0);
			}
			else if (value is char[] cc)
			{
				sourceEvent = eventBuilder.BuildForCharArrayTarget(_querystringValueRule, cc, ref context, 0);
			}
			else
			{
				sourceEvent = eventBuilder.BuildForObjectTarget(_querystringValueRule, value, ref context);
			}

			// Custom ranges apply only when start is non-negative and length positive. Otherwise
			// the builder's own ranges stay on the event.
			if (overrideTagStart >= 0 && overrideTagLength > 0)
			{
				var tagRanges = new TagRanges();

				foreach (var tag in _sourceTags)
				{
					// Stop is inclusive, so start 2 and length 3 give the range 2..4 for each tag.
					tagRanges.AddTagRange(overrideTagStart, overrideTagStart + overrideTagLength - 1, tag);
				}

				// store tag ranges on source event so later events can use these custom ranges
				sourceEvent.TagRanges = tagRanges;
			}

			return sourceEvent;
		}

		public static bool IsTracked(object obj)
		{
			var assessContext = Container?.Resolve<IAssessContext>();
			if (assessContext == null)
			{
				return false;
			}

			var map = assessContext.TraceMap;
			// Comparing with true turns a null map into false.
			return map?.IsTracked(obj) == true;
		}

		public static bool TraceContainsTag(object obj, string tagName, int startIndex, int endIndex)
		{
			var assessContext = Container?.Resolve<IAssessContext>();
			if (assessContext?.TraceMap == null)
			{
				return false;
			}

			if (assessContext.TraceMap.TryGetValue(obj, out var trace))
			{
				// Only the top event's ranges are searched. A match needs the same tag, start and
				// inclusive stop, so a stored range 2..4 does not match a query for 2..5.
				foreach (var tag in trace.TopEvent.TagRanges.TagRangeList)
				{
					if (tag.Tag == tagName && tag.Start == startIndex && tag.Stop == endIndex)
					{
						return true;
					}
				}

				return false;
			}

			return false;
		}

		public static string[] GetVulnerabilities()
		{
			var assessContext = Container?.Resolve<IAssessContext>();
			if (assessContext?.VulnerabilityHeaderState != null)
			{
				// Returns the header state's own array rather than a copy.
				return assessContext.VulnerabilityHeaderState.VulnerabilityNames;
			}

			return _emptyStringArray;
		}

		/// <summary>
		/// A shared empty result, so callers never receive null when no header state exists.
		/// </summary>
		private static readonly string[] _emptyStringArray = new string[0];

		public static async Task WaitForRouteDiscovery(string frameworkType)
		{
			var repo = Container?.Resolve<IDiscoveredRouteRepository>();
			using (var cts = new CancellationTokenSource())
			{
				// 1 minute timeout
				var token = cts.Token;
				// Caps the wait at one minute.
				cts.CancelAfter(TimeSpan.FromMinutes(1));

				try
				{
					// Polls once per second until a route for the framework type exists or the
					// token fires. A null repository ends the loop at once, because null is not
					// equal to 0.
					while (!token.IsCancellationRequested && repo?.GetRouteCount(frameworkType) == 0)
					{
						// On cancellation the delay throws OperationCanceledException, which is
						// caught below. The method therefore completes normally either way, and
						// callers must recheck the route count.
						await Task.Delay(1000, token);
					}
				}
				catch (OperationCanceledException)
				{
					// no need to throw - calling method can check if it succeeds
				}
			}
		}

		public static bool WasTechnologyReported(string technologyName)
		{
			var requestContext = Container?.Resolve<IRequestContext>();
			// A missing request yields an empty sequence and therefore false; names are compared
			// case-insensitively.
			var technologies = requestContext?.Current?.Activity.GetTechnologies() ?? Enumerable.Empty<string>();
			return technologies.Any(x => x.Equals(technologyName, StringComparison.OrdinalIgnoreCase));
		}

		public static bool IsComponentInRequestActivity(string componentType, object[] expected)
		{
			var requestContext = Container?.Resolve<IRequestContext>();
			var result = false;

			// Unknown component types, or the wrong number of expected values, give false.
			// Non-string expected values throw on the cast.
			switch (componentType)
			{
				case "db":
					if (expected.Length == 2)
					{
						result = IsDbComponentInRequestActivity(requestContext, (string)expected[0], (string)expected[1]);
					}

					break;
				case "ldap":
					result = expected.Length == 1 && IsLdapComponentInRequestActivity(requestContext, (string)expected[0]);

					break;
				case "webService":
					result = expected.Length == 1 && IsWebServiceComponentInRequestActivity(requestContext, (string)expected[0]);

					break;
			}

			return result;
		}

		private static bool IsDbComponentInRequestActivity(IRequestContext requestContext, string expectedConnectionString, string expectedDbType)
		{
			// Only the first recorded db component is compared, and both its connection string and
			// db type must match exactly.
			var dbComponent = requestContext?.Current?.Activity.DbComponents.FirstOrDefault();
			if (dbComponent == null)
			{
				return false;
			}

			return expectedConnectionString == dbComponent.ConnectionString && expectedDbType == dbComponent.DbType;
		}

		private static bool IsLdapComponentInRequestActivity(IRequestContext requestContext, string expectedLdap)
		{
			var ldapComponent = requestContext?.Current?.Activity.LdapComponents.FirstOrDefault();

			// Only the first ldap component is compared, ordinally. With none recorded, this is
			// true only when the expected value is null.
			return string.Equals(expectedLdap, ldapComponent, StringComparison.Ordinal);
		}

		private static bool IsWebServiceComponentInRequestActivity(IRequestContext requestContext, string expectedWebService)
		{
			var webService = requestContext?.Current?.Activity.WsComponents.FirstOrDefault();

			// Same rule as ldap: the first web-service component, compared ordinally.
			return string.Equals(expectedWebService, webService, StringComparison.Ordinal);
		}

		/// <summary>
		/// Return true if the route was discovered by the agent with the given url. Can optionally verify the verb; if the
		/// verb is null/empty then the verb is not checked.
		/// </summary>
		/// <param name="signature">route signature.</param>
		/// <param name="url">url to verify.</param>
		/// <param name="verb">verb to verify</param>
		public static bool WasRouteDiscovered(string signature, string url, string verb)
		{
			var routeRepo = Container?.Resolve<IDiscoveredRouteRepository>();
			var routes = routeRepo?.GetRoutesBySignature(signature);

			if (routes != null)
			{
				foreach (var route in routes)
				{
					// The URL must match exactly; the first route with a matching URL and an
					// acceptable verb wins.
					if (route.Url == url)
					{
						// A route is skipped only when both verbs are present and differ. For
						// example, expected "GET" still matches a route whose verb is empty.
						if (!string.IsNullOrEmpty(verb) &&
							!string.IsNullOrEmpty(route.Verb) &&
							route.Verb != verb)
						{
							continue;
						}

						return true;
					}
				}
			}

			return false;
		}
	}
}
