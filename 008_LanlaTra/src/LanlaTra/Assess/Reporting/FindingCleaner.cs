namespace LanlaTra.Assess.Reporting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using DalteNo.Logs;
    using DalteNo.Model;
    using DalteNo.TeamServerMessages.Finding.Event;
    using NLog;

    /// <summary> Fixes issues with events from the sensor </summary>
    public static class FindingCleaner
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("FindingCleaner");

        /// <summary>
        /// The match includes the trailing dot, so "_aspx" not followed by "." is left alone.
        /// </summary>
        private const string aspx = "_aspx.";
        private const string fixedAspx = ".aspx.";
        private const string underscore = "_";
        private const string slash = "/";
        private const string period = ".";

        /// <summary> Execute checks and fixes on the events </summary>
        /// <param name="events"> List of the events </param>
        public static void FixupFindingEvents(List<EventDTM> events)
        {
            try
            {
                if (events != null && events.Count > 0)
                {
                    for (var i = 0; i < events.Count; i++)
                    {
                        var e = events[i];
                        FixupSingleEvent(e, events, i);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including Enum.Parse on an unrecognised SourceType, ends the
                // pass. Later events stay unfixed and earlier ones stay changed.
                Logger.Error(e, "Exception while fixing up Finding events.");
            }
        }

        /// <summary>
        /// Run ConvertTagRangesToRenderedTagRanges before this. Base64 output never contains "@",
        /// so its "@" + Hash suffix test would no longer match. It also measures the unencoded
        /// length.
        /// </summary>
        public static void Base64EncodeEvents(List<EventDTM> events)
        {
            try
            {
                if (events != null && events.Count > 0)
                {
                    foreach (var e in events)
                    {
                        Base64EncodeObject(e.Object);
                        Base64EncodeObject(e.Ret);
                        if (e.Args != null)
                        {
                            foreach (var arg in e.Args)
                            {
                                Base64EncodeObject(arg);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception while base64 encoding Finding events.");
            }
        }

        private static void Base64EncodeObject(ObjectDTM o)
        {
            if (o == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(o.Value))
            {
                // Runs once per value. A second call would encode the Base64 text again. Null and
                // empty values are left unchanged.
                o.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(o.Value));
            }
        }

        /// <summary>
        /// Order matters. Sources are judged against the next event, which is not yet processed.
        /// The collection lookup reads the previous event, which is already processed and may be
        /// modified here.
        /// </summary>
        private static void FixupSingleEvent(EventDTM eventToFix, List<EventDTM> events, int index)
        {
            // Remove sources from the event if the sources are not filled in.
            // This happens for secondary events with sources that are not known.
            //
            // Unfilled sources should only be on certain events.
            // We want to convert them to skipped sources unless they're on
            // events that should be showing sources.
            RemoveIncompleteSources(eventToFix, events, index);

            FixFrames(eventToFix);

            //
            // When we have an in-place Get on a NVC collection, the event for that get
            // doesn't tell us which key we're dealing with...
            //
            // We need to look at the previous event to see which collection the collection-index get
            // was acting on to figure out the key.
            //
            // NOTE: this doesn't handle the case where a get is done and a separate event object handles a different
            //      key.  This could happen because of places where a collection is copied (say copied then passed as out parameter).
            //      It's a much more complex analysis to do at this stage.
            AddCollectionAccessPropertyForNvcIndexing(eventToFix, events, index);
        }

        /// <summary>
        /// Update finding events to include a "collectionAccessCode" property with an access code if possible.
        /// </summary>
        /// <param name="getEvent">event for a collection get-index</param>
        /// <param name="events">all captured events</param>
        /// <param name="index">index of the current events</param>
        private static void AddCollectionAccessPropertyForNvcIndexing(EventDTM getEvent, List<EventDTM> events, int index)
        {
            // Only NameValueCollection.Get(String) and Get(Int32) qualify. The first event has no
            // predecessor to inspect.
            if ((getEvent.Signature.Signature != "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)" &&
                getEvent.Signature.Signature != "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)") || index <= 0)
            {
                return;
            }

            // Only the immediately preceding event is considered as the collection that was
            // indexed.
            PopulatePropertiesForMatchingCollectionEvent(events[index - 1], getEvent);
        }

        private static void PopulatePropertiesForMatchingCollectionEvent(EventDTM createNvcEvent, EventDTM nvcGetEvent)
        {
            // this is probably not resilient enough to a broken event sequence... the
            // "collection-index" operation could happen long after the collection has been
            // created (because it's not in place and has a new id, the new one could be copied
            // and passed around)
            if (createNvcEvent.Properties == null || !createNvcEvent.Properties.Any(p => p.Key == "operation") ||
                createNvcEvent.Properties.Find(p => p.Key == "operation").Value != "collection-index" ||
                nvcGetEvent.ParentObjectIds == null || nvcGetEvent.ParentObjectIds.Count != 1 || createNvcEvent.ObjectId != nvcGetEvent.ParentObjectIds[0].Id)
            {
                // Requires the previous event to carry operation "collection-index", and the get
                // event to have exactly one parent whose Id equals that event's ObjectId.
                return;
            }

            // The target collection is missing the collection-index operation
            // Set up an empty list if there are no properties
            if (nvcGetEvent.Properties == null)
            {
                // Created before the access code is known, so it may stay as an empty list.
                nvcGetEvent.Properties = new List<EventPropertyDTM>();
            }

            // Try to add an access code...
            string accessCode = GetCollectionAccessCode(createNvcEvent, nvcGetEvent);
            if (string.IsNullOrEmpty(accessCode))
            {
                // no access code; remove the operation from the create event since it shouldn't be confusing
                EventPropertyDTM opProp = createNvcEvent.Properties.Find(p => p.Key == "operation");
                // Without an access code the previous event keeps no "collection-index" operation.
                createNvcEvent.Properties.Remove(opProp);
                return;
            }

            // add the real access code to the creation event
            createNvcEvent.Properties.Add(new EventPropertyDTM
            {
                Key = "collectionAccessCode",
                Value = accessCode
            });

            // Copy the operation prop onto the get event
            nvcGetEvent.Properties.Add(new EventPropertyDTM
            {
                Key = "operation",
                Value = "collection-index"
            });
        }

        private static string GetCollectionAccessCode(EventDTM createNvcEvent, EventDTM nvcGetEvent)
        {
            if (nvcGetEvent.Args == null ||
                nvcGetEvent.Args.Count != 1)
            {
                return "";
            }

            // The argument is quoted as is, so Get(Int32) yields a quoted number, e.g. "\"0\"".
            string key = "\"" + nvcGetEvent.Args[0].Value + "\"";

            // Example: argument "id" read from get_QueryString() gives string =
            // Request.QueryString["id"].
            if (createNvcEvent.Signature.Signature.EndsWith("get_QueryString()"))
            {
                return "string = Request.QueryString[" + key + "]";
            }

            if (createNvcEvent.Signature.Signature.EndsWith("get_Form()"))
            {
                return "string = Request.Form[" + key + "]";
            }

            if (createNvcEvent.Signature.Signature.EndsWith("get_Headers()"))
            {
                return "string = Request.Headers[" + key + "]";
            }

            if (createNvcEvent.Signature.Signature.EndsWith("get_ServerVariables()"))
            {
                return "string = Request.ServerVariables[" + key + "]";
            }

            // Any other creating accessor falls back to Request.Params.
            return "string = Request.Params[" + key + "]";
        }

        private static void RemoveIncompleteSources(EventDTM eventToFix, List<EventDTM> events, int index)
        {
            if (eventToFix.EventSources == null ||
                eventToFix.EventSources.Count <= 0 ||
                EventSourcesFullyPopulated(eventToFix))
            {
                // Event doesn't exist or has no sources or has fully populated sources
                return;
            }

            // Sources are cleared only when the next event has populated sources. The last event
            // in the list keeps its incomplete sources.
            if (events.Count > (index + 1) &&
                EventSourcesFullyPopulated(events[index + 1]))
            {
                // Getting here means that the sources weren't populated, but the event before them had
                // fully populated sources, which means that this event is a secondary event that
                // can't populate sources.
                // eg. strings being concatenated and then used as an argument to a different call.
                // For those secondary events, don't show unpopulated sources.
                eventToFix.EventSources = null;
            }
        }

        private static bool EventSourcesFullyPopulated(EventDTM eventToCheck)
        {
            if (eventToCheck.EventSources == null || eventToCheck.EventSources.Count <= 0)
            {
                return false;
            }

            // Only the first source decides whether the event counts as populated.
            var source = eventToCheck.EventSources[0];
            // SourceType must be an InputOriginSourceType name. Otherwise this throws and the
            // whole pass stops.
            InputOriginSourceType sourceType = (InputOriginSourceType)Enum.Parse(typeof(InputOriginSourceType), source.SourceType);
            switch (sourceType)
            {
                case InputOriginSourceType.COOKIE:
                case InputOriginSourceType.COOKIE_KEY:
                case InputOriginSourceType.HEADER:
                case InputOriginSourceType.HEADER_KEY:
                case InputOriginSourceType.PARAMETER:
                case InputOriginSourceType.PARAMETER_KEY:
                case InputOriginSourceType.SERVER_VARIABLE:
                    // Named input types count only when they carry a source name.
                    return !string.IsNullOrEmpty(source.SourceName);
                case InputOriginSourceType.UNKNOWN:
                case InputOriginSourceType.OTHER:
                    return false;
                default:
                    // Any other known type counts as populated even without a name.
                    return true;
            }
        }

        private static void FixFrames(EventDTM eventToFix)
        {
            // remove the agent's own frames returned by the sensor
            if (eventToFix.Stack == null ||
                eventToFix.Stack.Count <= 0)
            {
                // Event doesn't exist or has no stack frames
                return;
            }

            // A new list keeps the remaining frames in their original order. Kept frames are the
            // same objects, with their signature rewritten in place.
            List<StackDTM> newStackList = new List<StackDTM>();

            for (int i = 0; i < eventToFix.Stack.Count; i++)
            {
                StackDTM sdtm = eventToFix.Stack[i];
                if (!ShouldFrameBeIncluded(sdtm.Signature))
                {
                    continue;
                }

                if (sdtm.Signature.Contains(aspx))
                {
                    sdtm.Signature = FixAspxFrameClass(sdtm.Signature);
                }

                newStackList.Add(sdtm);
            }

            eventToFix.Stack = newStackList;
        }

        /// <summary>
        /// Check if a stack frame should be kept or not.
        /// </summary>
        /// <param name="frame">the stack frame string</param>
        /// <returns>True if the stack frame should be kept</returns>
        private static bool ShouldFrameBeIncluded(string frame)
        {
            // sensor API calls
            if (frame.StartsWith("DynamicSensorController_", StringComparison.Ordinal))
            {
                return false;
            }

            // unknown lambda method calls
            if (frame == "unknown.lambda_method()")
            {
                return false;
            }

            // unknown null method calls
            if (frame == "unknown.null()")
            {
                return false;
            }

            // Drops every frame whose signature starts with "Telrario", not only sensor frames.
            // All prefix checks are ordinal.
            if (frame.StartsWith("Telrario", StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fix a stack frame (captured from sensor JMI hooks) for an ASPX
        /// Since we can't dynamically add properties to a dynamic object in c#, I'm using strings here to manipulate.
        /// </summary>
        /// <param name="frame">the stack frame signature as captured by the sensor</param>
        /// <returns>fixed frame signature in the format that gives proper handling in TS</returns>
        public static string FixAspxFrameClass(string frame)
        {
            // Precondition: frame contains "_aspx.". Otherwise IndexOf returns -1 and Substring
            // throws. FixFrames only calls this after a Contains check.
            int index = frame.IndexOf(aspx, StringComparison.Ordinal);
            string pre_aspx = frame.Substring(0, index);

            // Only the part before "_aspx." is rewritten, so underscores in the method name are
            // kept. Example: "ASP.admin_users_aspx.Page_Load()" gives "ASP.admin/users" here.
            pre_aspx = pre_aspx.Replace(underscore, slash);

            // Swapping "_" for "/" keeps the length, so pre_aspx.Length still marks where "_aspx."
            // starts in the original frame.
            string post_aspx = frame.Substring(pre_aspx.Length);

            int dot = post_aspx.IndexOf(period, StringComparison.Ordinal);

            // Skips "_aspx." up to its first dot. In the example, "_aspx.Page_Load()" leaves
            // "Page_Load()".
            string sub_aspx = post_aspx.Substring(dot + 1);

            // Example result: "ASP.admin/users.aspx.Page_Load()".
            return pre_aspx + fixedAspx + sub_aspx;
        }

        /// <summary>
        /// Fixup the events' tag range types to rendered tag ranges (TR)
        /// We assume that events with a source prefixed with O, R, or P to tag ranges will need to use rendered tag ranges elsewhere in the sensor.
        /// </summary>
        /// <param name="events">The list of EventDTMs to be fixed up</param>
        public static void ConvertTagRangesToRenderedTagRanges(List<EventDTM> events)
        {
            if (events == null)
            {
                return;
            }

            foreach (var eventDtm in events)
            {
                // if the next method is invoked from a certain type of source, convert the taintranges of the eventDTM
                // itself to a rendered tag range (TR)
                if (eventDtm.Type == SensorEventType.METHOD)
                {
                    // METHOD events take their range target from Source. All other event types use
                    // Target.
                    ChangeEventRenderedTagRange(eventDtm, eventDtm.Source);
                    continue;
                }

                // TargetRef signifies who the next method is invoked by, convert the the taintranges of the next eventDTM
                // based on the targetRef
                ChangeEventRenderedTagRange(eventDtm, eventDtm.Target);
            }
        }

        private static void ChangeEventRenderedTagRange(EventDTM eventDtm, string tagRangeSource)
        {
            if (string.IsNullOrEmpty(tagRangeSource))
            {
                return;
            }

            // the event is specifically for string interpolation
            if (tagRangeSource == "O")
            {
                ChangeObjectTagRangesToRenderedTagRange(eventDtm.Object, eventDtm.TaintRanges);
                return;
            }

            // the event is specifically for string concatenation
            if (tagRangeSource == "R")
            {
                ChangeObjectTagRangesToRenderedTagRange(eventDtm.Ret, eventDtm.TaintRanges);
                return;
            }

            if (!tagRangeSource.StartsWith("P") || eventDtm.Args == null)
            {
                return;
            }

            // arguments require checking for the argument number, which has the following form from the javascript: "P0","P1", etc.
            for (var index = 0; index < eventDtm.Args.Count; index++)
            {
                // Compares the text after "P" with the argument index, so "P1" selects Args[1].
                if (!tagRangeSource.EndsWith(index.ToString()))
                {
                    // the number after P does not match the argument number
                    continue;
                }

                ChangeObjectTagRangesToRenderedTagRange(eventDtm.Args[index], eventDtm.TaintRanges);
            }
        }

        /// <summary>
        /// The first UNTRUSTED tag range is changed to cover the full length of the value
        /// when the value ends with the object's hash.
        /// </summary>
        /// <param name="o"> event object </param>
        /// <param name="tagRanges"> list of the event's TaintRanges </param>
        private static void ChangeObjectTagRangesToRenderedTagRange(ObjectDTM o, List<EventTaintRangeDTM> tagRanges)
        {
            // Applies only when the value ends with "@" followed by the object's Hash.
            if (o == null || tagRanges == null || string.IsNullOrEmpty(o.Value) || !o.Value.EndsWith("@" + o.Hash))
            {
                return;
            }

            // Only the first UNTRUSTED range is widened. Any others are left as they are.
            foreach (var tr in tagRanges)
            {
                if (tr.Tag != "UNTRUSTED")
                {
                    continue;
                }

                // Covers the whole unencoded value in UTF-16 chars. Example: "abc@12" gives "0:6".
                tr.Range = "0:" + o.Value.Length;
                return;
            }
        }
    }
}
