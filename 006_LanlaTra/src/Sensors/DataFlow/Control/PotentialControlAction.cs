using System;
using DalteNo.Policy;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.TagCommands;
using LanlaTra.Utilities;
using System.Collections.Generic;
using LanlaTra.Model.Trace;

//
// Potential security controls are when we see the exact flow of calls,
// to a sanitizer or validator, we assume it does something to sanitize,
// but don't know that actually is sanitizing. We need to send these as
// other kind of trace events so the TS can do reconciliation with scanner
// results.
//
// ESAPI's sanitizers and validators accept/return strings, they are
// limited to one parameter/return nodes
//

namespace LanlaTra.Sensors.DataFlow.Control
{
	public static class PotentialControlAction
	{
		/// <summary>
		/// Records a call to a probable sanitizer or validator. Only the first string argument is
		/// treated as the controlled input.
		/// </summary>
		public static void Execute(string methodSig, ref DataFlowContext context, PotentialSecurityControlType controlType, IAssessContext assessContext, IRequestContext requestContext)
		{
			if (string.IsNullOrEmpty(methodSig))
			{
				Logging.Log(LoggingLevel.Warn, () =>
				{
					return "Potential security control received null method sig from profiler. Stack:" + Environment.StackTrace;
				});

				return;
			}

			if (context.ParamArray == null)
			{
				Logging.Log(LoggingLevel.Warn, () =>
				{
					return "Potential security control does not have parameters. Stack:" + Environment.StackTrace;
				});

				return;
			}

			string inputOriginalString = null;
			int inputOriginalStringIndex = -1;

			// Scans for the first argument that is a string. Later string arguments are ignored.
			for (var i = 0; i < context.ParamArray.Length; i++)
			{
				inputOriginalString = context.ParamArray[i] as string;

				if (inputOriginalString != null)
				{
					inputOriginalStringIndex = i;
					break;
				}
			}
			
			if (inputOriginalStringIndex == -1)
			{
				Logging.Log(LoggingLevel.Warn, () =>
				{
					return "Potential security control does not have a string parameter. Stack:" + Environment.StackTrace;
				});

				return;
			}
			
			if (string.IsNullOrEmpty(inputOriginalString))
				return;
			
			AssessTrace inputOriginalTrace;

			// Inputs that carry no trace are left alone, because there is no flow to mark.
			if (!assessContext.TraceMap.TryGetValue(inputOriginalString, out inputOriginalTrace))
				return;

			if (inputOriginalTrace == null)
				return;

			// Is the output the same as input (param0), or is the return the field to look at?
			var returnDataPointerType = DataPointerType.ReturnField;

			object outputObject = null;
			int outputObjectLen = 0;

			// A validator does not change its input, so the output is the input string itself,
			// addressed as a parameter.
			if (controlType == PotentialSecurityControlType.Validator)
			{
				outputObjectLen = inputOriginalString.Length;
				outputObject = inputOriginalString;
				returnDataPointerType = DataPointerType.Parameter;
			}
			else
			{
				// A sanitizer's output is its return value. A non-string or null return ends the
				// processing.
				string returnObjectString = context.ReturnObject as string;

				if (returnObjectString != null)
				{
					outputObject = returnObjectString;
					outputObjectLen = returnObjectString.Length;
				}
				else
				{
					Logging.LogVerbose("Potential sanitizer '{0}' method call returned null.", methodSig);
					return;
				}
			}

			var type = controlType == PotentialSecurityControlType.Validator ? 
				"POTENTIAL_VALIDATED" : "POTENTIAL_SANITIZED";

			// The tag ranges are derived from the input's latest event and sized to the output
			// length. If no tags remain, nothing is recorded.
			var outputTagRanges = LanlaTra.Model.TagCommands.Propagation.ControlTagCommand(inputOriginalTrace.TopEvent.TagRanges, outputObjectLen, type);

			if (!outputTagRanges.HasTags())
				return;

			var snapshot = SnapshotCreator.Instance.CaptureMethodCall(
				ref context, null, true, false);

			// The snapshot argument index matches the index of the string argument found above.
			snapshot.Args[inputOriginalStringIndex].Tracked = true;

			if (returnDataPointerType == DataPointerType.ReturnField)
			{
				snapshot.Return.Tracked = true;
			}

			string outputSnapMemTag = null;

			switch (returnDataPointerType)
			{
				case DataPointerType.This:
					outputSnapMemTag = "O";
					break;
				case DataPointerType.ReturnField:
					outputSnapMemTag = "R";
					break;
				case DataPointerType.Parameter:
					// For a validator, input and output point at the same parameter, for example
					// P1 and P1.
					outputSnapMemTag = "P" + inputOriginalStringIndex;
					break;
			}

			var snapMemberTagInput = "P" + inputOriginalStringIndex;

			var inputToCopyEvent = inputOriginalTrace.TopEvent;

			var controlEvent = AssessEventFactory.CreateCustomEvent(snapshot, new List<AssessTrace>(){inputOriginalTrace},
					methodSig, SensorEventType.CUSTOM_EVENT, "TAG", snapMemberTagInput, outputSnapMemTag, assessContext);

			controlEvent.TagRanges = outputTagRanges;

			// The sanitizer output gets its own trace that chains to the input trace. The input
			// trace stays as it is.
			if (controlType == PotentialSecurityControlType.Sanitizer)
			{
				// If the return object was a string literal, it will be interned
				// it also won't be new, if so, create a new trace instead of clobbering
				// the old one
				var returnTrace = new AssessTrace(inputOriginalTrace, controlEvent);
				
				PropagationHelper.AddOrReplaceNewTrace(assessContext.TraceMap, outputObject, returnTrace);
				returnTrace.LogTrace();
			}
			else
			{
				// Append the potential control action to the trace events of the original string
				inputOriginalTrace.Events.Add(controlEvent);
				inputOriginalTrace.LogTrace();
			}


			// Let receiving TS know of possible security control usage

			var requestActivity = requestContext.Current?.Activity;

			// The server is notified only when a current request activity exists.
			if (requestActivity != null)
			{
				var p = new PossibleSecurityControlDTM
				{
					Signature = methodSig,
					ControlType = controlType,
					ParameterIndex = inputOriginalStringIndex,
				};

				requestActivity.AddPotentialSecurityControl(p);
			}
		}
	}
}
