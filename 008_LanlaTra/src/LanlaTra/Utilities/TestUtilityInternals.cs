/*
 * Provides test helpers that plant tainted sources in the current thread's assess trace map and
 * then query that map, discovered routes, reported technologies and tracked components. Every
 * helper resolves its services from one static Autofac container, so SetContainer has to be called
 * before the rest. Most public helpers run inside an assess scope that is opened by
 * GetAssessScopeHelper and disposed at the end of a using block. A source is added by building a
 * source event from a rule whose target is the return value, optionally rewriting its tag ranges,
 * and passing it to AssessContextInserter. The query helpers read the top event of an object's
 * trace and compare its tag names and inclusive start and stop indices.
 */
namespace LanlaTra.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Autofac;
    using DalteNo.Configurations;
    using DalteNo.Policy.Dataflow;
    using DalteNo.TeamServerMessages.Finding.Event;
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Instrumentation.Policy.Dataflow;
    using LanlaTra.Model;
    using LanlaTra.Model.EventCapture;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess;
    using LanlaTra.Product.Assess.AssessScopeHelper;
    using LanlaTra.Product.Assess.Dataflow;
    using LanlaTra.Product.Assess.Dataflow.Source.Creation;
    using LanlaTra.Product.Assess.RouteCoverage;

    public static class TestUtilityInternals
    {
        /// <summary>
        /// The default tag set for sources added through AddSource holds only the Xss tag.
        /// </summary>
        private static readonly EventTag[] SourceTags = { EventTag.Xss };

        /// <summary>
        /// AddSource builds its events from this rule. The target "R" points at the return value,
        /// which matches the context.ReturnObject that each helper sets before building.
        /// AddSourceWithTags builds an equivalent rule with caller-supplied tags and origin type
        /// instead.
        /// </summary>
        private static readonly SourceRule QuerystringValueRule = new SourceRule
        (
            "TestUtility GetQueryStringValue",
            new CommonRuleDetails("System.String TestUtility.Http.GetQueryStringValue(System.String)", true),
            SourceTags,
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            false,
            InputOriginSourceType.PARAMETER
        );

        /// <summary>
        /// Shared by all helpers and null until SetContainer runs. The ?. calls then yield null
        /// services instead of resolving them.
        /// </summary>
        private static IContainer _container;

        /// <summary>
        /// Starts an assess scope, passing true, and returns it so that the caller's using block
        /// ends the scope when the helper finishes.
        /// </summary>
        private static ScopeHelper GetAssessScopeHelper()
        {
            var scopeHelper = _container?.Resolve<IAssessScopeHelper>();
            var scope = scopeHelper.StartScope(true);
            return scope;
        }

        public static void SetContainer(IContainer container)
        {
            _container = container;
        }

        /// <summary>
        /// Marks value as a tainted source in the current trace map. When overrideTagStart &gt;= 0
        /// and overrideTagLength &gt; 0, the built tag ranges are replaced: for example, (5, 3)
        /// yields ranges covering 5..7. A negative start or a zero length keeps the builder's own
        /// ranges.
        /// </summary>
        public static void AddSource(object value, int overrideTagStart, int overrideTagLength)
        {
            using (GetAssessScopeHelper())
            {
                // The context stands in for the source method call. ReturnObject is the tainted
                // value, and ParamArray holds the single string argument a querystring lookup
                // would take.
                var context = new DataflowContext(null, null, null);
                var threadDataContainer = _container?.Resolve<IThreadDataContainer>();
                var eventIdProvider = _container?.Resolve<IEventIdProvider>();
                var snapshotCreator = _container?.Resolve<ISnapshotCreator>();
                var heuristics = _container?.Resolve<StringInterningHeuristic>();
                var config = _container?.Resolve<IConfiguration>();
                context.ReturnObject = value;
                context.ParamArray = new object[] { "dummyQuerystringKey" };
                var eventBuilder = new SourceEventBuilder(threadDataContainer, eventIdProvider, snapshotCreator, heuristics);
                var inserter = new AssessContextInserter(threadDataContainer, config);

                // Without a trace map there is no assess context on this thread, so nothing is
                // inserted and the call returns without error.
                if (threadDataContainer?.ThreadData.AssessContext?.TraceMap == null)
                {
                    return;
                }

                var evt = BuildDummySourceEvent(eventBuilder, value, ref context, overrideTagStart, overrideTagLength);

                inserter.AddSource(value, evt);
            }
        }

        /// <summary>
        /// Works like AddSource, but the caller chooses the tag names and the origin type. Zero is
        /// passed for both override values, so the builder's tag ranges are kept unchanged.
        /// </summary>
        public static void AddSourceWithTags(object value, string originSource, string[] sourceTags)
        {
            using (GetAssessScopeHelper())
            {
                var context = new DataflowContext(null, null, null);
                context.ReturnObject = value;
                context.ParamArray = new object[] { "dummyQuerystringKey" };

                var threadDataContainer = _container?.Resolve<IThreadDataContainer>();
                var eventIdProvider = _container?.Resolve<IEventIdProvider>();
                var snapshotCreator = _container?.Resolve<ISnapshotCreator>();
                var heuristics = _container?.Resolve<StringInterningHeuristic>();
                var config = _container?.Resolve<IConfiguration>();

                var eventBuilder = new SourceEventBuilder(threadDataContainer, eventIdProvider, snapshotCreator, heuristics);
                var inserter = new AssessContextInserter(threadDataContainer, config);

                if (threadDataContainer?.ThreadData.AssessContext?.TraceMap == null)
                {
                    return;
                }

                var tags = new List<EventTag>();
                // Every tag string is converted before anything is built. A string that converts
                // to None throws, so no source is inserted with a partial tag list.
                for (int i = 0; i < sourceTags.Length; ++i)
                {
                    string tagStr = sourceTags[i];
                    var tag = EventTagStringConverter.GetEventTagFromString(tagStr);
                    if (tag == EventTag.None)
                    {
                        throw new InvalidOperationException("AddSourceWithTags provided an unknown EventTag string '" + tagStr + "'");
                    }

                    tags.Add(tag);
                }

                // originSource must exactly match an InputOriginSourceType member name, because
                // Enum.Parse is called without ignoreCase. An unmatched name throws
                // ArgumentException, and null throws ArgumentNullException.
                var inputOriginSourceType = (InputOriginSourceType)Enum.Parse(typeof(InputOriginSourceType), originSource);

                var rule = new SourceRule(
                                    "TestUtility GetQueryStringValue",
                                    new CommonRuleDetails("System.String TestUtility.Http.GetQueryStringValue(System.String)", true),
                                    tags.ToArray(),
                                    new StackDenylist(null),
                                    DataPointer.CreateTarget("R"),
                                    false,
                                    inputOriginSourceType);

                // create a manual source event
                var evt = BuildDummySourceEvent(eventBuilder, value, ref context, 0, 0, rule);

                // push it into the trace map.
                inserter.AddSource(value, evt);
            }
        }

        /// <summary>
        /// Uses the fixed Xss querystring rule; only the tag override values vary.
        /// </summary>
        private static AssessEvent BuildDummySourceEvent(SourceEventBuilder eventBuilder, object value, ref DataflowContext context, int overrideTagStart, int overrideTagLength)
        {
            return BuildDummySourceEvent(eventBuilder, value, ref context, overrideTagStart, overrideTagLength, QuerystringValueRule);
        }

        /// <summary>
        /// Picks the builder method by runtime type: string first, then char[], then any other
        /// object. The builder therefore sees the concrete target it records.
        /// </summary>
        private static AssessEvent BuildDummySourceEvent(SourceEventBuilder eventBuilder, object value, ref DataflowContext context, int overrideTagStart, int overrideTagLength, SourceRule sourceRule)
        {
            var asString = value as string;

            AssessEvent result = null;
            if (asString != null)
            {
                result = eventBuilder.BuildForStringTarget(sourceRule, asString, ref context);
            }
            else if (value is char[] asCharArray)
            {
                result = eventBuilder.BuildForCharArrayTarget(sourceRule, asCharArray, ref context);
            }
            else
            {
                result = eventBuilder.BuildForObjectTarget(sourceRule, value, ref context);
            }

            // Override tags
            if (overrideTagStart >= 0 && overrideTagLength > 0)
            {
                // Each tag in the builder's ranges is re-added over the same inclusive span, from
                // start to start + length - 1. For example, start 2 and length 4 give 2..5 for
                // every tag. If the builder produced no ranges, the event ends up with an empty
                // TagRanges.
                var newTagRanges = new TagRanges();
                if (result.TagRanges != null)
                {
                    foreach (var range in result.TagRanges.TagRangeList)
                    {
                        newTagRanges.AddTagRange(overrideTagStart, overrideTagStart + overrideTagLength - 1, range.Tag);
                    }
                }

                result.TagRanges = newTagRanges;
            }

            return result;
        }

        /// <summary>
        /// Returns true only when a trace map exists and reports the object as tracked. A missing
        /// map gives false rather than throwing.
        /// </summary>
        public static bool IsTracked(object obj)
        {
            using (GetAssessScopeHelper())
            {
                var traceMap = _container?.Resolve<IThreadDataContainer>().ThreadData.AssessContext?.TraceMap;
                return traceMap?.IsTracked(obj) == true;
            }
        }

        /// <summary>
        /// True only if one range on the top event matches the tag, Start and Stop exactly. Stop is
        /// inclusive, the same value AddSource's override sets to start + length - 1. An unknown
        /// tag name throws before the map is read.
        /// </summary>
        public static bool TraceContainsTag(object obj, string tagName, int startIndex, int endIndex)
        {
            using (GetAssessScopeHelper())
            {
                var tag = EventTagStringConverter.GetEventTagFromString(tagName);
                if (tag == EventTag.None)
                {
                    throw new InvalidOperationException("TraceContainsTag provided an unknown EventTag string '" + tagName + "'");
                }

                var traceMap = _container?.Resolve<IThreadDataContainer>().ThreadData.AssessContext?.TraceMap;
                if (traceMap == null)
                {
                    return false;
                }

                if (!traceMap.TryGetValue(obj, out var trace))
                {
                    return false;
                }

                // Only the most recent event of the trace is inspected, so ranges carried by
                // earlier events are not considered.
                var tagList = trace.TopEvent.TagRanges?.TagRangeList;
                if (tagList == null)
                {
                    return false;
                }

                foreach (var tagRange in tagList)
                {
                    if (tagRange.Tag != tag)
                    {
                        continue;
                    }

                    if (tagRange.Start != startIndex)
                    {
                        continue;
                    }

                    if (tagRange.Stop != endIndex)
                    {
                        continue;
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets list of tags and their (start, end) indices from the top event in the TraceMap for a given object
        /// </summary>
        /// <param name="obj">object</param>
        public static List<Tuple<string, int, int>> GetTopEventTagsFromTraceMap(object obj)
        {
            using (GetAssessScopeHelper())
            {
                // Unlike the other queries, a missing trace map throws here instead of returning
                // an empty result. An untracked object still yields an empty list.
                var traceMap = _container?.Resolve<IThreadDataContainer>().ThreadData.AssessContext?.TraceMap;
                if (traceMap == null)
                {
                    throw new InvalidOperationException("TraceMap is null");
                }

                var list = new List<Tuple<string, int, int>>();
                if (!traceMap.TryGetValue(obj, out var trace))
                {
                    return list;
                }

                var tagList = trace.TopEvent.TagRanges?.TagRangeList;
                if (tagList != null)
                {
                    foreach (var tagRange in tagList)
                    {
                        // Converts the tag back to its string name, so tests can compare with the
                        // names they pass to TraceContainsTag and AddSourceWithTags.
                        list.Add(Tuple.Create(EventTagStringConverter.GetEventTag(tagRange.Tag), tagRange.Start, tagRange.Stop));
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Polls once per second until the repository reports a nonzero route count for
        /// frameworkType, or one minute passes. The cancellation exception is swallowed, so a
        /// timeout returns normally and callers must check for routes themselves. No assess scope
        /// is opened. If no repository is resolved, null == 0 is false and the loop never runs.
        /// </summary>
        public static async Task WaitForRouteDiscovery(string frameworkType)
        {
            var routeRepository = _container?.Resolve<IDiscoveredRouteRepository>();

            using (var cts = new CancellationTokenSource())
            {
                var token = cts.Token;
                cts.CancelAfter(TimeSpan.FromMinutes(1));

                try
                {
                    while (!token.IsCancellationRequested && (routeRepository?.GetRouteCount(frameworkType) == 0))
                    {
                        await Task.Delay(1000, token);
                    }
                }
                catch (OperationCanceledException)
                { }
            }
        }

        public static bool WasTechnologyReported(string technologyName)
        {
            using (GetAssessScopeHelper())
            {
                // Any null along the chain falls back to an empty sequence, so the check then
                // returns false.
                var technologies = _container?.Resolve<IThreadDataContainer>()
                    ?.ThreadData.RequestActivity?.Technologies
                    ?? Enumerable.Empty<string>();

                // The comparison is ordinal and ignores case, so "ASP.NET" matches "asp.net".
                return technologies.Any(x => x.Equals(technologyName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Passes the callback to the container's callback holder. If no container is set, nothing
        /// is registered.
        /// </summary>
        public static void RegisterEventCallback(Action<IReadOnlyDictionary<string, string>> callback)
        {
            using (GetAssessScopeHelper())
            {
                var callbackContainer = _container?.Resolve<TestUtilityCallbackContainer>();
                callbackContainer?.RegisterCallback(callback);
            }
        }

        /// <summary>
        /// componentType selects the check, and expected must have the exact count that check
        /// needs: two strings (connection string, then db type) for "db", one for "ldap" and
        /// "webService". A wrong count or an unknown type returns false. Non-string elements throw
        /// InvalidCastException at the cast.
        /// </summary>
        public static bool IsComponentInRequestActivity(string componentType, object[] expected)
        {
            using (GetAssessScopeHelper())
            {
                switch (componentType)
                {
                    case "db":
                        {
                            return expected.Length == 2 && IsDbComponentInApplicationActivity((string) expected[0], (string) expected[1]);
                        }
                    case "ldap":
                        {
                            return expected.Length == 1 && IsLdapComponentInApplicationActivity((string) expected[0]);
                        }
                    case "webService":
                        {
                            return expected.Length == 1 && IsWebServiceComponentInApplicationActivity((string) expected[0]);
                        }
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Each component check returns false when no tracker is resolved and otherwise defers
        /// entirely to the tracker's matching query.
        /// </summary>
        private static bool IsDbComponentInApplicationActivity(string expectedConnectionString, string expectedDbType)
        {
            var tracker = _container?.Resolve<IApplicationActivityTracker>();
            return tracker != null && tracker.HasDbComponent(expectedConnectionString, expectedDbType);
        }

        private static bool IsLdapComponentInApplicationActivity(string expectedLdap)
        {
            var tracker = _container?.Resolve<IApplicationActivityTracker>();
            return tracker != null && tracker.HasLdapComponent(expectedLdap);
        }

        private static bool IsWebServiceComponentInApplicationActivity(string expectedWebService)
        {
            var tracker = _container?.Resolve<IApplicationActivityTracker>();
            return tracker != null && tracker.HasWsComponent(expectedWebService);
        }

        /// <summary>
        /// A route matches when its Url equals url by ordinal, case-sensitive comparison. The verbs
        /// must also be equal unless either is null or empty, which acts as a wildcard. For
        /// example, verb "GET" matches a route whose Verb is "" but not one whose Verb is "POST".
        /// </summary>
        public static bool WasRouteDiscovered(string signature, string url, string verb)
        {
            using (GetAssessScopeHelper())
            {
                var repo = _container?.Resolve<IDiscoveredRouteRepository>();

                var routes = repo?.GetRoutesBySignature(signature);
                if (routes != null)
                {
                    foreach (var route in routes)
                    {
                        if (route.Url != url)
                        {
                            continue;
                        }

                        if (!string.IsNullOrEmpty(verb) && !string.IsNullOrEmpty(route.Verb))
                        {
                            if (route.Verb != verb)
                            {
                                continue;
                            }
                        }

                        return true;
                    }
                }

                return false;
            }
        }
    }
}
