/*
 * Turns live method-call values into SensorClrObject snapshots and bundles them into
 * MethodSnapshot records. The detail level comes from the "assess.event_detail" setting, read at
 * construction and read again when a config change names that key. ENHANCED, or a per-call force
 * flag, keeps each object's ToString text; any other level keeps value-type text, whole strings
 * and only type names for other objects. Stack frames are taken through the shared stack trace
 * cache only when requested, and booleans are copied from two static templates.
 */
using System;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Policy;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Model.EventCapture
{
    public interface ISnapshotCreator
    {
        SensorClrObject[] CreateArgs(object[] paramArray, string[] paramTypes,
            bool forceFullEventDetail = false);

        SensorClrObject CreateObject(object o, string typeName, bool forceFullEventDetail = false);

        MethodSnapshot CaptureMethodCall(ref DataFlowContext context, MethodSignatureInfo sigInfo,
            bool shouldIncludeStackFrames = true, bool forceFullEventDetail = false);
    }

    public class SnapshotCreator : ISnapshotCreator
    {
        /// <summary>
        /// Not readonly because the config-change handler replaces it while the creator is in use.
        /// </summary>
        private AssessEventDetail _assessEventDetail;
        private readonly IConfiguration _config;
        private IStackTraceCache _stackTraceCache;

        /// <summary>
        /// Templates for booleans; each bool snapshot is a new copy of one, so tracking set on it
        /// stays with that snapshot.
        /// </summary>
        private static readonly SensorClrObject _trueBool = new SensorClrObject
        {
            HashCode = 0,
            Tracked = false,
            Value = true.ToString(),
            NeedsHashCodeAppended = false
        };

        private static readonly SensorClrObject _falseBool = new SensorClrObject
        {
            HashCode = 0,
            Tracked = false,
            Value = false.ToString(),
            NeedsHashCodeAppended = false
        };

        public SnapshotCreator(IConfiguration config, IStackTraceCache stackTraceCache)
        {
            _assessEventDetail = GetAssessEventDetail(config);

            _config = config;
            _stackTraceCache = stackTraceCache;
            _config.ConfigChanged += _config_ConfigChanged;
        }

        private void _config_ConfigChanged(object sender, Common.Configurations.ConfigValuesChangedEventArgs e)
        {
            // Changes to other keys are ignored, so unrelated settings never cause the detail
            // level to be parsed again.
            if (e.ChangedValueKeys.Contains("assess.event_detail"))
            {
                _assessEventDetail = GetAssessEventDetail(_config);
            }
        }

        private static AssessEventDetail GetAssessEventDetail(IConfiguration config)
        {
            try
            {
                string eventDetailString = config.GetStringValue("assess.event_detail");
                // Parsing ignores letter case. Any exception, such as one from a null or
                // unrecognized value, is swallowed and the detail level falls back to CLASSIC.
                return (AssessEventDetail)Enum.Parse(typeof(AssessEventDetail), eventDetailString, true);
            }
            catch
            {
            }

            return AssessEventDetail.CLASSIC;
        }

        public MethodSnapshot CaptureMethodCall(ref DataFlowContext context, MethodSignatureInfo sigInfo, bool shouldIncludeStackFrames = true, bool forceFullEventDetail = false)
        {
            // When frames are not wanted, GetStackTrace is not called at all.
            string[] stack = shouldIncludeStackFrames ? context.GetStackTrace(_stackTraceCache) : null;

            return CaptureMethodCall(context.ThisObject, context.ParamArray, context.ReturnObject,
                sigInfo, context.TimeUtcTicks, stack, shouldIncludeStackFrames, forceFullEventDetail
            );
        }

        public MethodSnapshot CaptureMethodCall(
            object thisObj,
            object[] paramArray,
            object rtnObject,
            MethodSignatureInfo sigInfo,
            long timeUtcTicks,
            string[] stackTrace,
            bool shouldIncludeStackFrames = true,
            bool forceFullEventDetail = false
        )
        {
            // sigInfo may be null; then every type name is null and minimal snapshots fall back to
            // the runtime type's Name.
            SensorClrObject thisObject = CreateObject(thisObj, sigInfo?.ClassType, forceFullEventDetail);
            SensorClrObject[] arguments = CreateArgs(paramArray, sigInfo?.ParameterTypes, forceFullEventDetail);
            SensorClrObject returnObject = CreateObject(rtnObject, sigInfo?.ReturnType, forceFullEventDetail);
            // Without frames the stackTrace argument is dropped, so Stack is null even if a caller
            // passed one.
            if (shouldIncludeStackFrames)
            {
                return new MethodSnapshot(thisObject, arguments, returnObject, timeUtcTicks, stackTrace);
            }
            else
            {
                return new MethodSnapshot(thisObject, arguments, returnObject, timeUtcTicks);
            }
        }

        public SensorClrObject[] CreateArgs(
            object[] paramArray, string[] paramTypes, bool forceFullEventDetail = false
        )
        {
            // A null array gives a null result rather than an empty one; an empty array gives an
            // empty result.
            if (paramArray == null)
            {
                return null;
            }

            SensorClrObject[] arguments = new SensorClrObject[paramArray.Length];

            for (int i = 0; i < paramArray.Length; ++i)
            {
                object argument = paramArray[i];

                // Null arguments keep their slot as null so positions still line up with the
                // parameter indexes used by MethodSnapshot.UpdateTracked.
                if (argument == null)
                {
                    arguments[i] = null;
                    continue;
                }

                if (paramTypes != null)
                {
                    // paramTypes is read at the same position, so when it is given it needs at
                    // least as many entries as paramArray.
                    arguments[i] = CreateObject(argument, paramTypes[i], forceFullEventDetail);
                }
                else
                {
                    arguments[i] = CreateObject(argument, null, forceFullEventDetail);
                }
            }
            return arguments;
        }

        public SensorClrObject CreateObject(object o, string typeName, bool forceFullEventDetail = false)
        {
            if (o == null)
            {
                return null;
            }

            // bools are copied from two shared templates, so tracking stays with one snapshot
            if (o.GetType() == typeof(bool))
            {
                // Example: true gives a fresh object with Value "True", HashCode 0 and no
                // tracking, whatever the detail level.
                var template = (bool)o ? _trueBool : _falseBool;
                return new SensorClrObject { HashCode = template.HashCode, Tracked = template.Tracked, Value = template.Value, NeedsHashCodeAppended = template.NeedsHashCodeAppended };
            }

            bool isValueType = IsValueType(o.GetType());

            SensorClrObject sensorObj = CreateSnapshotForDetailLevel(o, isValueType, typeName,
                forceFullEventDetail);

            return sensorObj;
        }

        private SensorClrObject CreateSnapshotForDetailLevel(
            object o, bool isValueType, string typeName, bool forceFullEventDetail
        )
        {
            // The force flag wins over the configured level, so a caller gets full values even
            // when the setting is CLASSIC.
            if (forceFullEventDetail)
            {
                return CreateFullSensorClrObject(o, isValueType);
            }

            if (_assessEventDetail == AssessEventDetail.ENHANCED)
            {
                return CreateFullSensorClrObject(o, isValueType);
            }

            return CreateMinimalSensorClrObject(o, isValueType, typeName);
        }

        /// <summary>
        /// Value types keep their text with HashCode 0, and strings keep text and hash. Any other
        /// object keeps only a type name, preferring the signature's name over the runtime
        /// Type.Name, and is flagged so its hash is appended. Example: a List&lt;int&gt; with a
        /// null type name gives Value "List`1".
        /// </summary>
        private static SensorClrObject CreateMinimalSensorClrObject(
            object o, bool isValueType, string typeName
        )
        {
            SensorClrObject newObject = new SensorClrObject();
            Type type = o.GetType();

            if (isValueType)
            {
                newObject.Value = o.ToString();
            }
            else if (type == typeof(string))
            {
                newObject.Value = o as string;
                newObject.HashCode = o.GetHashCode();
            }
            else
            {
                newObject.Value = typeName ?? type.Name;
                newObject.NeedsHashCodeAppended = true;
                newObject.HashCode = o.GetHashCode();
            }

            return newObject;
        }

        /// <summary>
        /// Value types get text only, while every reference type gets its hash code. char[] becomes
        /// a string of its characters and StringBuilder its current text, neither flagged; only
        /// objects other than string, char[] and StringBuilder get NeedsHashCodeAppended.
        /// </summary>
        private static SensorClrObject CreateFullSensorClrObject(object o, bool isValueType)
        {
            SensorClrObject newObject = new SensorClrObject();
            Type type = o.GetType();

            if (isValueType)
            {
                newObject.Value = o.ToString();
            }
            else
            {
                newObject.HashCode = o.GetHashCode();
                if (type == typeof(string))
                {
                    newObject.Value = o as string;
                }
                else if (type == typeof(char[]))
                {
                    char[] array = o as char[];
                    // Example: the array {'a','b'} is captured as "ab" rather than the array's
                    // type-name text from ToString.
                    newObject.Value = new string(array, 0, array.Length);
                }
                else if (type == typeof(StringBuilder))
                {
                    newObject.Value = CaptureObjectValueWithToString(o);
                }
                else
                {
                    newObject.Value = CaptureObjectValueWithToString(o);
                    newObject.NeedsHashCodeAppended = true;
                }
            }

            return newObject;
        }

        private static string CaptureObjectValueWithToString(object o)
        {
            // A throwing ToString override must not break capture, so any exception yields a null
            // Value.
            try
            {
                return o.ToString();
            }
            catch { }

            return null;
        }

        private static bool IsValueType(Type type)
        {
            // Primitives, enums and other structs all count here and are captured by their
            // ToString text.
            if (type.IsPrimitive || type.IsEnum || type.IsValueType)
            {
                return true;
            }

            return false;
        }
    }
}
