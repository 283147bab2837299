/*
 * Turns captured AssessEvents into EventDTM messages for a finding. Convert reads the event detail
 * level from configuration and caches it, then ConvertEvent copies descriptions, signature, stack
 * frames, receiver, return value, arguments, parent ids, properties and, for source events, the
 * input origin. PopulateTaintRanges runs last, because it reads the already converted return,
 * receiver and argument values to decide the taint ranges. The cached detail level is static, so
 * it is shared by all instances and read from whichever configuration is asked first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.Reporting.Conversion
{
    public class EventConverter
    {
        private readonly Common.Configurations.IConfiguration _config;
        private const string _at = "@";
        private static readonly ObjectDTM _emptyObject = new ObjectDTM();
        /// <summary>
        /// INVALID means the level has not been read yet. A configured value that itself parses to
        /// INVALID leaves the cache unset, so the configuration is read again on the next call.
        /// </summary>
        private static AssessEventDetail _assessEventDetail = AssessEventDetail.INVALID;
        /// <summary>
        /// A one-character string holding '\0'. GetConvertedValue removes every occurrence of it
        /// from object values.
        /// </summary>
        private static readonly string _nullChar = new string(new char[1]);
        public EventConverter(Common.Configurations.IConfiguration config)
        {
            _config = config;
        }

        public List<EventDTM> Convert(List<AssessEvent> sensorEvents)
        {
            // Returns null, not an empty list, when there is nothing to convert.
            if (sensorEvents == null || sensorEvents.Count == 0)
            {
                return null;
            }

            List<EventDTM> events = new List<EventDTM>();

            //decide how detailed to get
            AssessEventDetail assessEventDetail = GetAssessEventDetail();

            foreach (var se in sensorEvents)
            {
                events.Add(ConvertEvent(se, assessEventDetail));
            }

            return events;
        }

        private AssessEventDetail GetAssessEventDetail()
        {
            if (_assessEventDetail != AssessEventDetail.INVALID)
            {
                return _assessEventDetail;
            }

            //it's the first time we've gotten the setting, so we have to get it from the config
            var eventDetailValue = "";
            // Parsing ignores case. A missing or unparsable value is logged and replaced by
            // METHOD_NAME, and that default is cached, so the error is logged only once.
            try
            {
                eventDetailValue = _config.GetStringValue("assess.event_detail");
                _assessEventDetail = (AssessEventDetail)Enum.Parse(typeof(AssessEventDetail), eventDetailValue, true);
                return _assessEventDetail;
            }
            catch
            {
                Logging.LogError(() => "Unable to parse AssessEventDetail from the config in GetAssessEventDetail. Bad value: " + eventDetailValue);
            }

            //default
            _assessEventDetail = AssessEventDetail.METHOD_NAME;
            return _assessEventDetail;
        }

        public EventDTM ConvertEvent(AssessEvent se, AssessEventDetail eventDetail)
        {
            AssessEvent convertedSe = se;

            EventDTM newEvent;
            // Dependency events carry only a source description and no target.
            if (se.EventType == Common.Policy.SensorEventType.DEPENDENCY)
            {
                newEvent = new EventDTM
                {
                    Source = convertedSe.SourceDescription
                };
            }
            else
            {
                newEvent = new EventDTM
                {
                    Source = convertedSe.SourceDescription,
                    Target = convertedSe.TargetDescription
                };
            }

            EventSignatureDTM signature = new EventSignatureDTM
            {
                Signature = se.Signature
            };
            newEvent.Signature = signature;

            var discoveredStacks = new List<StackDTM>();

            if (se.Stack != null)
            {
                foreach (var stackItem in se.Stack)
                {
                    var stack = new StackDTM()
                    {
                        Signature = stackItem
                    };
                    discoveredStacks.Add(stack);
                }
            }

            // Null receiver or return objects map to one shared empty ObjectDTM instance. Null or
            // empty argument arrays become a null list.
            newEvent.Object = ConvertToObjectDTM(se.ThisObject);
            newEvent.Ret = ConvertToObjectDTM(se.ReturnField);
            newEvent.Args = ConvertClrObjectArray(se.Args);
            newEvent.Type = se.EventType;
            newEvent.Action = se.EventTypeDescription;
            var sig = new EventSignatureDTM
            {
                Signature = se.Signature
            };
            newEvent.Signature = sig;
            newEvent.ObjectId = se.ObjectId;
            newEvent.Stack = discoveredStacks;
            newEvent.Time = DateTimeUtil.ConvertUniversalTimeTicksToEpochTime(se.TimeInUtcTicks);

            // ParentObjectIds is assigned only when ids exist; otherwise it keeps its default.
            if (se.ParentObjectIds != null && se.ParentObjectIds.Length > 0)
            {
                List<ParentObjectIdDTM> parentObjectIds = new List<ParentObjectIdDTM>();
                foreach (var parentObjectId in se.ParentObjectIds)
                {
                    ParentObjectIdDTM id = new ParentObjectIdDTM
                    {
                        Id = parentObjectId
                    };
                    parentObjectIds.Add(id);
                }

                newEvent.ParentObjectIds = parentObjectIds;
            }

            if (se.EventProperties != null && se.EventProperties.Count > 0)
            {
                foreach (KeyValuePair<string, string> entry in se.EventProperties)
                {
                    EventPropertyDTM eventProperty = new EventPropertyDTM()
                    {
                        Key = entry.Key,
                        Value = entry.Value
                    };
                    newEvent.Properties.Add(eventProperty);
                }
            }

            if (se.EventType == Common.Policy.SensorEventType.SOURCE)
            {
                // Only SOURCE events get an EventSources entry, and only when the origin type is
                // known or a source name is given.
                if (se.InputOriginSourceType != InputOriginSourceType.UNKNOWN || !String.IsNullOrEmpty(se.InputOriginSourceName))
                {
                    newEvent.EventSources = new List<EventSourceDTM>()
                    {
                        new EventSourceDTM(se.InputOriginSourceType, se.InputOriginSourceName)
                    };
                }
            }

            PopulateTaintRanges(newEvent, se, eventDetail);

            return newEvent;
        }

        /// <summary>
        /// Leaves TaintRanges unset when there are no tag ranges. Unless the detail level is
        /// EVENT_SIGNATURE, it first tries FixTagRangesForObject. When that adds its single
        /// whole-value range, the event's own tag ranges are skipped.
        /// </summary>
        private static void PopulateTaintRanges(EventDTM newEvent, AssessEvent sensorEvent, AssessEventDetail eventDetail)
        {
            TagRanges sensorTagRanges = sensorEvent.TagRanges;

            if (sensorTagRanges == null || sensorTagRanges.TagRangeList == null || sensorTagRanges.TagRangeList.Count == 0)
            {
                return;
            }

            var taintRanges = new List<EventTaintRangeDTM>();

            if (eventDetail != AssessEventDetail.EVENT_SIGNATURE)
            {
                //if we're also getting the method name tags from the object, it might be a stringbuilder, dont include it till method name suss'd out 
                FixTagRangesForObject(sensorEvent.TargetDescription, newEvent, taintRanges);
            }

            if (taintRanges.Count == 0)
            {
                PopulateTaintRanges(sensorTagRanges, taintRanges);
            }

            if (taintRanges.Count > 0)
            {
                newEvent.TaintRanges = taintRanges;
            }
        }

        private static void PopulateTaintRanges(TagRanges tagRanges, List<EventTaintRangeDTM> taintRanges)
        {
            // Entries with both Start and Stop equal to -1 are dropped. The rest are grouped by
            // tag, one DTO per tag.
            var groupedByTag = tagRanges.TagRangeList
                .Where(t => (t.Start != -1 || t.Stop != -1))
                .GroupBy(t => t.Tag);

            foreach (var grouping in groupedByTag)
            {
                string tag;
                if (grouping.Key == "UNTRUSTED")
                    tag = "UNTRUSTED";
                else
                    tag = grouping.Key;

                // Stop is inclusive, so one is added to make an exclusive end. For example,
                // UNTRUSTED ranges (0,4) and (10,12) give "0:5,10:13".
                var rangeString = string.Join(",", grouping.Select(t => string.Format("{0}:{1}", t.Start, t.Stop + 1)).ToArray());

                taintRanges.Add(new EventTaintRangeDTM
                {
                    Tag = tag,
                    Range = rangeString
                });
            }
        }

        private static void FixTagRangesForObject(string target, EventDTM newEvent, List<EventTaintRangeDTM> taintRanges)
        {
            if (String.IsNullOrEmpty(target))
            {
                return;
            }

            var targetObject = GetTargetObjectValue(target, newEvent);
            if (string.IsNullOrEmpty(targetObject))
            {
                return;
            }

            if (!targetObject.StartsWith("System.Text.StringBuilder@") && !targetObject.StartsWith("System.Char[]@")) return;

            taintRanges.Add(new EventTaintRangeDTM
            {
                Tag = "UNTRUSTED",
                Range = string.Format("0:{0}", targetObject.Length)
            });
        }

        /// <summary>
        /// "R" is the return value, "O" the receiver, and "P&lt;n&gt;" the argument at zero-based
        /// index n. "P0" and "P1" are answered by the switch, and other "P" codes are parsed.
        /// Unknown codes, or a null argument list, give null.
        /// </summary>
        private static string GetTargetObjectValue(string target, EventDTM newEvent)
        {
            switch (target)
            {
                case "R":
                return newEvent.Ret?.Value;
                case "O":
                return newEvent.Object?.Value;
                case "P0":
                return (newEvent.Args?.Count > 0) ? newEvent.Args[0]?.Value : null;
                case "P1":
                return (newEvent.Args?.Count > 1) ? newEvent.Args[1]?.Value : null;
            }

            if (newEvent.Args == null)
            {
                return null;
            }

            if (target.StartsWith("P") && target.Length > 1)
            {
                if (int.TryParse(target.Substring(1), out var index) && index < newEvent.Args.Count)
                {
                    return newEvent.Args[index]?.Value;
                }
            }
            return null;
        }

        private static List<ObjectDTM> ConvertClrObjectArray(Model.EventCapture.SensorClrObject[] args)
        {
            if (args == null || args.Length == 0)
            {
                return null;
            }

            return args.Select(ConvertToObjectDTM).ToList();
        }

        private static ObjectDTM ConvertToObjectDTM(Model.EventCapture.SensorClrObject o)
        {
            if (o == null)
            {
                return _emptyObject;
            }

            return new ObjectDTM
            {
                Tracked = o.Tracked,
                Hash = o.HashCode,
                Value = GetConvertedValue(o.Value, o.HashCode, o.NeedsHashCodeAppended)
            };
        }




        /// <summary>
        /// Null or empty becomes "". When the object needs its hash appended, value "abc" with hash
        /// 17 becomes "abc@17", which is the form FixTagRangesForObject checks for.
        /// </summary>
        private static string GetConvertedValue(string value, int hashCode, bool needsHashCodeAppended)
        {
            if (String.IsNullOrEmpty(value))
            {
                return "";
            }

            value = value.Replace(_nullChar, "");

            if (needsHashCodeAppended)
            {
                return value + _at + hashCode.ToString();
            }

            return value;
        }
    }
}
