/*
 * Test helpers that seed and inspect taint tracking through the dependency injection container.
 * AddSource builds a source event for a value as if it were read from a query string, optionally
 * overrides its tag ranges, and inserts it into the assess context. IsTracked, TraceContainsTag
 * and GetVulnerabilities read that context back. When the container or assess context is missing,
 * each method returns early, false or an empty array.
 */
namespace LanlaTra
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	using Autofac;

	using DalteNo;
	using DalteNo.TeamServerMessages.Finding.Event;
	using LanlaTra.Assess.DataFlow.Source.Creation;
	using LanlaTra.Model.EventCapture;
	using LanlaTra.Model.Trace;
	using LanlaTra.Policy;
	using LanlaTra.Policy.Dataflow;
	using LanlaTra.RouteCoverage;
	using LanlaTra.Sensors.DataFlow;
	using LanlaTra.Sensors.DataFlow.Source;
	using LanlaTra.Sensors.Model;

	public static class TestUtilityInternals
	{
		/// <summary>
		/// Both tags go on every seeded source and on every override range.
		/// </summary>
		private static readonly string[] _sourceTags = new string[] { "CROSS_SITE", "UNTRUSTED" };

		private static readonly SourceRule _querystringValueRule = new SourceRule(
			ruleId: "TestUtility GetQueryStringValue",
			common: new CommonRuleDetails(
				signature: "System.String TestUtility.Http.GetQueryStringValue(System.String)",
				isAssignable: false,
				isStatic: true,
				isNative: false,
				isConstructor: false),
			tags: _sourceTags,
			stackDenylist: new StackDenylist(),
			target: DataPointer.CreateTarget("R"),
			autotag: false,
			inputType: InputOriginSourceType.Querystring);

		private static readonly string[] _emptyStringArray = new string[0];

		private static IContainer Container => DependencyInjection.Container;

		public static void AddSource(object value, int overrideTagStart, int overrideTagLength)
		{
			// Only ReturnObject is set; the builders receive this context by ref.
			var context = new DataFlowContext(null, null, null, null);

			var assessContext = Container?.Resolve<IAssessContext>();
			var snapshotCreator = Container?.Resolve<ISnapshotCreator>();
			var sourceEventBuilder = new SourceEventBuilder(assessContext, snapshotCreator);
			var assessContextInserter = new AssessContextInserter(assessContext);

			context.ReturnObject = value;

			// Builders are created before this check but are harmless if it returns.
			if (assessContext?.TraceMap == null)
			{
				// We aren't attached. Let's not crash the application we're trying to test.
				return;
			}

			// Strings and char arrays have dedicated builders; any other value falls back to the
			// object builder.
			AssessEvent assessEvent = value switch
			{
				string strValue => sourceEventBuilder.BuildForStringTarget(_querystringValueRule, strValue, ref context),
				char[] charValue => sourceEventBuilder.BuildForCharArrayTarget(_querystringValueRule, charValue, ref context),
				_ => sourceEventBuilder.BuildForObjectTarget(_querystringValueRule, value, ref context),
			};

			// Stop is inclusive: start 2 and length 3 gives the range 2..4, added once per tag,
			// replacing the ranges the builder set.
			if (overrideTagStart >= 0 && overrideTagLength > 0)
			{
				var tagRanges = new TagRanges();

				foreach (string tag in _sourceTags)
				{
					tagRanges.AddTagRange(overrideTagStart, overrideTagStart + overrideTagLength - 1, tag);
				}

				assessEvent.TagRanges = tagRanges;
			}

			assessContextInserter.AddSource(value, assessEvent);
		}

		public static bool IsTracked(object obj)
		{
			IAssessContext assessContext = Container?.Resolve<IAssessContext>();
			return assessContext != null && assessContext.TraceMap?.IsTracked(obj) == true;
		}

		public static bool TraceContainsTag(object obj, string tagName, int startIndex, int endIndex)
		{
			IAssessContext assessContext = Container?.Resolve<IAssessContext>();

			if (assessContext?.TraceMap == null)
			{
				return false;
			}

			if (!assessContext.TraceMap.TryGetValue(obj, out AssessTrace trace))
			{
				return false;
			}

			// Only the top event is checked, and start and stop must match exactly; a range that
			// merely contains the given span does not count.
			foreach (TagRange tagRange in trace.TopEvent.TagRanges.TagRangeList)
			{
				if (tagRange.Tag == tagName && tagRange.Start == startIndex && tagRange.Stop == endIndex)
				{
					return true;
				}
			}

			return false;
		}

		public static string[] GetVulnerabilities()
		{
			IAssessContext assessContext = Container?.Resolve<IAssessContext>();
			// The shared empty array is returned rather than null.
			return assessContext?.VulnerabilityHeaderState == null
				? _emptyStringArray
				: assessContext.VulnerabilityHeaderState.VulnerabilityNames;
		}

		public static async Task WaitForRouteDiscovery(string frameworkType)
		{
			IDiscoveredRouteRepository routeManager = Container?.Resolve<IDiscoveredRouteRepository>();

			using CancellationTokenSource cts = new CancellationTokenSource();
			CancellationToken timeoutToken = cts.Token;
			// Polls once a second for up to one minute. If the repository is missing, the loop
			// condition is false at once. On timeout the cancellation is swallowed, so callers
			// cannot tell whether routes appeared.
			cts.CancelAfter(TimeSpan.FromMinutes(1));
			try
			{
				while (!timeoutToken.IsCancellationRequested && routeManager?.GetRouteCount(frameworkType) == 0)
				{
					await Task.Delay(1000, timeoutToken);
				}
			}
			catch (OperationCanceledException)
			{
			}
		}
	}
}
