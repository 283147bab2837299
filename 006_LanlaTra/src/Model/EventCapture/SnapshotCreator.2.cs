using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using System;
using System.Text;

namespace LanlaTra.Model.EventCapture
{
    /// <summary>
    ///     Utility class which takes in objects in the Sensors model that will be captured by the Event Capture Engine, and turns them
    ///     into concise, serialization ready objects that are recorded in the Event Capture database for later Replay and analysis.
    /// </summary>
    public class SnapshotCreator
    {
        /// <summary>
        ///     This is a singleton object, since there is really only needed one of these things per application process.
        /// </summary>
        private static SnapshotCreator _instance;

        /// <summary>
        /// The detail level is fixed at construction and chooses between minimal and full
        /// snapshots.
        /// </summary>
        private AssessEventDetail _assessEventDetail;

        /// <summary>
        ///     Templates for booleans; each bool snapshot is a new copy of one.
        /// </summary>
        private static SensorClrObject _trueBool = new SensorClrObject
        {
            HashCode = 0,
            Tracked = false,
            Value = true.ToString(),
            NeedsHashCodeAppended = false
        };

        private static SensorClrObject _falseBool = new SensorClrObject
        {
            HashCode = 0,
            Tracked = false,
            Value = false.ToString(),
            NeedsHashCodeAppended = false
        };

        /// <summary>
        ///     Singleton getter
        /// </summary>
        public static SnapshotCreator Instance
        {
            get
            {
                // The lazy creation is not locked, so concurrent first calls may each build an
                // instance; all of them use FILTERED detail.
                if (_instance == null)
                {
                    _instance = new SnapshotCreator(AssessEventDetail.FILTERED);
                }

                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        /// <summary>
        ///     Ctor for an IConfig in-line in the Sensors app running.
        /// </summary>
        public SnapshotCreator(IConfig config) : this(GetAssessEventDetail(config))
        {
        }

        /// <summary>
        ///     Direct ctor
        /// </summary>
        public SnapshotCreator(AssessEventDetail eventDetail)
        {
            _assessEventDetail = eventDetail;
        }

        /// <summary>
        ///     Helper method to determine if the configuration for this Sensors app indicates a full snapshot or not.
        /// </summary>
        private static AssessEventDetail GetAssessEventDetail(IConfig config)
        {
            // A missing, null or unknown setting makes Enum.Parse throw, which falls back to
            // FILTERED.
            try
            {
                string eventDetailSetting = config.GetStringValue("assess.event_detail", null, null);
                // Parsing ignores case, so "full" and "FULL" are treated the same.
                var eventDetail = (AssessEventDetail)Enum.Parse(typeof(AssessEventDetail), eventDetailSetting, true);
                return eventDetail;
            }
            catch {}

            return AssessEventDetail.FILTERED;
        }

        /// <summary>
        ///     Preferred method of using this class.
        /// </summary>
        public MethodSnapshot CaptureMethodCall(ref DataFlowContext context, MethodSignatureInfo sigInfo, bool shouldIncludeStackFrames = true, bool forceFullEventDetail = false)
        {
            return CaptureMethodCall(context.ThisObject, context.ParamArray, context.ReturnObject, sigInfo, context.TimeUtcTicks, context.StackTrace, shouldIncludeStackFrames, forceFullEventDetail);
        }

        /// <summary>
        ///     This can be overloaded with parameters which are not already constrainted within a DataFlowContext
        /// </summary>
        public MethodSnapshot CaptureMethodCall(object thisObj, object[] paramArray, object rtnObject, MethodSignatureInfo sigInfo, long timeUtcTicks, string[] stackTrace, bool shouldIncludeStackFrames = true, bool forceFullEventDetail = false)
        {
            var thisObjectLocal = CreateObject(thisObj, sigInfo?.ClassType, forceFullEventDetail);
            var paramsArrayLocal = CreateArgs(paramArray, sigInfo?.ParameterTypes, forceFullEventDetail);
            var returnObjectLocal = CreateObject(rtnObject, sigInfo?.ReturnType, forceFullEventDetail);

            // Without stack frames the stack is stored as null rather than as an empty array.
            if (shouldIncludeStackFrames)
            {
                return new MethodSnapshot(thisObjectLocal, paramsArrayLocal, returnObjectLocal, timeUtcTicks, stackTrace);
            }
            else
            {
                return new MethodSnapshot(thisObjectLocal, paramsArrayLocal, returnObjectLocal, timeUtcTicks, null);
            }

        }

        /// <summary>
        ///     Creates the <see cref="SensorClrObject"/> wrapper for each argument of the Method Call, if it has Arguments.
        /// </summary>
        public SensorClrObject[] CreateArgs(object[] paramArray, string[] paramTypes, bool forceFullEventDetail = false)
        {
            // A null parameter array stays null, which is different from an empty array.
            if (paramArray == null)
            {
                return null;
            }

            var args = new SensorClrObject[paramArray.Length];
            for (int i = 0; i < paramArray.Length; ++i)
            {
                object obj = paramArray[i];
                if (obj == null)
                {
                    // Null arguments keep their slot, so Args indexes line up with the parameter
                    // positions.
                    args[i] = null;
                }
                else if (paramTypes != null)
                {
                    // paramTypes is indexed in step with paramArray and must be at least as long.
                    args[i] = CreateObject(obj, paramTypes[i], forceFullEventDetail);
                }
                else
                {
                    args[i] = CreateObject(obj, null, forceFullEventDetail);
                }
            }

            return args;
        }

        /// <summary>
        ///     Generic object snapshotter. This is used for return as well as the "this" object, or any arguments passed to the Method Call.
        /// </summary>
        public SensorClrObject CreateObject(object o, string typeName, bool forceFullEventDetail = false)
        {
            if (o == null)
            {
                return null;
            }

            if (o.GetType() == typeof(bool))
            {
                // Both true and false are copied from shared templates, so no hash code is ever
                // taken for bools and tracking set on one argument stays with that snapshot.
                var template = (bool) o ? _trueBool : _falseBool;
                return new SensorClrObject { HashCode = template.HashCode, Tracked = template.Tracked, Value = template.Value, NeedsHashCodeAppended = template.NeedsHashCodeAppended };
            }

            // We determine if the object is a simpler type, so that we don't need to grab its hashcode
            // and thus we don't require any object identity in firethrough.
            bool valueType = IsValueType(o.GetType());
            return CreateSnapshotForDetailLevel(o, valueType, typeName, forceFullEventDetail);
        }

        /// <summary>
        ///     Creates this snapshot based on the stage type (minimal or full)
        /// </summary>
        private SensorClrObject CreateSnapshotForDetailLevel(object o, bool isValueType, string typeName, bool forceFullEventDetail)
        {
            // A forced full capture overrides the configured detail level.
            if (forceFullEventDetail)
                return CreateFullSensorClrObject(o, isValueType);

            var assessEventDetail = _assessEventDetail;
            switch (assessEventDetail)
            {
                case AssessEventDetail.FULL:
                    return CreateFullSensorClrObject(o, isValueType);
                default:
                    // Every level other than FULL, including FILTERED, gets the minimal snapshot.
                    return CreateMiniminalSensorClrObject(o, isValueType, typeName);
            }
        }

        /// <summary>
        ///     Generates a minimal SensorClrObject and encapsulating logic for minimal versus full snapshots
        /// </summary>
        private static SensorClrObject CreateMiniminalSensorClrObject(object o, bool isValueType, string typeName)
        {
            var so = new SensorClrObject();
            Type type = o.GetType();
            if (isValueType)
            {
                // This object is a "value type", we don't want a hashcode, since that may not exist (which may cause an infinite loop),
                // and that isn't as important and really is useless for these kind of objects. We give the .ToString() value in the Object.
                so.Value = o.ToString();
            }
            else if (type == typeof(string))
            {
                // String is no more special than any other object in the test framework / Maven domain model.
                // We dump out the hashcode and the value for the strings we find.
                so.Value = o as string;
                so.HashCode = o.GetHashCode();
            }
            else
            {
                // For other reference types only the type name is stored, preferring the
                // signature's name, with the hash code appended later.
                so.Value = typeName ?? type.Name; // This is the class name of the object
                so.NeedsHashCodeAppended = true;
                so.HashCode = o.GetHashCode();
            }

            return so;
        }
        
        /// <summary>
        ///     Generates a full SensorClrObject at increased cost over the default minimal version.
        /// </summary>
        private static SensorClrObject CreateFullSensorClrObject(object o, bool isValueType)
        {
            var so = new SensorClrObject();
            Type type = o.GetType();
            if (isValueType)
            {
                // This object is a "value type", we don't want a hashcode, since that may not exist (which may cause an infinite loop),
                // and that isn't as important and really is useless for these kind of objects. We give the .ToString() value in the Object.
                so.Value = o.ToString();
            }
            else 
            {
                // This is object is not a value type, and thus has a hashcode that may be invaluable to the Correlation pipeline.
                // We store this HashCode in both cases as a convenience, but in only some cases write it to the output.
                so.HashCode = o.GetHashCode();

                if (type == typeof(string))
                {
                    // String is no more special than any other object in the test framework / Maven domain model.
                    // We dump out the hashcode and the value for the strings we find.
                    so.Value = o as string;
                }
                else if (type == typeof(char[]))
                {
                    // We'll convert to a string so we know what's types are in char array being used as a string mostly likely
                    // and so that the value is written correctly into JSON and can be compared against Strings and SB contents.
                    var ca = o as char[];
                    // A char array is stored as its text so it can be compared with string and
                    // StringBuilder values.
                    so.Value = new string(ca);
                }
                else if (type == typeof(StringBuilder))
                {
                    // StringBuilder content is captured through ToString, and a throwing ToString
                    // yields a null Value.
                    so.Value = CaptureObjectValueWithToString(o);
                }
                else
                {
                    // A reference type that isn't some known builtin, we do .ToString() on it and append the special
                    // ID to the end of the Value so that the TS can use that as part of filtering logic. We also include
                    // the HashCode explicitly.
                    // **NOTE** This .ToString() is not guaranteed to return a unique value, especially when .ToString() isn't explicitly
                    // overloaded by the code defining this object, or by one of its base classes. The HashCode will still 
                    // work, but the .ToString() value obviously wouldn't.
                    so.Value = CaptureObjectValueWithToString(o);
                    so.NeedsHashCodeAppended = true;
                }
            }

            return so;
        }

        /// <summary>
        /// Exceptions from ToString are swallowed so a capture can never fail the hooked call; null
        /// is returned instead.
        /// </summary>
        private static string CaptureObjectValueWithToString(object o)
        {
            try
            {
                return o.ToString();
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        ///     Some types are basic enough to where they are far easier to pass as plain strings since
        ///     they can't really be reasonably modified or tracked. A nice example of this would be the built
        ///     in numerics, and System.Enum.
        /// </summary>
        private static bool IsValueType(Type type)
        {
            // IsValueType alone already covers primitives and enums; any struct, including user
            // structs, is stored by its ToString value.
            if (type.IsPrimitive || type.IsEnum || type.IsValueType)
            {
                return true;
            }

            return false;
        }
    }
}
