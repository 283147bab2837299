using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo;
using DalteNo.Utilities;
using TeamServerMessages = DalteNo.TeamServerMessages;
using Policy = DalteNo.Policy;

namespace LanlaTra.Findings
{
	/// <summary>
	/// Static class that performs all of the required Finding cleanup for TeamServer to process it.
	/// </summary>
	public static class FindingCleaner
	{
		private const string aspx = "_aspx.";
		private const string fixedAspx = ".aspx.";

		private const string underscore = "_";
		private const string slash = "/";

		private const string period = ".";

		/// <summary>
		/// Fix Finding events.
		/// </summary>
		/// <param name="events">List of sensor events.</param>
		public static void FixupFindingEvents(List<TeamServerMessages.Finding.Event.EventDTM> events)
		{
			if (events != null && events.Count > 0)
			{
				try
				{
					for (int i = 0; i < events.Count; i++)
					{
						// Each event is fixed in place and may read the events on either side of
						// it, so later events are still unmodified when an earlier one looks at
						// them.
						FixupSingleEvent(events[i], events, i);
					}
				}
				catch (Exception e)
				{
					// One failing event stops the remaining ones; events already processed keep
					// their changes.
					Logging.LogError("Exception while fixing up Finding events: {0} ", e);
				}
			}
		}

		/// <summary>
		/// Base64-encode Finding events.
		/// </summary>
		/// <param name="events">List of events to process.</param>
		public static void Base64EncodeEvents(List<TeamServerMessages.Finding.Event.EventDTM> events)
		{
			if (events != null && events.Count > 0)
			{
				try
				{
					foreach (TeamServerMessages.Finding.Event.EventDTM eventDtm in events)
					{
						Base64EncodeObject(eventDtm.Object);
						Base64EncodeObject(eventDtm.Ret);
						if (eventDtm.Args != null)
						{
							foreach (TeamServerMessages.Finding.Event.ObjectDTM arg in eventDtm.Args)
							{
								Base64EncodeObject(arg);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logging.LogError("Exception while base64 encoding Finding events: {0} StackTrace: {1} ",
						ex.Message, ex.StackTrace);
				}
			}
		}

		/// <summary>
		/// Base64 encode an object value.
		/// </summary>
		/// <param name="o">The object to encode.</param>
		private static void Base64EncodeObject(TeamServerMessages.Finding.Event.ObjectDTM o)
		{
			if (o != null && !string.IsNullOrEmpty(o.Value))
			{
				// Runs after any step that reads Value as text, since the tag range code measures
				// and suffix-matches the raw value. Null or empty values stay as they are.
				o.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(o.Value));
			}
		}

		/// <summary>
		/// Process a single event.
		/// </summary>
		/// <param name="eventToFix">The event to process.</param>
		/// <param name="events">The full list of events.</param>
		/// <param name="index">The index of this event in the list.</param>
		private static void FixupSingleEvent(TeamServerMessages.Finding.Event.EventDTM eventToFix, List<TeamServerMessages.Finding.Event.EventDTM> events, int index)
		{
			// Order matters: sources are checked before frames are rewritten, and the collection
			// property step reads the previous event, which has already been through all three
			// steps.
			RemoveIncompleteSources(eventToFix, events, index);
			FixFrames(eventToFix);
			AddCollectionAccessPropertyForNvcIndexing(eventToFix, events, index);
		}

		/// <summary>
		/// Fix event source if the collection index stuff should be added, by having it ran past it.
		/// </summary>
		/// <param name="getEvent">The built in NVC/ListDictionary get event.</param>
		/// <param name="events">The full list of events.</param>
		/// <param name="index">The index of this event in the list.</param>
		private static void AddCollectionAccessPropertyForNvcIndexing(TeamServerMessages.Finding.Event.EventDTM getEvent, List<TeamServerMessages.Finding.Event.EventDTM> events, int index)
		{
			// Exact string match on the full signature, so an overload with any other text is
			// ignored.
			if (
				getEvent.Signature.Signature == "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)" ||
				getEvent.Signature.Signature == "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)"
				)
			{
				if (index > 0)
				{
					// Get the earlier event and check some stuff.  Return if information is wrong, maybe the input is
					// just a Get(int) object that's not indicative of a collection event.
					TeamServerMessages.Finding.Event.EventDTM createNvcEvent = events[index - 1];
					// The collection event is assumed to sit right before the Get; the checks
					// inside bail out when it does not.
					PopulatePropertiesForMatchingCollectionEvent(createNvcEvent, getEvent);
				}
			}
		}

		/// <summary>
		/// Get the event ready to have new properties added, if it is the right kind of event and and all of
		/// its specific data is valid.
		/// </summary>
		/// <param name="createNvcEvent">The event before the native GET method call.</param>
		/// <param name="nvcGetEvent">The native GET method call.</param>
		private static void PopulatePropertiesForMatchingCollectionEvent(TeamServerMessages.Finding.Event.EventDTM createNvcEvent, TeamServerMessages.Finding.Event.EventDTM nvcGetEvent)
		{
			// Check that first event to be sure we can add the property, if this is built in too.
			if (createNvcEvent.Properties == null || !createNvcEvent.Properties.Any(p => p.Key == "operation") ||
				createNvcEvent.Properties.Find(p => p.Key == "operation").Value != "collection-index")
			{
				// the event doesn't have the right property, cannot do this
				return;
			}

			// We added the parentOID correctly, right? Expect: count = 1 and oid == parentOid
			if (nvcGetEvent.ParentObjectIds?.Count != 1 || createNvcEvent.ObjectId != nvcGetEvent.ParentObjectIds[0].Id)
			{
				// Linking needs exactly one parent, and it must be the previous event's object;
				// otherwise neither event is touched.
				return;
			}

			// At this point, we know that the event has what we need to add as a built in.
			if (nvcGetEvent.Properties == null)
			{
				nvcGetEvent.Properties = new List<TeamServerMessages.Finding.Event.EventPropertyDTM>();
			}

			// Actually add the property now
			string collectionAccessCode = GetCollectionAccessCode(createNvcEvent, nvcGetEvent);
			// An empty code means no single argument was recorded, so the operation tag on the
			// creating event is removed rather than left dangling.
			if (!string.IsNullOrEmpty(collectionAccessCode))
			{
				// Add the operation name to the get event.
				nvcGetEvent.Properties.Add(new TeamServerMessages.Finding.Event.EventPropertyDTM()
				{
					Key = "operation",
					Value = "collection-index"
				});

				// Add the collection access code too
				createNvcEvent.Properties.Add(new TeamServerMessages.Finding.Event.EventPropertyDTM()
				{
					Key = "collectionAccessCode",
					Value = collectionAccessCode
				});
			}
			else
			{
				// Remove the operation to remove the link.
				TeamServerMessages.Finding.Event.EventPropertyDTM operation = createNvcEvent.Properties.Find(p => p.Key == "operation");
				// Only the first "operation" property is removed.
				createNvcEvent.Properties.Remove(operation);
			}
		}

		/// <summary>
		/// Generate the code that accesses the collection for this kind of NVC. This will be stored in the property of the COLLECTION CREATION event.
		/// </summary>
		/// <param name="createNvcEvent">The event that creates the collection.</param>
		/// <param name="nvcGetEvent">The event that accesses the collection.</param>
		/// <returns>The collection access code.</returns>
		private static string GetCollectionAccessCode(TeamServerMessages.Finding.Event.EventDTM createNvcEvent, TeamServerMessages.Finding.Event.EventDTM nvcGetEvent)
		{
			string accessCode = "";
			// Let's not generate the code if we don't have the right values.
			if (nvcGetEvent.Args != null && nvcGetEvent.Args.Count == 1)
			{
				// The key is always quoted as a string, even for Get(Int32), giving for example:
				// string = Request.Form["3"].
				string argValue = "\"" + nvcGetEvent.Args[0].Value + "\"";  // NVC's try the string key though you can give them ints
				if (createNvcEvent.Signature.Signature.EndsWith("get_QueryString()"))
				{
					accessCode = "string = Request.QueryString[" + argValue + "]";
				}
				else if (createNvcEvent.Signature.Signature.EndsWith("get_Form()"))
				{
					accessCode = "string = Request.Form[" + argValue + "]";
				}
				else if (createNvcEvent.Signature.Signature.EndsWith("get_Headers()"))
				{
					accessCode = "string = Request.Headers[" + argValue + "]";
				}
				else if (createNvcEvent.Signature.Signature.EndsWith("get_ServerVariables()"))
				{
					accessCode = "string = Request.ServerVariables[" + argValue + "]";
				}
				else
				{
					// Any collection getter not matched above is shown as Request.Params.
					accessCode = "string = Request.Params[" + argValue + "]";
				}
			}
			return accessCode;
		}

		/// <summary>
		/// Drop the sources of an event when they are incomplete and the next event has complete ones.
		/// </summary>
		/// <param name="eventToFix">The event to process.</param>
		/// <param name="events">The full list of events.</param>
		/// <param name="index">The index of this event in the list.</param>
		private static void RemoveIncompleteSources(TeamServerMessages.Finding.Event.EventDTM eventToFix, List<TeamServerMessages.Finding.Event.EventDTM> events, int index)
		{
			if (eventToFix.EventSources == null || eventToFix.EventSources.Count == 0)
			{
				return;
			}

			if (EventSourcesFullyPopulated(eventToFix))
			{
				return;
			}

			// Sources are cleared only when the very next event holds complete ones; the last
			// event in the list always keeps its sources.
			if (events.Count > index + 1 && EventSourcesFullyPopulated(events[index + 1]))
			{
				eventToFix.EventSources = null;
			}
		}

		/// <summary>
		/// Check whether the first source of an event carries all the details its type needs.
		/// </summary>
		/// <param name="eventToCheck">The event to check.</param>
		/// <returns>Whether the event sources are complete.</returns>
		private static bool EventSourcesFullyPopulated(TeamServerMessages.Finding.Event.EventDTM eventToCheck)
		{
			if (eventToCheck.EventSources == null || eventToCheck.EventSources.Count == 0)
			{
				return false;
			}

			TeamServerMessages.Finding.Event.EventSourceDTM source = eventToCheck.EventSources[0];
			bool populated = true;
			TeamServerMessages.Finding.Event.InputOriginSourceType sourceType =
				(TeamServerMessages.Finding.Event.InputOriginSourceType)Enum.Parse(typeof(TeamServerMessages.Finding.Event.InputOriginSourceType), source.SourceType);
			switch (sourceType)
			{
				// these types need a name to be useful
				case TeamServerMessages.Finding.Event.InputOriginSourceType.Cookie:
				case TeamServerMessages.Finding.Event.InputOriginSourceType.Header:
				case TeamServerMessages.Finding.Event.InputOriginSourceType.HeaderKey:
				case TeamServerMessages.Finding.Event.InputOriginSourceType.Parameter:
				case TeamServerMessages.Finding.Event.InputOriginSourceType.ParameterKey:
				case TeamServerMessages.Finding.Event.InputOriginSourceType.MultipartParameter:
				case TeamServerMessages.Finding.Event.InputOriginSourceType.MultipartParameterKey:
					// For these types, an empty name counts as incomplete.
					populated = !string.IsNullOrEmpty(source.SourceName);
					break;
				case TeamServerMessages.Finding.Event.InputOriginSourceType.Unknown:
				case TeamServerMessages.Finding.Event.InputOriginSourceType.Other:
					populated = false;
					break;
			}
			// Any type not listed counts as complete as long as a source exists.
			return populated;
		}

		/// <summary>
		/// Change Frame signatures, because Aspx pages need special case treatment,
		/// and skip some frames that shouldn't be there.
		/// </summary>
		/// <param name="eventToFix">The event to fix.</param>
		private static void FixFrames(TeamServerMessages.Finding.Event.EventDTM eventToFix)
		{
			if (eventToFix.Stack == null || eventToFix.Stack.Count == 0)
			{
				return;
			}

			// Only populate the stack with our updated frames.
			// This protects us against the stack's list of frames changing.
			List<TeamServerMessages.Finding.Event.StackDTM> newStack = new List<TeamServerMessages.Finding.Event.StackDTM>();
			for (int i = 0; i < eventToFix.Stack.Count; i++)
			{
				TeamServerMessages.Finding.Event.StackDTM frame = eventToFix.Stack[i];
				if (ShouldFrameBeIncluded(frame.Signature))
				{
					// Frames are filtered before their names are rewritten, so the skip rules see
					// the original signature.
					if (frame.Signature.Contains(aspx))
					{
						frame.Signature = FixAspxFrameClass(frame.Signature);
					}
					newStack.Add(frame);
				}
			}
			eventToFix.Stack = newStack;
		}

		/// <summary>
		/// Skip compiler stuff that sometimes shows up on frames because TS doesn't need them.
		/// </summary>
		/// <param name="frame">The frame's signature.</param>
		/// <returns>Whether this frame should show up or not.</returns>
		private static bool ShouldFrameBeIncluded(string frame)
		{
			if (frame.StartsWith("DynamicSensorController_", StringComparison.Ordinal))
			{
				return false;
			}
			if (frame == "unknown.lambda_method()")
			{
				return false;
			}
			// sometimes these "unknown" pieces show up
			if (frame == "unknown.null()")
			{
				return false;
			}
			// hides the CannotUnloadAppDomainException frame in some ASP.NET apps
			if (frame.StartsWith("System.CannotUnloadAppDomainException", StringComparison.Ordinal))
			{
				return false;
			}
			// Sometimes we have REALLY long exploits and want to hide Sensors/Common stack frames when that happens.
			// Note: this doesn't hide our enforcer frames because they don't have the right namespace.
			if (frame.StartsWith("LanlaTra", StringComparison.Ordinal))
			{
				// Prefix match with no separator, so any name that starts with these letters is
				// also dropped.
				return false;
			}
			if (frame.StartsWith("DalteNo", StringComparison.Ordinal))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// If the stack frame class is for a page that ASP.NET generated,
		/// fix up the generated names.
		/// </summary>
		/// <param name="frame">The frame to fix the class.</param>
		/// <returns>The frame with a fixed frame class.</returns>
		public static string FixAspxFrameClass(string frame)
		{
			// 1: get to the end of the aspx, remember that it lies directly before the method signature
			int aspxEndIndex = frame.IndexOf(aspx, StringComparison.Ordinal);

			// 2: get namespace; replace in that piece
			string fileSignature = frame.Substring(0, aspxEndIndex);
			// Only the part before "_aspx." is rewritten. For example,
			// "ASP.views_home_aspx.Render()" becomes "ASP.views/home.aspx.Render()".
			fileSignature = fileSignature.Replace(underscore, slash);

			// 3: get title-cased piece now
			string rest = frame.Substring(fileSignature.Length);
			// The "_aspx." marker is still present at the start of rest, so the first period is
			// the one inside it and the text after the marker is kept as is.
			int firstPeriodIndex = rest.IndexOf(period, StringComparison.Ordinal);
			string classname = rest.Substring(firstPeriodIndex+1);

			return fileSignature + fixedAspx + classname;
		}

		public static void ConvertTagRangesToRenderedTagRanges(List<TeamServerMessages.Finding.Event.EventDTM> events)
		{
			if (events == null)
			{
				return;
			}

			foreach (TeamServerMessages.Finding.Event.EventDTM eventDtm in events)
			{
				if (eventDtm.Type == Policy.SensorEventType.ExternalSensitiveEvent)
				{
					// For external sensitive events, the tagged value is named by Source; for all
					// other events, by Target.
					ChangeEventRenderedTagRange(eventDtm, eventDtm.Source);
				}
				else
				{
					ChangeEventRenderedTagRange(eventDtm, eventDtm.Target);
				}
			}
		}

		/// <summary>
		/// Processes a single event to change one "UNTRUSTED" tag range.
		/// </summary>
		/// <param name="eventDtm">The event the tag ranges belong to.</param>
		/// <param name="tagRangeSource">The source of where the value is, and it's name.</param>
		private static void ChangeEventRenderedTagRange(TeamServerMessages.Finding.Event.EventDTM eventDtm, string tagRangeSource)
		{
			if (tagRangeSource == null)
			{
				return;
			}

			// "O" stands for the object, "R" for the return value, and "P" plus an index for an
			// argument.
			if (tagRangeSource == "O")
			{
				ChangeObjectTagRangesToRenderedTagRange(eventDtm.Object, eventDtm.TaintRanges);
				return;
			}

			if (tagRangeSource == "R")
			{
				ChangeObjectTagRangesToRenderedTagRange(eventDtm.Ret, eventDtm.TaintRanges);
				return;
			}

			if (tagRangeSource.StartsWith("P") && eventDtm.Args != null)
			{
				// param index must still match for multiple arguments on the event
				for (int i = 0; i < eventDtm.Args.Count; i++)
				{
					// Suffix match on the index, so "P12" also matches argument 2 when that
					// argument exists.
					if (tagRangeSource.EndsWith(i.ToString()))
					{
						ChangeObjectTagRangesToRenderedTagRange(eventDtm.Args[i], eventDtm.TaintRanges);
					}
				}
			}
		}

		/// <summary>
		/// Take the UNTRUSTED tag field from a flat enterprise tag range and turn it into a range from a rendered string.
		/// </summary>
		/// <param name="o">The object to process.</param>
		/// <param name="tagRanges">The list of tag ranges that go with the object (but might not be directly referenced in the object).</param>
		private static void ChangeObjectTagRangesToRenderedTagRange(TeamServerMessages.Finding.Event.ObjectDTM o, List<TeamServerMessages.Finding.Event.EventTaintRangeDTM> tagRanges)
		{
			if (o == null)
			{
				return;
			}

			if (tagRanges == null)
			{
				return;
			}

			if (string.IsNullOrEmpty(o.Value))
			{
				return;
			}

			// already have a ranged reference value
			if (!o.Value.EndsWith("@" + o.Hash))
			{
				return;
			}

			// Get the UNTRUSTED tag range for this object and make it the full string length
			foreach (TeamServerMessages.Finding.Event.EventTaintRangeDTM trDtm in tagRanges)
			{
				if (trDtm.Tag == "UNTRUSTED")
				{
					// For example, a value of 20 characters gives the range "0:20". Only the first
					// UNTRUSTED range is changed.
					trDtm.Range = "0:" + o.Value.Length;
					// we have changed the tag range; break out because there is only one per events
					return;
				}
			}
		}
	}
}
