/*
 * Turns the this object, arguments and return value of an intercepted method call into
 * SensorClrObject wrappers and bundles them with a timestamp and an optional stack into a
 * MethodSnapshot. The DataFlowContext overload pulls those values and the stack trace out of the
 * context, then hands them to the object-based overload, which runs each value through
 * CreateObject. How much of each value is captured depends on the detail level read from the
 * "assess.event_detail" setting, kept current by a ConfigChanged handler, unless a caller forces
 * full detail. Booleans skip that choice and are copied from two shared templates.
 */
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Policy;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using System;
using System.Text;

namespace LanlaTra.Model.EventCapture
{
	/// <summary>
	/// This class is utilized by MethodBoundaryActions for Assess analysis to capture snapshots of method calls.
	/// </summary>
	public class SnapshotCreator : ISnapshotCreator
	{
		/// <summary>
		/// Not readonly because the config handler replaces it whenever "assess.event_detail"
		/// changes.
		/// </summary>
		private AssessEventDetail detailLevel;
		private readonly IConfiguration config;
		private IStackTraceCache stackTraceCache;
		
		public SnapshotCreator(IConfiguration config, IStackTraceCache stackTraceCache)
		{
			detailLevel = GetDetailLevelFromConfig(config);
			this.config = config;
			this.stackTraceCache = stackTraceCache;
			// The handler reads the config field, so it is subscribed only after that field is
			// assigned.
			this.config.ConfigChanged += Config_ConfigChanged;
		}

		private void Config_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			if(e.ChangedValueKeys.Contains("assess.event_detail"))
			{
				detailLevel = GetDetailLevelFromConfig(config);
			}
		}

		private static AssessEventDetail GetDetailLevelFromConfig(IConfiguration config)
		{
			// Enum.Parse throws on a null, empty or unknown value; any such failure falls through
			// to Minimal. Case is ignored, so "full" and "Full" both parse.
			try
			{
				var value = config.GetStringValue("assess.event_detail");
				return (AssessEventDetail)Enum.Parse(typeof(AssessEventDetail), value, true);
			}
			catch { }
			return AssessEventDetail.Minimal;
		}

		public MethodSnapshot CaptureMethodCall(ref DataFlowContext context, MethodSignatureInfo sigInfo, bool shouldIncludeStackFrames = true, bool forceFullEventDetail = false)
		{
			// The stack is fetched through the cache only when frames are wanted, avoiding the
			// cost of GetStackTrace otherwise.
			var stack = shouldIncludeStackFrames ? context.GetStackTrace(stackTraceCache) : null;
			return CaptureMethodCall(context.ThisObject, context.ParamArray, context.ReturnObject, sigInfo, context.TimeUtcTicks, stack, shouldIncludeStackFrames, forceFullEventDetail);
		}

		public MethodSnapshot CaptureMethodCall(object thisObj, object[] paramArray, object rtnObject, MethodSignatureInfo sigInfo, long timeUtcTicks, string[] stackTrace, bool shouldIncludeStackFrames = true, bool forceFullEventDetail = false)
		{
			var campSensorThisObj = CreateObject(thisObj, sigInfo?.ClassType, forceFullEventDetail);
			var campSensorArgs = CreateArgs(paramArray, sigInfo?.ParameterTypes, forceFullEventDetail);
			var campSensorRtnObj = CreateObject(rtnObject, sigInfo?.ReturnType, forceFullEventDetail);

			// When frames are not wanted, any stackTrace passed in is dropped and the snapshot's
			// Stack stays null.
			if (shouldIncludeStackFrames)
			{
				return new MethodSnapshot(campSensorThisObj, campSensorArgs, campSensorRtnObj, timeUtcTicks, stackTrace);
			}
			else
			{
				return new MethodSnapshot(campSensorThisObj, campSensorArgs, campSensorRtnObj, timeUtcTicks);
			}
		}

		public SensorClrObject[] CreateArgs(object[] paramArray, string[] paramTypes, bool forceFullEventDetail = false)
		{
			if (paramArray == null)
			{
				return null;
			}

			// The result has the same length as paramArray, and paramTypes is read at the same
			// index, so a non-null paramTypes must have at least as many entries as paramArray.
			var result = new SensorClrObject[paramArray.Length];
			for (var index = 0; index < paramArray.Length; index++)
			{
				var arg = paramArray[index];
				// Null arguments stay null so positions line up with parameter indices used by
				// MethodSnapshot.UpdateTracked.
				if (arg == null)
				{
					result[index] = null;
				}
				else if (paramTypes != null)
				{
					result[index] = CreateObject(arg, paramTypes[index], forceFullEventDetail);
				}
				else
				{
					result[index] = CreateObject(arg, null, forceFullEventDetail);
				}
			}

			return result;
		}

		public SensorClrObject CreateObject(object o, string typeName, bool forceFullEventDetail = false)
		{
			if (o == null)
			{
				return null;
			}

			//Boolean is a special case where we allow the tracking of both possible values.
			if (o.GetType() == typeof(bool))
			{
				// Returns a new instance copied from the shared templates, so tracking state
				// set on one boolean argument stays with that snapshot.
				var template = (bool)o ? trueObject : falseObject;
				return new SensorClrObject
				{
					HashCode = template.HashCode,
					Tracked = template.Tracked,
					Value = template.Value,
					NeedsHashCodeAppended = template.NeedsHashCodeAppended
				};
			}

			return CreateObject(o, IsPrimitiveOrSimpleEnum(o.GetType()), typeName, forceFullEventDetail);
		}

		private SensorClrObject CreateObject(object o, bool isPrimitiveOrSimpleEnum, string typeName, bool forceFullEventDetail)
		{
			// Forcing full detail overrides the configured level; otherwise Full selects the full
			// path and every other level falls back to minimal.
			if (!forceFullEventDetail)
			{
				if (detailLevel == AssessEventDetail.Full)
				{
					return CreateObjectInternalFullyIfPossible(o, isPrimitiveOrSimpleEnum);
				}
				return CreateObjectMinimally(o, isPrimitiveOrSimpleEnum, typeName);
			}
			return CreateObjectInternalFullyIfPossible(o, isPrimitiveOrSimpleEnum);
		}

		private static SensorClrObject CreateObjectMinimally(object o, bool isPrimitiveOrSimpleEnum, string typeName) 
		{ 
			var valueObject = new SensorClrObject();
			var currentType = o.GetType();
			// Every value type counts here, so ints, enums and structs are stored only as their
			// ToString text with HashCode left at 0.
			if (isPrimitiveOrSimpleEnum)
			{
				valueObject.Value = o.ToString();
				return valueObject;
			}
			if (currentType == typeof(string))
			{
				valueObject.Value = o as string;
				valueObject.HashCode = o.GetHashCode();
				return valueObject;
			}

			// Other objects are recorded by type name, preferring the signature's typeName over
			// the runtime type, and flagged so their hash code is appended; e.g. an Uri argument
			// declared as object with typeName null yields Value "Uri".
			valueObject.Value = typeName ?? currentType.Name;
			valueObject.NeedsHashCodeAppended = true;
			valueObject.HashCode = o.GetHashCode();
			return valueObject;
		}

		private static SensorClrObject CreateObjectInternalFullyIfPossible(object o, bool isPrimitiveOrSimpleEnum)
		{
			var valueObject = new SensorClrObject();
			var currentType = o.GetType();

			if(isPrimitiveOrSimpleEnum)
			{
				valueObject.Value = o.ToString();
				return valueObject;
			}

			// Every non-value-type object gets its hash code in full mode, including strings and
			// char arrays.
			valueObject.HashCode = o.GetHashCode();

			if (currentType == typeof(string))
			{
				valueObject.Value = o as string;
			}
			else if (currentType == typeof(char[]))
			{
				var value = o as char[];
				valueObject.Value = new string(value, 0, value.Length);
			}
			else if (currentType == typeof(StringBuilder))
			{
				// StringBuilder text is captured without the append flag, like strings and char
				// arrays.
				valueObject.Value = SafeToString(o);
			}
			else
			{
				// SafeToString yields null if the object's ToString throws, leaving Value null for
				// that object.
				valueObject.Value = SafeToString(o);
				valueObject.NeedsHashCodeAppended = true;
			}

			return valueObject;
		}

		private static readonly SensorClrObject trueObject = new SensorClrObject
		{
			HashCode = 0,
			Tracked = false,
			Value = true.ToString(),
			NeedsHashCodeAppended = false
		};

		private static readonly SensorClrObject falseObject = new SensorClrObject
		{
			HashCode = 0,
			Tracked = false,
			Value = false.ToString(),
			NeedsHashCodeAppended = false
		};

		/// <summary>
		/// Tries to safely convert the object to a string by calling its toString method
		/// within a try catch block.
		/// </summary>
		private static string SafeToString(object obj)
		{
			try
			{
				return obj.ToString();
			}
			catch { }
			return null;
		}

		private static bool IsPrimitiveOrSimpleEnum(Type t)
		{
			return t.IsPrimitive || t.IsEnum || t.IsValueType;
		}
	}
}
