/*
 * Picks the trace creator for a propagator rule by checking in a fixed order: the rule's tag
 * command first, then an exact method signature, then StringBuilder Replace, Remove or Clear by
 * class and method name, and finally the return type. Because the command switch runs first, a
 * StringBuilder Replace rule with the SB_REPLACE command gets the replace creator, not the
 * remove-untagged one. Shared dependencies captured in the constructor are passed on to each
 * creator.
 */
using DalteNo.Configurations;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Platform;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public class TraceCreatorFactory : ITraceCreatorFactory
    {
        private readonly string _appVirtualPath;
        private readonly IAssessContext _assessContext;
        private readonly IConfiguration _config;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly PropagationTraceBuilder _traceBuilder;
        private readonly TagCommandFactory _tagCommandFactory;
        
        public TraceCreatorFactory(IAssessContext assessContext, IConfiguration config, ISnapshotCreator snapshotCreator,
                                   IStackTraceCache stackTraceCache, PropagationTraceBuilder traceBuilder, TagCommandFactory tagCommandFactory,
                                   ISensorsEnvironment sensorsEnvironment)
        {
            var appInfo = sensorsEnvironment.AppInfo;
            // Without application info the virtual path is an empty string, and that is what the
            // URI creator receives.
            _appVirtualPath = appInfo == null ? string.Empty : appInfo.VirtualPath;
            _assessContext = assessContext;
            _traceBuilder = traceBuilder;
            _snapshotCreator = snapshotCreator;
            _config = config;
            _tagCommandFactory = tagCommandFactory;
            _stackTraceCache = stackTraceCache;
        }

        /// <summary>
        /// Each call builds a new creator instance; nothing is cached between rules.
        /// </summary>
        public ITraceCreator Create(PropagatorRule rule)
        {
            // The tag command is built for every rule before dispatch, whichever creator is chosen
            // afterwards.
            var tagCommand = _tagCommandFactory.Create(rule);

            // First look at the trace command
            switch(rule.Command)
            {
                case TagCommand.SB_REPLACE:
                    return new StringBuilderReplaceTraceCreator(rule, tagCommand, _assessContext, _config, _snapshotCreator);

                case TagCommand.SB_SET_LENGTH:
                    return new StringBuilderSetLengthTraceCreator(rule, tagCommand, _assessContext, _config, _snapshotCreator);

                case TagCommand.STRING_SPLIT:
                    return new StringSplitTraceCreator(rule, _assessContext, _config, _snapshotCreator, _stackTraceCache);

            }
            // We have some custom code for these
            switch (rule.MethodSignature)
            {
                case "void System.Collections.Specialized.NameValueCollection.Add(System.Collections.Specialized.NameValueCollection)":
                    return new NvcCopyNvcTraceCreator(rule, tagCommand, _traceBuilder);

                case "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)":
                    return new NvcGetByStringIndexTraceCreator(rule, tagCommand, _traceBuilder, _assessContext);

                case "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)":
                    return new NVCGetByIntIndexTraceCreator(rule, tagCommand, _traceBuilder, _assessContext);

                // All four Uri string getters share one creator, which hands the rule's method
                // signature to its tag-range helper.
                case "System.String System.Uri.get_AbsoluteUri()":
                case "System.String System.Uri.get_OriginalString()":
                case "System.String System.Uri.ToString()":
                case "System.String System.Uri.get_PathAndQuery()":
                    return new UriStringTraceCreator(rule, _assessContext, _config, _snapshotCreator, _appVirtualPath, tagCommand, _traceBuilder);

                case "System.Web.HttpCookie System.Web.HttpCookieCollection.Get(System.String)":
                    return new CookieValueTraceCreator(rule, tagCommand, _traceBuilder, _assessContext);
            }

            // Remove these since we are always just removing all tag ranges.
            if (rule.SigInfo.ClassType == "System.Text.StringBuilder" &&
                (rule.SigInfo.MethodName == "Replace" || rule.SigInfo.MethodName == "Remove" || rule.SigInfo.MethodName == "Clear"))
            {
                return new RemoveUntaggedTargetTraceCreator(rule, tagCommand, _traceBuilder, _assessContext);
            }

            //Check if we need to use the standard or nvc converter
            return rule.SigInfo.ReturnType == "System.String[]"
                    ? rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection"
                        ? (ITraceCreator)new StringArrayFromNvcTraceCreator(rule, _assessContext, _config, _snapshotCreator, _stackTraceCache, rule.SigInfo.ParameterTypes[0])
                        : new NormalTraceCreator(rule, tagCommand, _traceBuilder)
                    : (ITraceCreator)new NormalTraceCreator(rule, tagCommand, _traceBuilder);
        }
    }
}
