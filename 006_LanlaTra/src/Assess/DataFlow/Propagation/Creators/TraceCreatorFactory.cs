/*
 * Picks the trace creator for each propagator rule, checking in a fixed order. It tries the tag
 * command first (StringBuilder replace, set-length, split), then exact method signatures for
 * NameValueCollection Get and Add and for the Uri string getters, then StringBuilder Replace,
 * Remove or Clear by name, then NameValueCollection methods returning String[], and finally the
 * normal creator. The first match wins, so an earlier test hides later ones for the same rule. The
 * shared services given to the constructor are handed to each new creator.
 */
using DalteNo.Policy.Dataflow;
using DalteNo.SensorsMessages;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// This is what decides which trace creator to use
    /// based on the method signature for a particular propagator.
    /// </summary>
    public class TraceCreatorFactory : ITraceCreatorFactory
    {
        private readonly string _appVirtualPath;
        private readonly IAssessContext _assessContext;
        private readonly Common.Configurations.IConfiguration _config;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly PropagationTraceBuilder _traceBuilder;
        private readonly TagCommandFactory _tagCommandFactory;

        public TraceCreatorFactory(
            AppInfo appInfo,
            IAssessContext assessContext,
            Common.Configurations.IConfiguration config,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache,
            PropagationTraceBuilder traceBuilder,
            TagCommandFactory tagCommandFactory)
        {
            // A null app info leaves the virtual path empty rather than null for the Uri creator.
            this._appVirtualPath = appInfo == null ? string.Empty : appInfo.VirtualPath;
            this._assessContext = assessContext;
            this._config = config;
            this._snapshotCreator = snapshotCreator;
            this._stackTraceCache = stackTraceCache;
            this._tagCommandFactory = tagCommandFactory;
            this._traceBuilder = traceBuilder;
        }

        public ITraceCreator Create(PropagatorRule rule)
        {
            // The tag command is built up front for every rule, even for creators that do not take
            // it, such as the split and String[] creators.
            var tagCommand = this._tagCommandFactory.Create(rule);

            switch (rule.Command)
            {
                // Command-based matches come first, so a StringBuilder.Replace rule with the
                // replace command gets this creator rather than the remove-untagged one below.
                case TagCommand.StringBuilderReplace:
                    return new StringBuilderReplaceTraceCreator(rule, tagCommand, this._assessContext, this._config, this._snapshotCreator);

                case TagCommand.StringBuilderSetLength:
                    return new StringBuilderSetLengthTraceCreator(rule, tagCommand, this._assessContext, this._config, this._snapshotCreator);

                case TagCommand.StringSplitTag:
                    return new StringSplitTraceCreator(rule, this._assessContext, this._config, this._snapshotCreator, this._stackTraceCache);
            }

            switch (rule.MethodSignature)
            {
                case "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)":
                    return new NVCGetByStringIndexTraceCreator(rule, tagCommand, this._traceBuilder, this._assessContext);

                case "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)":
                    return new NVCGetByIntIndexTraceCreator(rule, tagCommand, this._traceBuilder, this._assessContext);

                case "void System.Collections.Specialized.NameValueCollection.Add(System.Collections.Specialized.NameValueCollection)":
                    return new NvcCopyNvcTraceCreator(rule, tagCommand, this._traceBuilder);

                // All four Uri getters share one creator; the rule's signature is passed on, so
                // the helper can treat OriginalString differently.
                case "System.String System.Uri.get_AbsoluteUri()":
                case "System.String System.Uri.get_OriginalString()":
                case "System.String System.Uri.ToString()":
                case "System.String System.Uri.get_PathAndQuery()":
                    return new UriStringTraceCreator(rule, this._assessContext, this._config, this._snapshotCreator, this._appVirtualPath, tagCommand, this._traceBuilder);
            }

            if (rule.SigInfo.ClassType == "System.Text.StringBuilder")
            {
                // Reached only when the command was not StringBuilderReplace, e.g. a Replace rule
                // that carries another command.
                if (rule.SigInfo.MethodName == "Replace"
                    || rule.SigInfo.MethodName == "Remove"
                    || rule.SigInfo.MethodName == "Clear")
                {
                    return new RemoveUntaggedTargetTraceCreator(rule, tagCommand, this._traceBuilder, this._assessContext);
                }
            }

            if (rule.SigInfo.ReturnType == "System.String[]" && rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection")
            {
                // The first parameter type, e.g. "System.String" for GetValues(String), decides
                // how the creator finds the key name.
                return new StringArrayFromNvcTraceCreator(rule, this._assessContext, this._config, this._snapshotCreator, this._stackTraceCache, rule.SigInfo.ParameterTypes[0]);
            }

            // Every rule that matches none of the cases above falls back to the normal creator.
            return new NormalTraceCreator(rule, tagCommand, this._traceBuilder);
        }
    }
}
