/*
 * Selects the trace creator for a propagator rule, which decides how tags move from a hooked
 * call's inputs to its result. Checks run in a fixed order: the StringBuilder replace, set-length
 * and string split commands first, then exact signatures for NameValueCollection getters and copy
 * and for several Uri string getters, then StringBuilder Replace, Remove and Clear, then
 * NameValueCollection methods returning string arrays, and finally the general creator. The first
 * match wins, so a rule meeting several checks gets the earlier creator. Dependencies passed in at
 * construction are shared by every creator produced.
 */
using DalteNo.Configurations;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.SensorsMessages;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
	public class TraceCreatorFactory : ITraceCreatorFactory
	{
		private readonly string applicationPath;
		private readonly IAssessContext assessContext;
		private readonly IConfiguration configuration;
		private readonly ISnapshotCreator snapshotCreator;
		private readonly IStackTraceCache stackTraceCache;
		private readonly PropagationTraceBuilder traceBuilder;
		private readonly TagCommandFactory tagCommandFactory;

		public TraceCreatorFactory(AppInfo appInfo, IAssessContext assessContext, DalteNo.Configurations.IConfiguration config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache, PropagationTraceBuilder traceBuilder, TagCommandFactory tagCommandFactory)
		{
			// Missing app info leaves an empty path, which the Uri creators receive as their
			// application path.
			this.applicationPath = appInfo == null ? string.Empty : appInfo.VirtualPath;
			this.assessContext = assessContext;
			this.configuration = config;
			this.snapshotCreator = snapshotCreator;
			this.stackTraceCache = stackTraceCache;
			this.tagCommandFactory = tagCommandFactory;
			this.traceBuilder = traceBuilder;
		}

		public ITraceCreator Create(PropagatorRule rule)
		{
			// The tag command is built before dispatch and handed to whichever creator takes one.
			ITagCommand tagCommand = this.tagCommandFactory.Create(rule);
			// Checked ahead of the class and method test below, so a StringBuilder Replace rule
			// carrying this command gets the dedicated replace creator instead of the
			// untagged-target remover.
			if (rule.Command == TagCommand.SB_REPLACE)
			{
				return new StringBuilderReplaceTraceCreator(rule, tagCommand, this.assessContext, this.configuration, this.snapshotCreator);
			}

			switch (rule.Command)
			{
				case TagCommand.SB_SET_LENGTH: return new StringBuilderSetLengthTraceCreator(rule, tagCommand, assessContext, configuration, this.snapshotCreator);
				// Split takes no tag command; it derives each piece's tags itself.
				case TagCommand.STRING_SPLIT: return new StringSplitTraceCreator(rule, this.assessContext, this.configuration, this.snapshotCreator, this.stackTraceCache);
			}

			switch (rule.MethodSignature)
			{
				case "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)": return new NVCGetByStringIndexTraceCreator(rule, tagCommand, this.traceBuilder, assessContext);
				case "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)": return new NVCGetByIntIndexTraceCreator(rule, tagCommand, this.traceBuilder, this.assessContext);
				case "void System.Collections.Specialized.NameValueCollection.Add(System.Collections.Specialized.NameValueCollection)": return new NvcCopyNvcTraceCreator(rule, tagCommand, this.traceBuilder);
				// All four Uri string getters share one creator, which receives the exact
				// signature through the rule.
				case "System.String System.Uri.get_AbsoluteUri()": return new UriStringTraceCreator(rule, this.assessContext, this.configuration, this.snapshotCreator, applicationPath, tagCommand, this.traceBuilder);
				case "System.String System.Uri.get_OriginalString()": return new UriStringTraceCreator(rule, this.assessContext, this.configuration, this.snapshotCreator, applicationPath, tagCommand, this.traceBuilder);
				case "System.String System.Uri.ToString()": return new UriStringTraceCreator(rule, this.assessContext, this.configuration, this.snapshotCreator, applicationPath, tagCommand, this.traceBuilder);
				case "System.String System.Uri.get_PathAndQuery()": return new UriStringTraceCreator(rule, this.assessContext, this.configuration, this.snapshotCreator, applicationPath, tagCommand, this.traceBuilder);
			}

			if (rule.SigInfo.ClassType == "System.Text.StringBuilder" &&
			    (rule.SigInfo.MethodName == "Replace" || rule.SigInfo.MethodName == "Remove" || rule.SigInfo.MethodName == "Clear"))
			{
				// Reached only by StringBuilder rules not caught by the command checks above.
				return new RemoveUntaggedTargetTraceCreator(rule, tagCommand, this.traceBuilder, assessContext);
			}

			if (rule.SigInfo.ReturnType == "System.String[]" && rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection")
			{
				// Passes the first parameter type, so rules reaching here are expected to have at
				// least one parameter.
				return new StringArrayFromNvcTraceCreator(rule, this.assessContext, this.configuration, this.snapshotCreator, this.stackTraceCache, rule.SigInfo.ParameterTypes[0]);
			}
			// Everything unmatched uses the general creator with the shared trace builder.
			return new NormalTraceCreator(rule, tagCommand, traceBuilder);
		}
	}
}
