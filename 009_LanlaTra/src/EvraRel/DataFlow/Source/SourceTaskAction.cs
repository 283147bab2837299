namespace EvraRel.DataFlow.Source
{
    using DalteNo.Policy;
    using DalteNo.Utilities;
    using LanlaTra;
    using LanlaTra.DataFlow;
    using LanlaTra.Model;
    using LanlaTra.Model.EventCapture;
    using LanlaTra.Model.Trace;
    using System;
    using System.IO;
    using System.Threading.Tasks;

    /// <summary>
    /// Turns the finished result of the HttpContent ReadAs*Async Tasks into a tainted source.
    /// </summary>
    public class SourceTaskAction : IDataFlowAction
    {
        public SourceRule Rule { get; protected set; }

        private bool _stackblacklistStartsWithSystemNetHttpClient;

        public SourceTaskAction(SourceRule rule)
        {
            Rule = rule;
            // Only these three HttpContent signatures get the HttpClient stack exclusion applied
            // in AddSourceForReturnObject.
            if (Rule.MethodSignature == "System.Threading.Tasks.Task<System.IO.Stream> System.Net.Http.HttpContent.ReadAsStreamAsync()" ||
                Rule.MethodSignature == "System.Threading.Tasks.Task<System.String> System.Net.Http.HttpContent.ReadAsStringAsync()" ||
                Rule.MethodSignature == "System.Threading.Tasks.Task<System.Byte[]> System.Net.Http.HttpContent.ReadAsByteArrayAsync()")
            {
                _stackblacklistStartsWithSystemNetHttpClient = true;
            }
        }

        /// <summary>
        /// Executes the source rule on the completed result of the returned task and upon successful evaluation will add a TagRange and SourceTrace
        /// </summary>
        /// <param name="context">The data flow context holding the returned task and the stack trace</param>
        public void Execute(ref DataFlowContext context)
        {
            if (context.ReturnObject == null) return;
            Logging.LogVerbose("SourceTaskAction execute for method:{0}", Rule.MethodSignature);
            // Only Task<Stream>, Task<String> and Task<Byte[]> are handled; any other type of
            // return object is ignored.
            var returnAsTask = context.ReturnObject as Task<Stream>;
            if (returnAsTask != null)
            {
                // Tasks that are still running, faulted or cancelled are skipped, because reading
                // Result would block or throw.
                if (returnAsTask.IsCompleted && returnAsTask.Status == TaskStatus.RanToCompletion)
                {
                    AddSourceForReturnObject(ref context, (object)returnAsTask.Result);
                }
                return;
            }
            var returnAsStringTask = context.ReturnObject as Task<String>;
            if (returnAsStringTask != null)
            {
                if (returnAsStringTask.IsCompleted && returnAsStringTask.Status == TaskStatus.RanToCompletion)
                {
                    AddSourceForReturnObject(ref context, (object)returnAsStringTask.Result);
                }
                return;
            }
            var returnAsByteArrayTask = context.ReturnObject as Task<Byte[]>;
            if (returnAsByteArrayTask != null)
            {
                if (returnAsByteArrayTask.IsCompleted && returnAsByteArrayTask.Status == TaskStatus.RanToCompletion)
                {
                    AddSourceForReturnObject(ref context, (object)returnAsByteArrayTask.Result);
                }
                return;
            }
        }
        private void AddSourceForReturnObject(ref DataFlowContext context, Object sourceObject)
        {
            AssessTrace trace;
            //see if there is an existing trace and dont create a new one if there is (will handle a case like asp.net mvc only calls action on first call, musicstore.getbrowsebyGenre and getbrowsebyArtist will call since it returns the stream)
            if (EventControllerCommon._traceMap.TryGetValue(sourceObject, out trace))
            {
                return;
            }
            TagRanges sourceTagRange;
            MethodSnapshot snapshot;
            AssessEvent sourceTrace;

            if (_stackblacklistStartsWithSystemNetHttpClient)
            {
                // Content read through HttpClient is left untagged: any stack frame inside
                // System.Net.Http.HttpClient stops the method.
                for (int xx = 0; xx < context.StackTrace.Length; xx++)
                {
                    if (context.StackTrace[xx].StartsWith("System.Net.Http.HttpClient.", System.StringComparison.Ordinal))
                    {
                        return;
                    }
                }
            }
            //HttpContent is just a container for the content - just want tagrange on the underlying string/bytearray/stream or object that is returned in the case of formreader.readform
            //Can get a tagrange inconsistency if we have already tagged the underlying string/bytearray/stream
            //This is an exception to the rule that we only tag on non string sources
            sourceTagRange = CreateTagRangesForSource(sourceObject);

            // The tag ranges are built before this check, but they are discarded when the
            // blacklist matches.
            if (Rule.StackBlacklist.Matches(context.StackTrace))
            {
                return;
            }
            //need to update context return object here since it is used in snapshot creation and it is not actionable at that point
            context.ReturnObject = sourceObject;
            snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, Rule.SigInfo, true);
            sourceTrace = AssessEventFactory.CreateForSource(Rule, snapshot);

            if (Rule.Operation != DalteNo.Policy.Dataflow.OperationType.Undefined)
            {
                sourceTrace.AddOperationProperty(this.Rule.Operation);
            }

            SourceTraceHelper.AddSourceTrace(sourceObject, sourceTrace, sourceTagRange);
        }

        //tag string for string parameter otherwise tag entire thing
        private TagRanges CreateTagRangesForSource(object sourceObject)
        {
            var tagRanges = new TagRanges();
            var stringParameter = sourceObject as string;
            if (stringParameter != null)
            {
                // The range runs from 0 to Length-1, so an empty string yields a range ending at
                // -1.
                tagRanges.AddTagRange(0, stringParameter.Length - 1, "UNTRUSTED");
                for (int i = 0; i < Rule.Tags.Length; i++)
                {
                    tagRanges.AddTagRange(0, stringParameter.Length - 1, Rule.Tags[i]);
                }
            }
            else
            {
                // Non-string results are tagged as a whole, with no character positions.
                tagRanges.TagRangeList.Add(TagRangeHelper.GetTaintedTagRangeForNonObjectSource());
                for (int i = 0; i < Rule.Tags.Length; i++)
                {
                    tagRanges.TagRangeList.Add(TagRangeHelper.GetTagRangeForNonStringSource(Rule.Tags[i]));
                }
            }
            return tagRanges;
        }
    }
}
