/*
 * Turns a batch of captured assess events into EventDTM report objects. Convert reads the
 * configured event-detail level, caches it in an instance field, and passes it to ConvertEvent for
 * every event in the batch. ConvertEvent copies across the source and target, the signature, the
 * stack frames, the this, return and argument objects, the time, the parent ids, the properties
 * and the input-origin source, and it fills in taint ranges last. When the detail level is not
 * Full, a StringBuilder or char array target gets one Untrusted range over its whole value string.
 * Otherwise the tag ranges are grouped by tag into comma-joined start:stop strings, where stop is
 * exclusive.
 */
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Model;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Assess.Reporting.Conversion
{
    public class EventConverter
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Starts as Undefined so that the first call to GetAssessEventDetail reads the
        /// configuration; the value then persists for the life of this converter.
        /// </summary>
        private AssessEventDetail _assessEventDetail = AssessEventDetail.Undefined;
        /// <summary>
        /// Separator placed between a value and its hash code; for example, value "X" with hash 42
        /// becomes "X@42".
        /// </summary>
        private const string _at = "@";
        public EventConverter(IConfiguration config)
        {
            _config = config;
        }

        public List<EventDTM> Convert(IReadOnlyList<AssessEvent> sensorEvents)
        {
            // A null or empty input yields null rather than an empty list, so callers must check
            // for null.
            if (sensorEvents == null || !sensorEvents.Any())
            {
                return null;
            }

            var result = new List<EventDTM>();
            // The level is fetched once per batch, so every event in one call is converted at the
            // same detail level.
            var eventDetail = GetAssessEventDetail();
            foreach (var se in sensorEvents)
            {
                result.Add(ConvertEvent(se, eventDetail));
            }
            return result;
        }

        private AssessEventDetail GetAssessEventDetail()
        {
            // The configured detail is read once and cached. If the configuration itself yields
            // Undefined, it is read again on every call.
            if (_assessEventDetail == AssessEventDetail.Undefined)
            {
                _assessEventDetail = _config.GetValue<AssessEventDetail>("assess.event_detail");
            }
            return _assessEventDetail;
        }

        public EventDTM ConvertEvent(AssessEvent se, AssessEventDetail eventDetail)
        {
            EventDTM newEvent;
            // METHOD events get only a Source; every other type also copies TargetDescription.
            if (se.EventType == SensorEventType.METHOD)
            {
                newEvent = new EventDTM
                {
                    Source = se.SourceDescription
                };
            }
            else
            {
                newEvent = new EventDTM
                {
                    Source = se.SourceDescription,
                    Target = se.TargetDescription
                };
            }

            EventSignatureDTM signature = new EventSignatureDTM
            {
                Signature = se.Signature
            };

            newEvent.Signature = signature;

            // Stack is always assigned, and it is an empty list when there are no frames, whereas
            // Args becomes null when there are no arguments.
            List<StackDTM> stackTraces = new List<StackDTM>();
            if (se.Stack != null && se.Stack.Count > 0)
            {
                foreach (var stackFrame in se.Stack)
                {
                    var stackTrace = new StackDTM
                    {
                        Signature = stackFrame
                    };

                    stackTraces.Add(stackTrace);
                }
            }

            // ConvertToObjectDTM maps null to the shared EmptyObject, so Object and Ret are never
            // null after these two lines.
            newEvent.Object = ConvertToObjectDTM(se.ThisObject);

            newEvent.Ret = ConvertToObjectDTM(se.ReturnField);

            newEvent.Type = se.EventType;

            newEvent.Action = se.EventTypeDescription;

            newEvent.Time = DateTimeUtil.ConvertUniversalTimeTicksToEpochTime(se.TimeInUtcTicks);

            // ParentObjectIds stays unset when the array is null or empty.
            if (se.ParentObjectIds != null)
            {
                if (se.ParentObjectIds.Length > 0)
                {
                    List<ParentObjectIdDTM> parentObjectIds = new List<ParentObjectIdDTM>();
                    foreach (long parentId in se.ParentObjectIds)
                    {
                        ParentObjectIdDTM parentSig = new ParentObjectIdDTM
                        {
                            Id = parentId
                        };

                        parentObjectIds.Add(parentSig);
                    }
                    newEvent.ParentObjectIds = parentObjectIds;
                }

            }


            newEvent.Args = ConvertClrObjectArray(se.Args);

            newEvent.Context = se.Context;

            newEvent.ObjectId = se.ObjectId;

            newEvent.Stack = stackTraces;

            if (se.EventProperties != null && se.EventProperties.Count > 0)
            {
                foreach (var property in se.EventProperties)
                {
                    var newProperty = new EventPropertyDTM
                    {
                        Key = property.Key,
                        Value = property.Value
                    };
                    // Properties is appended to, not assigned, so EventDTM must supply the list.
                    newEvent.Properties.Add(newProperty);
                }
            }

            // An event source is added only for events whose type is the enum default and that
            // have a known origin type or a non-empty origin name.
            if (se.EventType == default(SensorEventType) &&
                (se.InputOriginSourceType != InputOriginSourceType.UNKNOWN || !string.IsNullOrEmpty(se.InputOriginSourceName)))
            {
                newEvent.EventSources = new List<EventSourceDTM>()
                {
                    new EventSourceDTM(se.InputOriginSourceType, se.InputOriginSourceName)
                };
            }

            // This must run after Ret, Object and Args are set, because FixTagRangesForObject
            // reads their converted values.
            PopulateTaintRanges(newEvent, se, eventDetail);

            return newEvent;
        }

        private static void PopulateTaintRanges(EventDTM newEvent, AssessEvent sensorEvent, AssessEventDetail eventDetail)
        {
            TagRanges tagRanges = sensorEvent.TagRanges;
            // With no tag ranges, TaintRanges is left as EventDTM initialised it.
            if (tagRanges == null || tagRanges.TagRangeList == null || tagRanges.TagRangeList.Count == 0)
            {
                return;
            }
            List<EventTaintRangeDTM> taintRanges = new List<EventTaintRangeDTM>();
            if (eventDetail != AssessEventDetail.Full)
            {
                FixTagRangesForObject(sensorEvent.TargetDescription, newEvent, taintRanges);
            }
            // Falls back to the recorded ranges when the detail level is Full or the target is not
            // a StringBuilder or char array.
            if (taintRanges.Count == 0)
            {
                PopulateTaintRanges(tagRanges, taintRanges);
            }
            if (taintRanges.Count > 0)
            {
                newEvent.TaintRanges = taintRanges;
            }
        }

        private static void PopulateTaintRanges(TagRanges tagRanges, List<EventTaintRangeDTM> taintRanges)
        {
            List<TagRange> list = tagRanges.TagRangeList;
            // Entries whose Start and Stop are both -1 are dropped; groups keep the order in which
            // each tag first appears.
            var groups = from t in list
                         where t.Start != -1 || t.Stop != -1
                         group t by t.Tag;

            foreach (var group in groups)
            {
                EventTag tag = group.Key;
                // Stop is stored inclusive and written exclusive; for example, ranges (0,4) and
                // (7,9) under one tag give "0:5,7:10".
                var ranges = string.Join(",", group.Select(t => string.Format("{0}:{1}", t.Start, t.Stop + 1)).ToArray());

                taintRanges.Add(new EventTaintRangeDTM()
                {
                    Tag = tag,
                    Range = ranges
                });
            }
        }

        private static void FixTagRangesForObject(string target, EventDTM newEvent, List<EventTaintRangeDTM> taintRanges)
        {
            if (string.IsNullOrEmpty(target))
            {
                return;
            }
            string objectValue = GetTargetObjectValue(target, newEvent);
            if (string.IsNullOrEmpty(objectValue))
            {
                return;
            }
            // The range spans the whole converted string, including any "@hash" suffix; for
            // example, "System.Char[]@12" gives "0:16".
            if (objectValue.StartsWith("System.Text.StringBuilder@")
                || objectValue.StartsWith("System.Char[]@"))
            {
                taintRanges.Add(new EventTaintRangeDTM()
                {
                    Tag = EventTag.Untrusted,
                    Range = string.Format("0:{0}", objectValue.Length)
                });
            }
        }

        private static string GetTargetObjectValue(string target, EventDTM newEvent)
        {
            // Target codes: "R" is the return value, "O" is the this object and "P" followed by a
            // number is that argument.
            if (target == "R")
            {
                return newEvent.Ret?.Value;
            }
            if (target == "O")
            {
                return newEvent.Object?.Value;
            }
            if (target == "P0")
            {
                return newEvent.Args?.Count > 0 ? newEvent.Args[0]?.Value : null;
            }
            if (target == "P1")
            {
                return newEvent.Args?.Count > 1 ? newEvent.Args[1]?.Value : null;
            }
            // P<number>
            if (newEvent.Args != null && target.StartsWith("P") && target.Length > 1 && 
                int.TryParse(target.Substring(1), out var index) && 
                index < newEvent.Args.Count)
            {
                return newEvent.Args[index]?.Value;
            }
            // Unrecognised codes and indexes beyond the argument count give null, which leaves the
            // ranges unchanged.
            return null;
        }

        private static List<ObjectDTM> ConvertClrObjectArray(SensorClrObject[] args)
        {
            if (args == null || args.Length == 0)
            {
                return null;
            }

            // Null elements become the shared EmptyObject instance, so the list keeps the original
            // argument positions.
            return args.Select(ConvertToObjectDTM).ToList();
        }

        private static ObjectDTM ConvertToObjectDTM(SensorClrObject o)
        {
            if (o == null)
            {
                // EmptyObject is a single static instance shared by every event, so changing its
                // fields would affect all of them.
                return EmptyObject;
            }

            return new ObjectDTM()
            {
                Tracked = o.Tracked,
                Hash = o.HashCode,
                Value = GetConvertedValue(o.Value, o.HashCode, o.NeedsHashCodeAppended)
            };
        }

        private static string GetConvertedValue(string value, int hashCode, bool needsHashCodeAppended)
        {
            // A null or empty value becomes an empty string, and no hash is appended even when one
            // is requested.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Embedded NUL characters are removed before the hash suffix is added.
            value = value.Replace(NullChar, string.Empty);

            if (needsHashCodeAppended)
            {
                return value + _at + hashCode;
            }

            return value;
        }

        private static readonly ObjectDTM EmptyObject = new ObjectDTM();

        /// <summary>
        /// A one-character string holding U+0000, used by GetConvertedValue to strip NULs.
        /// </summary>
        private static readonly string NullChar = char.MinValue.ToString();
    }
}
