using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Source.Creation;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Static entry points that let tests mark values as sources and then inspect what the agent
    /// recorded, all through the shared container.
    /// </summary>
    public static class TestUtilityInternals
    {
        /// <summary>
        /// Shared by every helper; it must be set through SetContainer before any helper is used,
        /// because it is not assigned anywhere else in this class.
        /// </summary>
        private static IContainer _container;

        // Default source tags for the value we are adding, this denotes the event tag values that sources
        // will start with in the exclusion tree
        private static readonly EventTag[] SourceTags = 
        {
            EventTag.Xss
        };

        /// <summary>
        /// Default rule for AddSource: it reads the return value ("R") of the test query-string
        /// method as a parameter-origin source tagged Xss.
        /// </summary>
        private static readonly SourceRule QuerystringValueRule = new SourceRule(
            name: "TestUtility GetQueryStringValue",
            ruleDetails: new CommonRuleDetails("System.String TestUtility.Http.GetQueryStringValue(System.String)"),
            tags: SourceTags,
            stackDenylist: new StackDenylist(null),
            target: DataPointer.CreateTarget("R"),
            type: InputOriginSourceType.PARAMETER);

        private static AssessScopeHelper.ScopeHelper GetAssessScopeHelper()
        {
            // Holds the scope helper only when SetContainer has been called; otherwise it stays
            // null.
            var assessScopeHelper = _container?.Resolve<IAssessScopeHelper>();
            // Every public helper opens this scope for the whole call; dataflow components are
            // overridden so the helper's own work runs inside an assess scope. If no container was
            // set, the resolve yields null and this line throws.
            return assessScopeHelper.StartScope(shouldScope: true);
        }

        /// <summary>
        /// Set the instance of the container from an external source.  For test cases
        /// that utilize TestUtility and are not loaded from the profiling API, this is required.
        /// </summary>
        /// <param name="container">IContainer instance to use for the tests</param>
        public static void SetContainer(IContainer container)
            => _container = container;

        /// <summary>
        /// Adds a source to the TraceMap with pre-defined tags and origin
        /// </summary>
        /// <param name="value">Value to be added as a source</param>
        public static void AddSource(object value, int overrideTagStart, int overrideTagLength)
        {
            using (var helper = GetAssessScopeHelper())
            {
                DataflowContext context = new DataflowContext(null, null, null, null);

                var threadDataContainer = _container?.Resolve<IThreadDataContainer>();
                var eventIdProvider = _container?.Resolve<IEventIdProvider>();
                var snapshotCreator = _container?.Resolve<ISnapshotCreator>();
                var stringInterningHeuristic = _container?.Resolve<StringInterningHeuristic>();
                var configuration = _container?.Resolve<IConfiguration>();

                var eventBuilder = new SourceEventBuilder(
                    threadDataContainer,
                    eventIdProvider,
                    snapshotCreator,
                    stringInterningHeuristic);

                var contextInserter = new AssessContextInserter(threadDataContainer, configuration);

                // Hydrate return object, parameter for test value and query string key
                context.ParamArray = new[] { "dummyQuerystringKey" };
                // The builder reads the value from the return object, matching the rule's "R"
                // target; the single parameter stands in for the query-string key.
                context.ReturnObject = value;

                // With no assess context on this thread there is nowhere to record the source, so
                // the value is quietly left untracked and the call returns.
                var traceMap = threadDataContainer?.ThreadData.AssessContext?.TraceMap;
                if (traceMap == null)
                    return;

                // The tag span given by the caller replaces whatever ranges the rule produced; see
                // the override rules in BuildDummySourceEvent.
                AssessEvent sourceEvent = BuildDummySourceEvent(eventBuilder, value, ref context, overrideTagStart, overrideTagLength);

                contextInserter.AddSource(value, sourceEvent);
            }
        }

        /// <summary>
        /// Adds a source to the TraceMap with our manual tags and origin
        /// </summary>
        /// <param name="value">Value to be added as a source</param>
        /// <param name="originSource">String of the origin of the source, which will be used as the input origin source type on the dataflow event</param>
        /// <param name="sourceTags">String array of the event tags to use for the source which represents the exclusion tree route for the source. Valid event tags are: Unknown,BotBlockerMed,BotBlockerHigh,CryptographicBad,CryptographicGood,Headers,Hash,LogForge,NetHttpCookieBad,NetHttpCookieGood,Pathname,Redirect,Sqli,WeakRandom,Cmdi,Code,HashBad,HashGood,Ldapi,Log,NetHttpCookieSecure,PrivacyViolation,Settings,Xpathi,NetHttpResponseSplitting,Nosqli,PathTraversal,TrustBoundaryViolation,Ssrf,Xss,StrutsBad,StrutsGood,PolicyRule,Scp,Debug,Sast,ApiKeyAuth,TokenMgmt,Unvalidated,WeakCrypto,CryptoBad,VersionHeader,RateLimit,ConfigSettings,KeyMgmt,InadequateEncryption,ConfigBad</param>
        public static void AddSourceWithTags(object value, string originSource, string[] sourceTags)
        {
            using (var helper = GetAssessScopeHelper())
            {
                DataflowContext context = new DataflowContext(null, null, null, null);

                var threadDataContainer = _container?.Resolve<IThreadDataContainer>();
                var eventIdProvider = _container?.Resolve<IEventIdProvider>();
                var snapshotCreator = _container?.Resolve<ISnapshotCreator>();
                var stringInterningHeuristic = _container?.Resolve<StringInterningHeuristic>();
                var configuration = _container?.Resolve<IConfiguration>();

                var eventBuilder = new SourceEventBuilder(
                    threadDataContainer,
                    eventIdProvider,
                    snapshotCreator,
                    stringInterningHeuristic);

                var contextInserter = new AssessContextInserter(threadDataContainer, configuration);

                // Hydrate return object, parameter for test value and query string key
                context.ParamArray = new[] { "dummyQuerystringKey" };
                context.ReturnObject = value;

                var traceMap = threadDataContainer?.ThreadData.AssessContext?.TraceMap;
                if (traceMap == null)
                    return;

                // Map the string array passed in to our list of EventTags which are used for constructing the exclusion tree
                List<EventTag> tags = new List<EventTag>();
                // Every tag must be recognised; an empty array gives a rule with no tags, and one
                // unknown name fails the whole call before anything is added.
                foreach (string tag in sourceTags)
                {
                    EventTag eventTag = EventTagStringConverter.GetEventTagFromString(tag);
                    if (eventTag == EventTag.Unknown)
                    {
                        throw new InvalidOperationException($"{nameof(AddSourceWithTags)} provided an unknown EventTag string '{tag}'");
                    }

                    tags.Add(eventTag);
                }

                // Map the string we are using for the Origin of this source to our input type enum used internally
                InputOriginSourceType sourceType = (InputOriginSourceType)Enum.Parse(typeof(InputOriginSourceType), originSource);

                // Create the rule, snapshot and call AddSource
                SourceRule queryStringValueRule = new SourceRule(
                    name: "TestUtility GetQueryStringValue",
                    ruleDetails: new CommonRuleDetails("System.String TestUtility.Http.GetQueryStringValue(System.String)"),
                    tags: tags.ToArray(),
                    stackDenylist: new StackDenylist(null),
                    target: DataPointer.CreateTarget("R"),
                    type: sourceType);

                // Passing zero as the length leaves the rule's ranges untouched, so the tags given
                // here are the ones that end up on the event.
                AssessEvent sourceEvent = BuildDummySourceEvent(eventBuilder, value, ref context, overrideTagStart: 0, overrideTagLength: 0, queryStringValueRule);

                contextInserter.AddSource(value, sourceEvent);
            }
        }

        private static AssessEvent BuildDummySourceEvent(SourceEventBuilder eventBuilder, object value, ref DataflowContext context, int overrideTagStart, int overrideTagLength)
            => BuildDummySourceEvent(eventBuilder, value, ref context, overrideTagStart, overrideTagLength, QuerystringValueRule);

        private static AssessEvent BuildDummySourceEvent(SourceEventBuilder eventBuilder, object value, ref DataflowContext context, int overrideTagStart, int overrideTagLength, SourceRule sourceRule)
        {
            // Strings and char arrays have their own builders; any other object falls through to
            // the object builder.
            AssessEvent sourceEvent = value switch
            {
                string s              => eventBuilder.BuildForStringTarget(sourceRule, s, context: ref context),
                char[] c              => eventBuilder.BuildForCharArrayTarget(sourceRule, c, context: ref context),
                _                     => eventBuilder.BuildForObjectTarget(sourceRule, value, ref context)
            };

            // Make sure we can always override the tags for testing purposes
            if (overrideTagStart >= 0)
            {
                if (overrideTagLength > 0)
                {
                    TagRanges ranges = new TagRanges();
                    // With no ranges from the builder, the override yields an empty TagRanges, so
                    // no tag survives.
                    if (sourceEvent.TagRanges != null)
                    {
                        foreach (var tr in sourceEvent.TagRanges.TagRangeList)
                        {
                            // Stop is inclusive, so start 3 with length 4 gives the range 3 to 6;
                            // each original tag becomes one range over that single span.
                            ranges.AddTagRange(overrideTagStart, overrideTagStart + overrideTagLength - 1, tr.Tag);
                        }
                    }
                    sourceEvent.TagRanges = ranges;
                }
            }

            return sourceEvent;
        }

        /// <summary>
        /// Confirms whether the provided object is in the local trace map.
        /// </summary>
        /// <param name="obj">object we are checking if we are tracking</param>
        /// <returns>bool true if tracking</returns>
        public static bool IsTracked(object obj)
        {
            using (var helper = GetAssessScopeHelper())
            {
                var threadData = _container?.Resolve<IThreadDataContainer>();
                var traceMap = threadData?.ThreadData.AssessContext?.TraceMap;

                // True only when a trace map exists and it tracks the object.
                return !(traceMap is null || !traceMap.IsTracked(obj));
            }
        }

        /// <summary>
        /// Confirms whether the provided tag is in the trace for the object.
        /// </summary>
        /// <param name="obj">object we are checking if we are tracking and that the trace contains the tag for</param>
        /// <param name="tagName">the string value of the tag to check for. Valid values: Unknown,BotBlockerMed,BotBlockerHigh,CryptographicBad,CryptographicGood,Headers,Hash,LogForge,NetHttpCookieBad,NetHttpCookieGood,Pathname,Redirect,Sqli,WeakRandom,Cmdi,Code,HashBad,HashGood,Ldapi,Log,NetHttpCookieSecure,PrivacyViolation,Settings,Xpathi,NetHttpResponseSplitting,Nosqli,PathTraversal,TrustBoundaryViolation,Ssrf,Xss,StrutsBad,StrutsGood,PolicyRule,Scp,Debug,Sast,ApiKeyAuth,TokenMgmt,Unvalidated,WeakCrypto,CryptoBad,VersionHeader,RateLimit,ConfigSettings,KeyMgmt,InadequateEncryption,ConfigBad</param>
        /// <param name="startIndex">The start index of the tag range</param>
        /// <param name="endIndex">The end index of the tag range</param>
        /// <returns>bool true if the trace for the string contains the tag</returns>
        /// <exception cref="InvalidOperationException">Will throw exceptions for issues like the tag can not be parsed</exception>
        public static bool TraceContainsTag(object obj, string tagName, int startIndex, int endIndex)
        {
            using (var helper = GetAssessScopeHelper())
            {
                // The tag is checked first, so an unknown name throws even when the object is not
                // tracked.
                EventTag tag = EventTagStringConverter.GetEventTagFromString(tagName);
                if (tag == EventTag.Unknown)
                {
                    throw new InvalidOperationException($"{nameof(TraceContainsTag)} provided an unknown EventTag string '{tagName}'");
                }

                var threadData = _container?.Resolve<IThreadDataContainer>();
                var traceMap = threadData?.ThreadData.AssessContext?.TraceMap;
                if (traceMap is null)
                    return false;

                if (!traceMap.TryGetValue(obj, out AssessTrace trace))
                    return false;

                // Only the top event's ranges are inspected, not those of earlier events in the
                // trace.
                List<TagRange> tagList = trace.TopEvent.TagRanges?.TagRangeList;
                if (tagList is null)
                    return false;

                foreach (TagRange tagRange in tagList)
                {
                    // Only an exact match on start, inclusive stop and tag counts; a range that
                    // merely covers the requested span does not.
                    if (tagRange.Start != startIndex) continue;
                    if (tagRange.Stop != endIndex) continue;
                    if (tagRange.Tag != tag) continue;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a list of three-tuple with the tag name, start, and stop indices
        /// for each tag in the passed object's trace from the tag map.
        /// </summary>
        /// <param name="obj">The object to get tags and ranges for from the tag map</param>
        /// <returns>List of three-tupls with the tag name, start, and stop indices</returns>
        public static List<Tuple<string, int, int>> GetTopEventTagsFromTraceMap(object obj)
        {
            using (var helper = GetAssessScopeHelper())
            {
                var threadData = _container?.Resolve<IThreadDataContainer>();
                var traceMap = threadData?.ThreadData.AssessContext?.TraceMap;

                // A missing trace map throws here, while an untracked object or one without ranges
                // gives an empty list.
                if (traceMap is null)
                    throw new InvalidOperationException("TraceMap is null");

                // Default list
                List<Tuple<string, int, int>> tagList = new List<Tuple<string, int, int>>();

                // Check for the event/trace
                if (!traceMap.TryGetValue(obj, out AssessTrace trace))
                    return tagList;

                List<TagRange> tags = trace.TopEvent.TagRanges?.TagRangeList;
                if (tags is null)
                    return tagList;

                // Insert tag strings in the proper format
                foreach (TagRange tagRange in tags)
                {
                    // Each entry is the tag's name string with its start and inclusive stop.
                    tagList.Add(Tuple.Create(EventTagStringConverter.GetEventTag(tagRange.Tag), tagRange.Start, tagRange.Stop));
                }

                return tagList;
            }
        }

        /// <summary>
        /// If routes need to be discovered (query for <c>routeRepository.GetRouteCount</c>).
        /// If NO: return immediat.
        /// If YES: block untill routes are discovered or 1 minute timeout occurrs (because ASP.net framework takes ~20sec to scan for controllers).
        /// </summary>
        /// <param name="frameworkType">"mvc" or "jaxrs"</param>
        /// <returns></returns>
        public static async Task WaitForRouteDiscovery(string frameworkType)
        {
                // This method opens no assess scope. With a null repository the loop condition is
                // false, so it returns at once.
                var routeRepository = _container?.Resolve<IDiscoveredRouteRepository>();
                var cts = new System.Threading.CancellationTokenSource();
                try
                {
                    var ct = cts.Token;
                    // The one-minute limit caps the wait; the cancelled delay ends in the catch
                    // below, and the method never reports whether routes were found.
                    cts.CancelAfter(TimeSpan.FromMinutes(1));
                    // Polls once a second and stops as soon as any route of this framework type is
                    // counted.
                    while (!ct.IsCancellationRequested && routeRepository?.GetRouteCount(frameworkType) == 0)
                    {
                        await Task.Delay(1000, ct);
                    }
                }
                catch (OperationCanceledException)
                {
                    // silent discard TaskCanceledException, it's intended behavior
                }
                finally
                {
                    cts.Dispose();
                }            
        }

        /// <summary>
        /// Verify a technology was reported e.g. "aspnetcore"
        /// </summary>
        /// <param name="technologyName">name of technology</param>
        /// <returns></returns>
        public static bool WasTechnologyReported(string technologyName)
        {
            using (var helper = GetAssessScopeHelper())
            {
                // A missing container, request activity or technology list counts as not reported;
                // names are compared ignoring case.
                return (_container
                    ?.Resolve<IThreadDataContainer>()
                    ?.ThreadData.RequestActivity
                    ?.Technologies
                ?? Enumerable.Empty<string>())
                    .Any(x => x.Equals(technologyName, StringComparison.OrdinalIgnoreCase));
            }
        }


        /// <summary>
        /// Registers a callback for when a trace event is created in the application
        /// </summary>
        /// <param name="callback">lambda for the callback that receives the event details as a read-only dictionary of strings</param>
        public static void RegisterEventCallback(Action<IReadOnlyDictionary<string, string>> callback)
        {
            using (var helper = GetAssessScopeHelper())
            {
                // Without a registered callback container the callback is dropped silently.
                var callbackContainer = _container?.Resolve<TestUtilityCallbackContainer>();
                if (callbackContainer is null)
                    return;

                callbackContainer.RegisterCallback(callback);
            }
        }
        
        /// <summary>
        /// Checks whether a call to a service component, like an API, has been registered with this application
        /// activity, like an HTTP request.
        /// </summary>
        /// <param name="componentType">Expected to be of the set { "ldap" | "db" | "webService"} matching
        /// the other validate functions in tags like ".validateApplicationHasLdapComponent"
        /// </param>
        /// <param name="expected">Optional array of arguments passed to Validate* functions</param>
        /// <returns>True if the service component has been added to the
        /// application activity, false otherwise.</returns>
        public static bool IsComponentInRequestActivity(string componentType, object[] expected)
        {
            using (var helper = GetAssessScopeHelper())
            {
                // The type name is matched case-sensitively; anything else returns false.
                switch (componentType)
                {
                    case "db":
                        // Expects exactly the connection string then the database type. A wrong
                        // count returns false; a non-string argument throws on the cast. A null
                        // array throws.
                        return expected.Length == 2 && IsDbComponentInApplicationActivity((string)expected[0], (string)expected[1]);

                    case "ldap":
                        // Expects exactly one string.
                        return expected.Length == 1 && IsLdapComponentInApplicationActivity((string)expected[0]);

                    case "webService":
                        // Expects exactly one string.
                        return expected.Length == 1 && IsWebServiceComponentInApplicationActivity((string)expected[0]);

                    default:
                        return false;
                }
            }
        }

        private static bool IsDbComponentInApplicationActivity(string expectedConnectionString, string expectedDbType)
        {
            var activityTracker = _container?.Resolve<IApplicationActivityTracker>();
            if (activityTracker is null)
                return false;

            return activityTracker.HasDbComponent(expectedConnectionString, expectedDbType);
        }

        private static bool IsLdapComponentInApplicationActivity(string expectedLdap)
        {
            var activityTracker = _container?.Resolve<IApplicationActivityTracker>();
            if (activityTracker is null)
                return false;

            return activityTracker.HasLdapComponent(expectedLdap);
        }

        private static bool IsWebServiceComponentInApplicationActivity(string expectedWebService)
        {
            var activityTracker = _container?.Resolve<IApplicationActivityTracker>();
            if (activityTracker is null)
                return false;

            return activityTracker.HasWsComponent(expectedWebService);
        }

        /// <summary>
        /// Tells whether a route was found with the given method signature,
        /// url, and verb, if provided.
        /// </summary>
        /// <param name="signature">Method signature as defined for Assess Rules during discovery</param>
        /// <param name="url">Expected URL for the route (not including protocol/host. E.g. "/Foo/Bar/1")</param>
        /// <param name="verb">Optional expected verb for the route, e.g. "GET"</param>
        /// <returns>True if a route is found that has the given attributes, false otherwise</returns>
        /// <remarks>Route method signatures *are not normalized* for variations in
        /// the content of the signature string, e.g. It would be very sensitive to
        /// the spacing between args in a method signature.
        /// The tests are responsible for providing signatures which match our signature format.</remarks>
        public static bool WasRouteDiscovered(string signature, string url, string verb)
        {
            using (var helper = GetAssessScopeHelper())
            {
                var routeRepository = _container?.Resolve<IDiscoveredRouteRepository>();
                var discoveredRoutes = routeRepository?.GetRoutesBySignature(signature);

                if (discoveredRoutes is null)
                    return false;

                foreach (var discoveredRoute in discoveredRoutes)
                {
                    // The URL must match exactly, case included.
                    if (discoveredRoute.Url != url)
                    {
                        continue;
                    }

                    // Skip route if `verb` provided by caller and the route's verb are non-empty
                    // and do not match.
                    if (!String.IsNullOrEmpty(verb) && !String.IsNullOrEmpty(discoveredRoute.Verb) && discoveredRoute.Verb != verb)
                    {
                        continue;
                    }

                    // found the route
                    return true;
                }
            }

            return false;
        }

    }
}
