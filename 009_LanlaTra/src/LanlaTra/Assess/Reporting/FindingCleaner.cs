/*
 * Post-processes captured finding events before they are reported, changing the event objects in
 * place. FixupFindingEvents walks the list in order and, for each event, may clear its sources
 * when the next event carries a named input source, strips instrumentation frames from its stack
 * and rewrites ASP.NET page-class frames, and moves a collection-index operation from a
 * request-collection getter onto the NameValueCollection.Get call that follows it.
 * ConvertTagRangesToRenderedTagRanges widens an untrusted taint range to cover a whole object
 * value. Base64EncodeEvents replaces object, return and argument values with Base64 UTF-8 text.
 * The neighbour lookups use adjacent list indexes, so the results depend on list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;

namespace LanlaTra.Assess.Reporting
{
    /// <summary>
    /// Holds no state; every public method mutates the DTMs it is given rather than returning new
    /// ones.
    /// </summary>
    public static class FindingCleaner
    {
        /// <summary>
        /// Marks a compiled page class in a stack frame, such as ASP.admin_users_aspx;
        /// FixAspxFrameClass turns it back into a path-like form.
        /// </summary>
        const string ASPX_CLASS_FRAGMENT = "_aspx.";
        const string ASPX_CLASS_FIXUP = ".aspx.";
        const string UNDERSCORE = "_";
        const string SLASH = "/";
        const string DOT = ".";


        /// <summary>
        /// Fixes up event signatures, propertoes etc
        /// </summary>
        /// <param name="events"></param>
        public static void FixupFindingEvents(List<EventDTM> events)
        {
            // Any exception abandons the events not yet processed, while earlier events keep their
            // changes; it is logged rather than rethrown.
            try
            {
                if (events == null || events.Count < 1)
                {
                    return;
                }
                for (var i = 0; i < events.Count; i++)
                {
                    // The list and index are passed along because the source and collection fixups
                    // read the events just before and after this one.
                    FixupFindingEvent(events[i], events, i);
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Exception while fixing up Finding events: {0} ", e);
            }
        }


        /// <summary>
        /// Base64 encode event argument strings and return strings
        /// </summary>    
        /// <param name="events"></param>
        public static void Base64EncodeEvents(List<EventDTM> events)
        {
            if (events == null || events.Count < 1)
            {
                return;
            }
            try
            {
                // Values are replaced in place, so a second call would encode the already encoded
                // text again.
                foreach (var anEvent in events)
                {
                    var obj = anEvent.Object;
                    Base64EncodeEventObject(obj);

                    Base64EncodeEventObject(anEvent.Ret);
                    if (anEvent.Args != null)
                    {
                        foreach (var arg in anEvent.Args)
                        {
                            Base64EncodeEventObject(arg);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Exception while base64 encoding Finding events: {0} StackTrace: {1} ", e.Message, e.StackTrace);
            }
        }


        private static void Base64EncodeEventObject(ObjectDTM obj)
        {
            // Null and empty values are left alone, so an empty string stays empty rather than
            // becoming an encoded empty string.
            if (obj == null || string.IsNullOrEmpty(obj.Value))
            {
                return;
            }
            obj.Value = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(obj.Value));
        }


        private static void FixupFindingEvent(EventDTM evt, List<EventDTM> events, int evtIndex)
        {
            // Runs before event i+1 is processed, so it sees the next event's sources before they
            // are changed.
            FixupFindingEventSource(evt, events, evtIndex);

            FixupFindingEventStack(evt);

            ModelCollectionOperations(evt, events, evtIndex);
        }


        private static void ModelCollectionOperations(EventDTM evt, List<EventDTM> events, int evtIndex)
        {
            // Only the string and integer overloads of NameValueCollection.Get qualify, and the
            // first event of the list has no predecessor to pair with.
            if (evt.Signature.Signature != "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)" &&
                evt.Signature.Signature != "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)"
            )
            {
                return;
            }
            if (evtIndex <= 0)
            {
                return;
            }
            ApplyAccessModelOntoPreviousEvent(events[evtIndex - 1], evt);
        }


        /// <summary>
        /// Moves the collection-index marker from the getter event that produced the collection,
        /// such as get_QueryString, onto the Get call that read from it.
        /// </summary>
        private static void ApplyAccessModelOntoPreviousEvent(EventDTM accessorEvent, EventDTM accessedEvent)
        {
            var eventProperties = accessorEvent.Properties;
            // Only the first property with key "operation" is checked; the predecessor must have
            // marked itself as a collection index.
            if (eventProperties == null ||
                ! eventProperties.Any(x => x.Key == "operation") ||
                eventProperties.Find(x => x.Key == "operation").Value != "collection-index")
            {
                return;
            }

            var parentObjectIds = accessedEvent.ParentObjectIds;
            // Links the two events only when the Get call has exactly one parent object and that
            // parent is the object returned by the predecessor.
            if (parentObjectIds == null ||
                parentObjectIds.Count != 1 ||
                accessorEvent.ObjectId != accessedEvent.ParentObjectIds[0].Id
            )
            {
                return;
            }
            if (accessedEvent.Properties == null)
            {
                accessedEvent.Properties = new List<EventPropertyDTM>();
            }

            var accessCode = GetAccessCode(accessorEvent, accessedEvent);

            // With no single argument to quote, the plain operation marker is copied instead of a
            // readable access expression.
            if (string.IsNullOrEmpty(accessCode))
            {
                accessedEvent.Properties.Add(new EventPropertyDTM() { Key = "operation", Value = "collection-index" });
            }
            else
            {
                accessedEvent.Properties.Add(new EventPropertyDTM() { Key = "collectionAccessCode", Value = accessCode });
            }

            // Removing it from the accessor leaves the index operation recorded once, on the Get
            // event; only the first matching entry is removed.
            var opToRemove = accessorEvent.Properties.Find(x => x.Key == "operation");
            accessorEvent.Properties.Remove(opToRemove);
        }


        /// <summary>
        /// Builds a source-like expression from the accessor's getter name and the single Get
        /// argument, for example get_QueryString() with argument id gives string =
        /// Request.QueryString["id"].
        /// </summary>
        private static string GetAccessCode(EventDTM accessorEvent, EventDTM accessedEvent)
        {
            var args = accessedEvent.Args;
            if (args == null || args.Count != 1)
            {
                return "";
            }
            var accessArg = "\"" + accessedEvent.Args[0].Value + "\"";

            if (accessorEvent.Signature.Signature.EndsWith(@"get_QueryString()"))
            {
                return "string = Request.QueryString[" + accessArg + "]";
            }
            if (accessorEvent.Signature.Signature.EndsWith(@"get_Form()"))
            {
                return "string = Request.Form[" + accessArg + "]";
            }
            if (accessorEvent.Signature.Signature.EndsWith(@"get_Headers()"))
            {
                return "string = Request.Headers[" + accessArg + "]";
            }
            if (accessorEvent.Signature.Signature.EndsWith(@"get_ServerVariables()"))
            {
                return "string = Request.ServerVariables[" + accessArg + "]";
            }
            // Any getter not matched above falls back to Request.Params.
            return "string = Request.Params[" + accessArg + "]";
        }


        /// <summary>
        /// .NET only - for legacy methods, look at downstream events and determine if the legacy method reads source data (in which case,
        /// the source has been resolved by the new style entrypoint method) or writes data (in which case, the code is trying to get the
        /// request param out for other data processing, and is NOT the source).
        /// </summary>
        /// <param name="evt"></param>
        /// <param name="events"></param>
        /// <param name="evtIndex"></param>
        private static void FixupFindingEventSource(EventDTM evt, List<EventDTM> events, int evtIndex)
        {
            if (evt.EventSources == null)
            {
                return;
            }
            var sourceCount = evt.EventSources.Count;
            if (sourceCount == 0)
            {
                return;
            }
            // An event whose own source is already a named compatibility source keeps it
            // unchanged.
            if (IsCompatibilityEvent(evt))
            {
                return;
            }
            // Only the next event is inspected; on the last event the condition is false and the
            // sources are kept.
            if (events.Count > (evtIndex + 1))
            {
                var nextEvent = events[evtIndex + 1];
                if (IsCompatibilityEvent(nextEvent))
                {
                    // The next event carries the resolved source, so this event's sources are
                    // dropped and the source is not reported twice.
                    evt.EventSources = null;
                }
            }
        }

        /// <summary>
        /// Reads only the first source. Cookie, header, parameter and server-variable types count
        /// only when a source name is present, UNKNOWN and OTHER never count, and any other enum
        /// value always counts.
        /// </summary>
        private static bool IsCompatibilityEvent(EventDTM evt)
        {
            if (evt.EventSources == null || evt.EventSources.Count == 0)
            {
                return false;
            }
            var source = evt.EventSources[0];
            // A SourceType that is not an enum member name makes Enum.Parse throw; from
            // FixupFindingEvents that is caught and logged, and the remaining events are left as
            // they are.
            var sourceTypeAsInputOriginSourceType = (InputOriginSourceType)Enum.Parse(typeof(InputOriginSourceType), source.SourceType);
            switch (sourceTypeAsInputOriginSourceType)
            {
                case InputOriginSourceType.COOKIE:
                case InputOriginSourceType.COOKIE_KEY:
                case InputOriginSourceType.HEADER:
                case InputOriginSourceType.HEADER_KEY:
                case InputOriginSourceType.PARAMETER:
                case InputOriginSourceType.PARAMETER_KEY:
                case InputOriginSourceType.SERVER_VARIABLE:
                    return !string.IsNullOrEmpty(source.SourceName);
                case InputOriginSourceType.UNKNOWN:
                case InputOriginSourceType.OTHER:
                    return false;
            }
            return true;
        }

        private static void FixupFindingEventStack(EventDTM evt)
        {
            if (evt.Stack == null)
            {
                return;
            }
            if (evt.Stack.Count == 0)
            {
                return;
            }
            // A new list is built and assigned, so dropped frames vanish and kept frames keep
            // their relative order.
            var fixedStack = new List<StackDTM>();
            for (var i = 0; i < evt.Stack.Count; ++i)
            {
                var evtStackItem = evt.Stack[i];
                // Double negative: the loop skips frames that are instrumentation frames.
                if (!IsNotInstrumentationStackFrame(evtStackItem.Signature))
                {
                    continue;
                }
                if (evtStackItem.Signature.Contains(ASPX_CLASS_FRAGMENT))
                {
                    evtStackItem.Signature = FixAspxFrameClass(evtStackItem.Signature);
                }
                fixedStack.Add(evtStackItem);
            }
            evt.Stack = fixedStack;
        }

        /// <summary>
        /// Returns false for frames from the sensor controller, lambda or null placeholders, the
        /// AppDomain exception type, and the listed namespace prefix; everything else is kept.
        /// </summary>
        private static bool IsNotInstrumentationStackFrame(string stackFrame)
        {
            if (stackFrame.StartsWith("DynamicSensorController_", StringComparison.Ordinal))
            {
                return false;
            }
            if (stackFrame == "unknown.lambda_method()")
            {
                return false;
            }
            if (stackFrame == "unknown.null()")
            {
                return false;
            }
            if (stackFrame.StartsWith("System.CannotUnloadAppDomainException", StringComparison.Ordinal))
            {
                return false;
            }
            if (stackFrame.StartsWith("Telrario", StringComparison.Ordinal))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// For ASP.admin_users_aspx.Page_Load() the part before the fragment becomes
        /// ASP.admin/users, the text after the first dot of the remainder is Page_Load(), and the
        /// result is ASP.admin/users.aspx.Page_Load(). Underscores after the fragment are kept.
        /// </summary>
        public static string FixAspxFrameClass(string frame)
        {
            var index = frame.IndexOf(ASPX_CLASS_FRAGMENT, StringComparison.Ordinal);
            var beforeAspx = frame.Substring(0, index);
            var beforeAspxFixed = beforeAspx.Replace(UNDERSCORE, SLASH);
            // Uses the fixed prefix length, which equals the original length because one character
            // replaces another.
            var afterAspx = frame.Substring(beforeAspxFixed.Length);
            var initialDotIndex = afterAspx.IndexOf(DOT, StringComparison.Ordinal);
            var afterAspxFixed = afterAspx.Substring(initialDotIndex + 1);
            return beforeAspxFixed + ASPX_CLASS_FIXUP + afterAspxFixed;
        }

        /// <summary>
        /// Replaces string ranges with tag ranges after processing events
        /// </summary>
        /// <param name="events"></param>
        public static void ConvertTagRangesToRenderedTagRanges(List<EventDTM> events)
        {
            if (events == null)
            {
                return;
            }
            foreach (var evt in events)
            {
                // Method events read their role from Source; every other event type reads it from
                // Target.
                if (evt.Type == SensorEventType.METHOD)
                {
                    AnnotateTagRangeValue(evt, evt.Source);
                }
                else
                {
                    AnnotateTagRangeValue(evt, evt.Target);
                }
            }
        }

        /// <summary>
        /// The role names the object to annotate: O is the call object, R the return value, and P
        /// followed by a number selects an argument, for example P1 selects Args[1].
        /// </summary>
        private static void AnnotateTagRangeValue(EventDTM evt, string role)
        {
            if (role == null)
            {
                return;
            }
            if (role == "O")
            {
                ApplyObjectOntoTagRange(evt.Object, evt.TaintRanges);
                return;
            }
            if (role == "R")
            {
                ApplyObjectOntoTagRange(evt.Ret, evt.TaintRanges);
                return;
            }
            if (!role.StartsWith("P") || evt.Args == null)
            {
                return;
            }
            for (var i = 0; i < evt.Args.Count; i++)
            {
                // The index is matched against the end of the role text, so every argument index
                // that ends the role string gets annotated.
                if (role.EndsWith(i.ToString()))
                {
                    ApplyObjectOntoTagRange(evt.Args[i], evt.TaintRanges);
                }
            }
        }

        private static void ApplyObjectOntoTagRange(ObjectDTM obj, List<EventTaintRangeDTM> taintRanges)
        {
            if (obj == null || taintRanges == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(obj.Value))
            {
                return;
            }
            // Applies only when the value ends with @ followed by its hash; for Foo@123, the first
            // UNTRUSTED range becomes 0:7 and later ranges are left untouched.
            if (obj.Value.EndsWith("@" + obj.Hash))
            {
                foreach(var taintRange in taintRanges)
                {
                    if (taintRange.Tag == "UNTRUSTED")
                    {
                        taintRange.Range = "0:" + obj.Value.Length;
                        return;
                    }
                }
            }
        }
    }
}
