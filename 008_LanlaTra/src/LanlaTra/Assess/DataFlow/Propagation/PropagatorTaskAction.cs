/*
 * Builds propagator actions for async methods, where the tainted value is only available once the
 * returned Task has finished. CreatePropagatorTaskAction matches the rule's return type text and
 * target kind to one of the selector methods below. It then wires that selector into a
 * PropagatorAction with a fixed pipeline: null-target and event-limit checks, normal lookup and
 * creation, an update that is never vetoed, and a single-target trace map updater. At call time
 * each selector reads the DataFlowContext and returns null when there is nothing to propagate.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.TagCommands;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using NLog;

namespace LanlaTra.Assess.DataFlow.Propagation
{
	public static class PropagatorTaskAction
	{
		private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("PropagatorTaskAction");

		/// <summary>
		/// ReturnType is compared by exact string equality, so a rule only matches if its text is
		/// spelled the same. Any pair not listed, such as Task&lt;System.String&gt; with a
		/// parameter target, reaches the else branch and the caller gets null.
		/// </summary>
		public static IDataFlowAction CreatePropagatorTaskAction(PropagatorRule propagatorRule, IAssessContext assessContext, IPropagationTraceBuilder traceBuilder, DalteNo.Configurations.IConfiguration config)
		{
			SelectTargetDelegate selectTargetDelegate;
			if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.String>" && propagatorRule.Target.Type == DataPointerType.Return)
			{
				selectTargetDelegate = new SelectTargetDelegate(TaskStringSelectTarget);
			}
			else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Byte[]>" && propagatorRule.Target.Type == DataPointerType.Return)
			{
				selectTargetDelegate = new SelectTargetDelegate(TaskByteArraySelectTarget);
			}
			else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.IO.Stream>" && propagatorRule.Target.Type == DataPointerType.Return)
			{
				selectTargetDelegate = new SelectTargetDelegate(TaskStreamSelectTarget);
			}
			else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Int32>" && propagatorRule.Target.Type == DataPointerType.Parameter && propagatorRule.Target.ParameterIndex == 0)
			{
				selectTargetDelegate = new SelectTargetDelegate(TaskSelectTargetFirstParameter);
			}
			else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task" && propagatorRule.Target.Type == DataPointerType.Parameter && propagatorRule.Target.ParameterIndex == 0)
			{
				selectTargetDelegate = new SelectTargetDelegate(TaskSelectTargetFirstParameter);
			}
			else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task" && propagatorRule.Target.Type == DataPointerType.This)
			{
				selectTargetDelegate = new SelectTargetDelegate(TaskSelectTargetThisObject);
			}
			else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Collections.Specialized.NameValueCollection>" && propagatorRule.Target.Type == DataPointerType.Return)
			{
				selectTargetDelegate = new SelectTargetDelegate(TaskNameValueCollectionSelectTarget);
			}
			else if (propagatorRule.SigInfo.ReturnType == "System.Threading.Tasks.Task<System.Object>" && propagatorRule.Target.Type == DataPointerType.Return)
			{
				selectTargetDelegate = new SelectTargetDelegate(TaskNameObjectSelectTarget);
			}
			else
			{
				// The exception is thrown and caught on the spot, so the warning is logged with an
				// exception attached and nothing escapes to the caller.
				try
				{
					throw new UnhandledPropagatorTaskException("Unexpected Task type for: " + propagatorRule.ActionId);
				}
				catch (UnhandledPropagatorTaskException ex)
				{
					string text = "CreatePropagatorTaskAction called for unsupported return type: " + propagatorRule.SigInfo.ReturnType + ", signature: " + propagatorRule.MethodSignature;
					Logger.Warn(ex, text);
				}
				return null;
			}
			var tagCommandFactory = new TagCommandFactory(assessContext);
			ITagCommand traceTagCommand = tagCommandFactory.Create(propagatorRule);
			// The composite holds two checks in this order: the null-target check, then the
			// propagation event limit taken from config.
			IBeforeTraceLookupCondition before = new CompositeBeforeTraceLookupCondition(new List<IBeforeTraceLookupCondition>
			{
				new IgnoreNullTargetCondition(),
				new PropagationEventLimitLookupCondition(config, assessContext)
			});
			ITraceLookup lookup = new NormalTraceLookup(assessContext);
			IPropagatorTraceMapUpdater propagatorTraceMapUpdater = new SinglePropagatorTraceMapUpdater(assessContext);
			IBeforeCreateTraceCondition before2 = new EventLimitReached();
			ITraceCreator creator = new NormalTraceCreator(propagatorRule, traceTagCommand, traceBuilder);
			// Updates are never vetoed here; the single-target updater then adds a trace only if
			// the target has none yet.
			ITraceUpdatePrecondition updatePrecondition = new AlwaysUpdatePrecondition();
			return new PropagatorAction(propagatorRule, selectTargetDelegate, before, lookup, before2, creator, updatePrecondition, propagatorTraceMapUpdater, assessContext);
		}

		/// <summary>
		/// Succeeds only for a Task&lt;T&gt; that ran to completion; faulted, cancelled or
		/// still-running tasks, and objects of other types, give default(T) and false. Because the
		/// task is already complete, reading Result here does not block.
		/// </summary>
		private static bool TryResolveTask<T>(object taskObj, out T result)
		{
			if (taskObj is Task<T> task && task.IsCompleted && task.Status == TaskStatus.RanToCompletion)
			{
				result = task.Result;
				return true;
			}
			result = default(T);
			return false;
		}

		/// <summary>
		/// On success, ReturnObject in the context is swapped from the task to its string, so later
		/// steps see the unwrapped value. Null and empty strings count as nothing to propagate.
		/// </summary>
		private static object TaskStringSelectTarget(ref DataFlowContext context)
		{
			if (TryResolveTask<string>(context.ReturnObject, out string result) && !string.IsNullOrEmpty(result))
			{
				context.ReturnObject = result;
				return context.ReturnObject;
			}
			return null;
		}

		private static object TaskByteArraySelectTarget(ref DataFlowContext context)
		{
			if (TryResolveTask<byte[]>(context.ReturnObject, out byte[] result) && result != null && result.Length != 0)
			{
				context.ReturnObject = result;
				return context.ReturnObject;
			}
			return null;
		}

		private static object TaskStreamSelectTarget(ref DataFlowContext context)
		{
			if (TryResolveTask<Stream>(context.ReturnObject, out Stream result) && result != null)
			{
				context.ReturnObject = result;
				return context.ReturnObject;
			}
			return null;
		}

		/// <summary>
		/// The task only signals completion here. ParamArray[0] is read without a check, so the
		/// rule must be on a method with at least one parameter.
		/// </summary>
		private static object TaskSelectTargetFirstParameter(ref DataFlowContext context)
		{
			if (context.ReturnObject is Task task && task.IsCompleted && task.Status == TaskStatus.RanToCompletion)
			{
				return context.ParamArray[0];
			}
			return null;
		}

		/// <summary>
		/// ReturnObject stays as the task, and the receiver becomes the target.
		/// </summary>
		private static object TaskSelectTargetThisObject(ref DataFlowContext context)
		{
			if (context.ReturnObject is Task task && task.IsCompleted && task.Status == TaskStatus.RanToCompletion)
			{
				return context.ThisObject;
			}
			return null;
		}

		private static object TaskNameValueCollectionSelectTarget(ref DataFlowContext context)
		{
			if (TryResolveTask<NameValueCollection>(context.ReturnObject, out NameValueCollection result) && result != null)
			{
				context.ReturnObject = result;
				return context.ReturnObject;
			}
			return null;
		}

		/// <summary>
		/// Only a task typed exactly as Task&lt;object&gt; matches. For example, a
		/// Task&lt;string&gt; is not a Task&lt;object&gt;, so it yields null here.
		/// </summary>
		private static object TaskNameObjectSelectTarget(ref DataFlowContext context)
		{
			if (TryResolveTask<object>(context.ReturnObject, out object result) && result != null)
			{
				context.ReturnObject = result;
				return context.ReturnObject;
			}
			return null;
		}
	}

	/// <summary>
	/// Thrown and caught inside CreatePropagatorTaskAction to carry the unsupported-type warning;
	/// each constructor only forwards to Exception.
	/// </summary>
	[Serializable]
	public class UnhandledPropagatorTaskException : Exception
	{
		public UnhandledPropagatorTaskException()
		{
		}

		public UnhandledPropagatorTaskException(string message) : base(message)
		{
		}

		public UnhandledPropagatorTaskException(string message, Exception inner) : base(message, inner)
		{
		}

		protected UnhandledPropagatorTaskException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
