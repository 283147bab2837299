using DalteNo.Utilities;

namespace LanlaTra.Findings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using DalteNo.TeamServerMessages.Finding.Event;

    public static class FindingCleaner
    {
        private const string aspx = "_aspx.";
        private const string fixedAspx = ".aspx.";
        private const string underscore = "_";
        private const string slash = "/";
        private const string period = ".";

        /// <summary>
        /// Post-processes Findings prior to being uploaded to Assess
        /// </summary>
        /// <param name="events">List of Events</param>
        public static void FixupFindingEvents(List<EventDTM> events)
        {
            // A null or empty list is left as is. Any exception is logged and stops the remaining
            // fixups.
            if (events == null || events.Count <= 0)
            {
                return;
            }

            try
            {
                for (int i = 0; i < events.Count; i++)
                {
                    // Each event is fixed with the whole list available, because neighbouring
                    // events are read.
                    FixupSingleEvent(events[i], events, i);
                }
            }
            catch (Exception ex)
            {
                Logging.LogError("Exception while fixing up Finding events: {0} ", ex);
            }
        }

        /// <summary>
        /// Post-processes Event Frames prior to being uploaded to Assess
        /// </summary>
        /// <param name="events">List of Events</param>
        public static void Base64EncodeEvents(List<EventDTM> events)
        {
            if (events == null || events.Count <= 0)
            {
                return;
            }

            try
            {
                foreach (EventDTM evt in events)
                {
                    Base64EncodeObject(evt.Object);
                    Base64EncodeObject(evt.Ret);

                    if (evt.Args != null)
                    {
                        foreach (ObjectDTM o in evt.Args)
                        {
                            Base64EncodeObject(o);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(
                    "Exception while base64 encoding Finding events: {0} StackTrace: {1} ",
                    ex.Message,
                    ex.StackTrace);
            }
        }

        private static void Base64EncodeObject(ObjectDTM o)
        {
            if (o is null || string.IsNullOrEmpty(o.Value))
            {
                return;
            }

            // Only non-empty values are encoded, as UTF-8 then Base64; running this twice encodes
            // twice.
            o.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(o.Value));
        }

        private static void FixupSingleEvent(EventDTM eventToFix, List<EventDTM> events, int index)
        {
            // remove sources as necessary
            RemoveIncompleteSources(eventToFix, events, index);

            // remove frames as necessary
            FixFrames(eventToFix);

            AddCollectionAccessPropertyForNvcIndexing(eventToFix, events, index);
        }

        private static void AddCollectionAccessPropertyForNvcIndexing(EventDTM getEvent, List<EventDTM> events, int index)
        {
            if (getEvent.Signature.Signature == "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)" ||
                getEvent.Signature.Signature == "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)")
            {
                // The first event has no predecessor to pair with.
                if (index <= 0)
                {
                    return;
                }

                // The collection is expected to have been produced by the event just before the
                // Get.
                PopulatePropertiesForMatchingCollectionEvent(events[index - 1], getEvent);
            }
        }

        private static void PopulatePropertiesForMatchingCollectionEvent(
            EventDTM createNvcEvent,
            EventDTM nvcGetEvent)
        {
            // only process this event if it has the collection-index property set
            if (createNvcEvent.Properties == null
                || !createNvcEvent.Properties.Any(p => p.Key == "operation")
                || createNvcEvent.Properties.Find(p => p.Key == "operation").Value != "collection-index")
            {
                return;
            }

            // Pairing needs exactly one parent, and that parent must be the object the earlier
            // event made.
            if (nvcGetEvent.ParentObjectIds?.Count != 1)
            {
                return;
            }

            if (createNvcEvent.ObjectId != nvcGetEvent.ParentObjectIds[0].Id)
            {
                return;
            }

            if (nvcGetEvent.Properties == null)
            {
                nvcGetEvent.Properties = new List<EventPropertyDTM>();
            }

            // populate the properties on the get event so TS can properly react when the "get" event is received
            string accessCodeString = GetCollectionAccessCode(createNvcEvent, nvcGetEvent);
            if (!string.IsNullOrEmpty(accessCodeString))
            {
                // On success the Get event is marked as a collection index and the creating event
                // gets the access code.
                nvcGetEvent.Properties.Add(new EventPropertyDTM { Key = "operation", Value = "collection-index" });
                createNvcEvent.Properties.Add(
                    new EventPropertyDTM { Key = "collectionAccessCode", Value = accessCodeString });
            }
            else
            {
                // unknown code_access_string - remove the operation and let TS workout how to set the
                // property accessor
                EventPropertyDTM operation = createNvcEvent.Properties.Find(p => p.Key == "operation");
                // Without an access code the creating event loses its "operation" property.
                createNvcEvent.Properties.Remove(operation);
            }
        }

        private static string GetCollectionAccessCode(EventDTM createNvcEvent, EventDTM nvcGetEvent)
        {
            // short-cut: we only handle NVC.Get(<argvalue>)
            if (nvcGetEvent.Args == null || nvcGetEvent.Args.Count != 1)
            {
                return "";
            }

            // Only Get with a single argument is handled; its value is quoted, e.g. id gives "id".
            string accessor = '"' + nvcGetEvent.Args[0].Value + '"';

            if (createNvcEvent.Signature.Signature.EndsWith("get_QueryString()"))
            {
                return $"string = Request.QueryString[{accessor}]";
            }

            if (createNvcEvent.Signature.Signature.EndsWith("get_Form()"))
            {
                return $"string = Request.Form[{accessor}]";
            }

            if (createNvcEvent.Signature.Signature.EndsWith("get_Headers()"))
            {
                return $"string = Request.Headers[{accessor}]";
            }

            if (createNvcEvent.Signature.Signature.EndsWith("get_ServerVariables()"))
            {
                return $"string = Request.ServerVariables[{accessor}]";
            }
            else
            {
                // Collections other than QueryString, Form, Headers and ServerVariables are mapped
                // to Request.Params.
                return $"string = Request.Params[{accessor}]";
            }
        }

        /// <summary>
        /// Find inputOrigin events that are missing values
        /// </summary>
        /// <param name="eventToFix"></param>
        /// <param name="events"></param>
        /// <param name="index"></param>
        private static void RemoveIncompleteSources(EventDTM eventToFix, List<EventDTM> events, int index)
        {
            if (eventToFix.EventSources == null || eventToFix.EventSources.Count == 0)
            {
                return;
            }

            if (EventSourcesFullyPopulated(eventToFix))
            {
                // all good
                return;
            }

            // try the next frame to fill out the sources

            // possibly missing values, if we had sources, check to make sure we didn't overwrite the
            // sources with our frame prior to us.

            // since our set is ordered by frame - going backwards, we must have sources + filled out setup of this runtime's event to use
            // this
            if (events.Count > index + 1 && EventSourcesFullyPopulated(events[index + 1]))
            {
                // remove sources as the previous frame we got ahead of it was more filled out
                eventToFix.EventSources = null;
            }
        }

        private static bool EventSourcesFullyPopulated(EventDTM eventToCheck)
        {
            if (eventToCheck.EventSources == null || eventToCheck.EventSources.Count == 0)
            {
                return false;
            }

            EventSourceDTM eventSource = eventToCheck.EventSources[0];
            bool hasValues = true;

            // Enum.Parse throws on an unknown source type, which ends the fixup of the remaining
            // events.
            InputOriginSourceType eventType =
                (InputOriginSourceType)Enum.Parse(typeof(InputOriginSourceType), eventSource.SourceType);

            switch (eventType)
            {
                case InputOriginSourceType.cookie:
                case InputOriginSourceType.header:
                case InputOriginSourceType.querystring:
                case InputOriginSourceType.form:
                case InputOriginSourceType.multipart:
                case InputOriginSourceType.json:
                case InputOriginSourceType.xml:
                    // Named sources count as complete only when a source name is present; only the
                    // first source is checked.
                    hasValues = !string.IsNullOrEmpty(eventSource.SourceName);
                    break;
                case InputOriginSourceType.other:
                case InputOriginSourceType.custom:
                    // Hardcoded source, no additional info
                    hasValues = false;
                    break;
            }

            return hasValues;
        }

        /// <summary>
        /// Mods the frames so they render nicely in UI: internal frames are dropped and
        /// aspx frame class names are fixed
        /// </summary>
        /// <param name="eventToFix">Finding Event DTM</param>
        private static void FixFrames(EventDTM eventToFix)
        {
            if (eventToFix.Stack == null || eventToFix.Stack.Count == 0)
            {
                return;
            }

            var frames = new List<StackDTM>();
            for (int i = 0; i < eventToFix.Stack.Count; i++)
            {
                var stackDtm = eventToFix.Stack[i];

                // Excluded frames are dropped and the rest keep their order.
                if (ShouldFrameBeIncluded(stackDtm.Signature))
                {
                    if (stackDtm.Signature.Contains(aspx))
                    {
                        stackDtm.Signature = FixAspxFrameClass(stackDtm.Signature);
                    }
                    frames.Add(stackDtm);
                }
            }

            eventToFix.Stack = frames;
        }

        /// <summary>
        /// Determines whether a stack frame should be included in a finding
        /// </summary>
        /// <param name="frame">frame signature string</param>
        /// <returns>true, if should be included</returns>
        private static bool ShouldFrameBeIncluded(string frame)
        {
            // Frames from the sensor's own namespaces and from generated or unknown frames are
            // left out.
            if (frame.StartsWith("DynamicSensorController_", StringComparison.Ordinal))
            {
                return false;
            }
            if (frame == "unknown.lambda_method()")
            {
                return false;
            }
            if (frame == "unknown.null()")
            {
                return false;
            }
            if (frame.StartsWith("System.CannotUnloadAppDomainException", StringComparison.Ordinal))
            {
                return false;
            }
            if (frame.StartsWith("LanlaTra", StringComparison.Ordinal))
            {
                return false;
            }
            if (frame.StartsWith("DalteNo", StringComparison.Ordinal))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fixes aspx signatures, which are wrongly indexed
        /// cookies_index_aspx.Index(System.Object, System.EventArgs)
        /// to
        /// cookies/index.aspx.Index(System.Object, System.EventArgs)
        /// </summary>
        /// <param name="frame">Full Frame (ex: cookies_index_aspx.Index(System.Object, System.EventArgs))</param>
        /// <returns>Fixed Frame (ex: cookies/index.aspx.Index(System.Object, System.EventArgs))</returns>
        public static string FixAspxFrameClass(string frame)
        {
            // The caller checks that "_aspx." is present; without it IndexOf gives -1 and
            // Substring throws.
            int aspxMatch = frame.IndexOf(aspx, StringComparison.Ordinal);
            string routePart = frame.Substring(0, aspxMatch);
            // Every underscore in the route part becomes a slash, so "my_page_aspx." turns into
            // "my/page.aspx." just like a folder boundary would.
            routePart = routePart.Replace("_", slash);

            string methodPart = frame.Substring(routePart.Length);

            int end = methodPart.IndexOf(period, StringComparison.Ordinal);
            string suffix = methodPart.Substring(end+1);

            return routePart + fixedAspx + suffix;
        }
    }
}
