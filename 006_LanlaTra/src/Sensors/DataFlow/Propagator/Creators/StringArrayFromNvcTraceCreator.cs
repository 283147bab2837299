/*
 * For a call that returns a string array from a NameValueCollection, creates a separate trace for
 * each non-empty element that still carries tags after the rule's command. Each trace is
 * registered through AddTraceForMultipleTargetPropagator, keyed by the element. Snapshots of this
 * object and the arguments are built once and shared by every element's event, while each element
 * gets its own return-object snapshot. Each event inherits the origin type of the previous top
 * event. The origin name is either the string key or the key found at the integer index, depending
 * on the index type given to the constructor.
 */
using System;
using System.Text.RegularExpressions;
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
    public class StringArrayFromNvcTraceCreator : BaseTraceCreator
    {
        private readonly bool _isStringIndex;
        private readonly bool _isIntIndex;

        /// <summary>
        /// Only "System.String" or "System.Int32" set a flag. Any other type leaves both flags
        /// false, and origin names stay null.
        /// </summary>
        public StringArrayFromNvcTraceCreator(IConfig config, string indexType) : base(config)
        {
            _isStringIndex = indexType == "System.String";
            _isIntIndex = indexType == "System.Int32";
        }

        public override bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking, DataFlowRule rule, object target, IAssessContext assessContext)
        {
            bool success = false;
            AssessEvent previous = tracking.PreviousTraces[0].TopEvent;
            // When the origin is a RequestDocument, elements made up only of digits are skipped.
            // For example, "42" is skipped but "a1" is kept.
            bool previousIsSearchable = previous.InputOriginSourceType == InputOriginSourceType.RequestDocument;
            SensorClrObject sensorClrObject = SnapshotCreator.Instance.CreateObject(context.ThisObject, rule.SigInfo.ClassType, false);
            sensorClrObject.Tracked = true;
            SensorClrObject[] args = SnapshotCreator.Instance.CreateArgs(context.ParamArray, rule.SigInfo.ParameterTypes, false);

            foreach (string name in target as string[])
            {
                if (string.IsNullOrEmpty(name) || previousIsSearchable && IsNumber.IsMatch(name))
                {
                    continue;
                }

                // The element is passed as the return value, with no original, so tags are
                // computed separately for each element.
                TagRanges rangeTags = LanlaTra.Sensors.Model.TagCommands.Propagation.PropagatorCommand(rule.Command, assessContext.TraceMap, previous.TagRanges,
                    context.ThisObject, context.ParamArray, name, null);

                if (!rangeTags.HasTags())
                {
                    continue;
                }

                SensorClrObject returnObject = SnapshotCreator.Instance.CreateObject(name, null, false);
                returnObject.Tracked = true;
                // The shared this-object and argument snapshots are reused. Only the return object
                // and the call's time and optional stack trace vary per event.
                MethodSnapshot snapshot = new MethodSnapshot(sensorClrObject, args, returnObject, context.TimeUtcTicks, _shouldCaptureStackTraces ? context.StackTrace : null);
                AssessEvent newEvent = AssessEventFactory.CreateForPropagator(rule, snapshot, rangeTags, tracking.PreviousTraces, assessContext);
                newEvent.InputOriginSourceType = previous.InputOriginSourceType;
                string originName = null;
                // At most one flag can be true, so at most one of these branches runs.
                if (_isStringIndex && !_isIntIndex)
                {
                    originName = context.ParamArray[0] as string;
                }
                else if (_isIntIndex && !_isStringIndex)
                {
                    int index = System.Convert.ToInt32(context.ParamArray[0]);
                    // This resolves the key at the given position and requires the this object to
                    // be a NameValueCollection.
                    originName = ((System.Collections.Specialized.NameValueCollection)context.ThisObject).Keys[index];
                }
                newEvent.InputOriginSourceName = originName;
                // This is an exact-match Referer test. Request-origin elements from any other key
                // lose their CROSS_SITE tags.
                if (previous.InputOriginSourceType == InputOriginSourceType.Request && originName != "Referer")
                {
                    newEvent.TagRanges.TagRangeList.RemoveAll(range => range.Tag == "CROSS_SITE");
                }
                AssessTrace propagatorTrace = new AssessTrace(tracking.PreviousTraces, newEvent);
                tracking.AddTraceForMultipleTargetPropagator(name, propagatorTrace);
                success = true;
            }
            // True if at least one element produced a trace. A false result means no element kept
            // tags.
            return success;
        }

        /// <summary>
        /// Anchored at both ends, so it matches only whole strings of one or more ASCII digits.
        /// </summary>
        private static readonly Regex IsNumber = new Regex("^[0-9]+$", RegexOptions.Compiled);
    }
}
