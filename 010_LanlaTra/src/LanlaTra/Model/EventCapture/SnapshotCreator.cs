/*
 * Turns an intercepted method call (its receiver, arguments and return value) into a
 * MethodSnapshot of SensorClrObject values, capturing each object at the level named by the
 * "assess.event_detail" setting. That level is read in the constructor and read again whenever a
 * config change lists that key, and Dispose removes the handler. Both CaptureMethodCall overloads
 * go through CreateObject and CreateArgs. These handle null and booleans first, then take the
 * minimal or full path for each object unless the caller forces full detail.
 */
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Policy;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;

namespace LanlaTra.Model.EventCapture
{
	public class SnapshotCreator : ISnapshotCreator, IDisposable
	{
		/// <summary>
		/// Not readonly because OnConfigChanged replaces it, so each capture uses whichever level
		/// was assigned last.
		/// </summary>
		private AssessEventDetail _assessEventDetail;
		private readonly IConfiguration _config;
		private readonly IStackTraceCache _stackTraceCache;

		public SnapshotCreator(IConfiguration config, IStackTraceCache stackTraceCache)
		{
			_assessEventDetail = GetAssessEventDetail(config);
			_config = config;
			_stackTraceCache = stackTraceCache;
			// The event now holds a reference to this instance until Dispose unsubscribes it.
			_config.ConfigChanged += OnConfigChanged;
		}

		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			if (e.ChangedValueKeys.Contains("assess.event_detail"))
			{
				_assessEventDetail = GetAssessEventDetail(_config);
			}
		}

		/// <summary>
		/// Falls back to Minimal when the key is absent (null) or Enum.Parse throws on an unknown
		/// name. Parsing ignores case, so "FULL" and "full" both give Full.
		/// </summary>
		private static AssessEventDetail GetAssessEventDetail(IConfiguration config)
		{
			try
			{
				string detailStr = config.GetStringValue("assess.event_detail");
				if (detailStr != null)
				{
					return (AssessEventDetail)Enum.Parse(typeof(AssessEventDetail), detailStr, ignoreCase: true);
				}
			}
			catch
			{
				// Nothing to do
			}

			return AssessEventDetail.Minimal;
		}

		public MethodSnapshot CaptureMethodCall(ref DataflowContext context, MethodSignatureInfo sigInfo, bool shouldIncludeStackFrames = true, bool forceFullEventDetail = false)
		{
			// The cache is consulted only when frames are wanted; otherwise the trace stays null.
			IReadOnlyList<string> stackTrace = shouldIncludeStackFrames ? context.GetStackTrace(_stackTraceCache) : null;

			return CaptureMethodCall(context.ThisObject, context.ParamArray, context.ReturnObject, sigInfo, context.TimeUtcTicks, stackTrace, shouldIncludeStackFrames, forceFullEventDetail);
		}

		public MethodSnapshot CaptureMethodCall(object thisObj, object[] paramArray, object rtnObject, MethodSignatureInfo sigInfo, 
			long timeUtcTicks, IReadOnlyList<string> stackTrace, bool shouldIncludeStackFrames = true, bool forceFullEventDetail = false)
		{
			SensorClrObject thisClrObj = CreateObject(thisObj, sigInfo?.ClassType, forceFullEventDetail);
			SensorClrObject[] argArray = CreateArgs(paramArray, sigInfo?.ParameterTypes, forceFullEventDetail);
			SensorClrObject rtnClrObj = CreateObject(rtnObject, sigInfo?.ReturnType, forceFullEventDetail);

			// With shouldIncludeStackFrames false, any stackTrace passed in is dropped rather than
			// stored.
			return shouldIncludeStackFrames
				? new MethodSnapshot(thisClrObj, argArray, rtnClrObj, timeUtcTicks, stackTrace)
				: new MethodSnapshot(thisClrObj, argArray, rtnClrObj, timeUtcTicks, null);
		}

		/// <summary>
		/// This method is called quite a lot.
		/// 
		/// The method converts a raw array of parameter values to a SensorClrObject array,
		/// with each SensorClrObjects representing the calculated hashcode of the object.
		/// </summary>
		/// <param name="paramArray"></param>
		/// <param name="paramTypes"></param>
		/// <param name="forceFullEventDetail"></param>
		/// <returns></returns>
		public SensorClrObject[] CreateArgs(object[] paramArray, string[] paramTypes, bool forceFullEventDetail = false)
		{
			// paramArray must be non-null, and the result keeps its length and positions. When
			// paramTypes is non-null it is indexed with the same j, so it must be at least as long
			// as paramArray.
			SensorClrObject[] snapshotArgs = new SensorClrObject[paramArray.Length];

			for (int j = 0; j < paramArray.Length; j++)
			{
				object param = paramArray[j];

				if (param == null)
				{
					snapshotArgs[j] = null;
				}
				else if (paramTypes != null)
				{
					snapshotArgs[j] = CreateObject(param, paramTypes[j], forceFullEventDetail);
				}
				else
				{
					snapshotArgs[j] = CreateObject(param, typeName: null, forceFullEventDetail);
				}
			}

			return snapshotArgs;
		}

		/// <summary>
		/// This method is called quite a lot, so it is optimized for performance
		/// (e.g., reduced branching)
		/// </summary>
		/// <param name="o"></param>
		/// <param name="typeName"></param>
		/// <returns></returns>
		[return: NotNullIfNotNull("o")]
		public SensorClrObject CreateObject(object o, string typeName, bool forceFullEventDetail = false)
		{
			if (o == null)
			{
				return null;
			}

			if (o.GetType() == typeof(bool))
			{
				// Booleans are copied from two cached templates with hash code 0 and no hash
				// suffix, so tracking set on one argument stays with that snapshot.
				var template = (bool)o ? TrueBool : FalseBool;
				return new SensorClrObject { HashCode = template.HashCode, Tracked = template.Tracked, Value = template.Value, NeedsHashCodeAppended = template.NeedsHashCodeAppended };
			}

			// Value-type status is computed once here and passed to whichever builder is chosen.
			return CreateSnapshotForDetailLevel(o, IsValueType(o.GetType()), typeName, forceFullEventDetail);
		}

		private SensorClrObject CreateSnapshotForDetailLevel(object obj, bool isValueType, string typeName, bool forceFullEventDetail)
		{
			if (forceFullEventDetail)
			{
				return CreateFullSensorClrObject(obj, isValueType, typeName);
			}

			// For example, a List<int> with no declared type name is captured as "List`1" under
			// Minimal. Under Full it is captured as its ToString output,
			// "System.Collections.Generic.List`1[System.Int32]".
			return _assessEventDetail == AssessEventDetail.Full
				? CreateFullSensorClrObject(obj, isValueType, typeName)
				: CreateMinimalSensorClrObject(obj, isValueType, typeName);
		}

		/// <summary>
		/// This method is called by `CreateObject()` for minimal assess event detailing.
		/// </summary>
		private static SensorClrObject CreateMinimalSensorClrObject(object obj, bool isValueType, string typeName)
		{
			var clrObject = new SensorClrObject();

			Type type = obj.GetType();

			if (isValueType)
			{
				// A long whose declared name starts with Span, ReadOnlySpan or ValueStringBuilder
				// is labelled as a pin. With typeName "System.Span<char>" and value 42 the result
				// is "System.Span<char>@42 Pin", HashCode 42, and the cast to int keeps only the
				// low 32 bits. Other value types keep the default HashCode.
				if (type == typeof(long) && IsTelrarioLongPinType(typeName))
				{
					clrObject.Value = $"{typeName}@{obj} Pin";
					clrObject.HashCode = (int)(long)obj;
				}
				else
				{
					clrObject.Value = CaptureObjectValueWithToString(obj);
				}
			}
			else if (type == typeof(string))
			{
				clrObject.Value = obj as string;
				// String hashes come from content, so equal strings share a HashCode, unlike
				// reference objects below.
				clrObject.HashCode = obj.GetHashCode();
			}
			else
			{
				// Minimal detail never calls ToString on reference objects; only the declared or
				// runtime short type name is recorded, flagged to have the identity hash appended.
				clrObject.Value = typeName ?? type.Name;
				clrObject.NeedsHashCodeAppended = true;
				clrObject.HashCode = RuntimeHelpers.GetHashCode(obj); // RuntimeHelper insures a real hashcode, even if HashCode() is overriden
			}

			return clrObject;
		}

		/// <summary>
		/// This method is called by `CreateObject()` for full assess event detailing,
		/// or when full event detail is forced.
		/// </summary>
		private static SensorClrObject CreateFullSensorClrObject(object obj, bool isValueType, string typeName)
		{
			var clrObject = new SensorClrObject();

			Type type = obj.GetType();

			if (isValueType)
			{
				if (type == typeof(long) && IsTelrarioLongPinType(typeName))
				{
					clrObject.Value = $"{typeName}@{obj} Pin";
					clrObject.HashCode = (int)(long)obj;
				}
				else
				{
					clrObject.Value = CaptureObjectValueWithToString(obj);
				}
			}
			else if (type == typeof(string))
			{
				clrObject.Value = obj as string;
				clrObject.HashCode = obj.GetHashCode();
			}
			else
			{
				// char[] content is copied as text without the append flag, though HashCode is
				// still the identity hash set below.
				if (type == typeof(char[]))
				{
					char[] chars = (char[])obj;
					clrObject.Value = new string(chars, 0, chars.Length);
				}
				else if (type == typeof(StringBuilder))
				{
					// StringBuilder and HttpRequestMessage get fixed labels instead of ToString,
					// so their contents are not read here.
					clrObject.Value = "System.Text.StringBuilder";
					clrObject.NeedsHashCodeAppended = true;
				}
				else if (type == typeof(HttpRequestMessage))
				{
					clrObject.Value = "System.Net.Http.HttpRequestMessage";
					clrObject.NeedsHashCodeAppended = true;
				}
				else
				{
					clrObject.Value = CaptureObjectValueWithToString(obj);
					clrObject.NeedsHashCodeAppended = true;
				}

				clrObject.HashCode = RuntimeHelpers.GetHashCode(obj); // RuntimeHelper insures a real hashcode, even if HashCode() is overriden
			}

			return clrObject;
		}

		/// <summary>
		/// An exception thrown by an object's ToString is swallowed, and the captured Value becomes
		/// null.
		/// </summary>
		private static string CaptureObjectValueWithToString(object o)
		{
			try
			{
				return o.ToString();
			}
			catch
			{
				// Nothing we can do
			}

			return null;
		}

		/// <summary>
		/// Primitives and enums are value types as well, so this returns true for them and for any
		/// other struct.
		/// </summary>
		private static bool IsValueType(Type type)
		{
			if (type.IsPrimitive || type.IsEnum)
			{
				return true;
			}

			return type.IsValueType;
		}

		/// <summary>
		/// Uses ordinal prefix checks; a null typeName always gives false, so longs without a
		/// declared name fall back to plain ToString.
		/// </summary>
		private static bool IsTelrarioLongPinType(string typeName)
		{
			if (typeName == null)
			{
				return false;
			}

			if (typeName.StartsWith("System.Span<", StringComparison.Ordinal) ||
				typeName.StartsWith("System.ReadOnlySpan<", StringComparison.Ordinal))
			{
				return true;
			}

			return typeName.StartsWith("System.Text.ValueStringBuilder", StringComparison.Ordinal);
		}

		/// <summary>
		/// Value holds bool.ToString output, "True" or "False"; CreateObject copies these templates
		/// and never returns them directly.
		/// </summary>
		private static readonly SensorClrObject TrueBool = new SensorClrObject { HashCode = 0, Tracked = false, Value = true.ToString(), NeedsHashCodeAppended = false };
		private static readonly SensorClrObject FalseBool = new SensorClrObject { HashCode = 0, Tracked = false, Value = false.ToString(), NeedsHashCodeAppended = false };

		/// <summary>
		/// Only detaches the config handler; no other resources are held.
		/// </summary>
		public void Dispose()
		{
			_config.ConfigChanged -= OnConfigChanged;
		}
	}
}
