/*
 * Turns objects seen at instrumented method calls into SensorClrObject snapshots. It bundles the
 * instance, arguments, return value, timestamp and optional stack trace into a MethodSnapshot. The
 * level of detail comes from the assess.event_detail configuration value, which is read at
 * construction and read again whenever a config change lists that key. Callers can also force full
 * detail for a single call. Minimal and full detail treat value types, strings and bools alike.
 * For other reference types, minimal records the type name and identity hash. Full detail also
 * captures char arrays as text and ToString output for most objects. Disposing unsubscribes from
 * config change events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Policy;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Model.EventCapture;

public class SnapshotCreator : ISnapshotCreator, IDisposable
{
    #region Constructor

    public SnapshotCreator(IConfiguration config, IStackTraceCache stackTraceCache)
    {
        _assessEventDetail = GetAssessEventDetail(config);
        _config = config;
        _stackTraceCache = stackTraceCache;
        _config.ConfigChanged += OnConfigChanged;
    }

    #endregion

    #region Private Methods

    private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
    {
        // Other config changes are ignored, so the detail level is parsed again only when its own
        // key changed.
        if (e.ChangedValueKeys.Contains(AssessEventDetailKey))
        {
            _assessEventDetail = GetAssessEventDetail(_config);
        }
    }

    /// Default to minimal event details unless it's changed by configuration
    private static AssessEventDetail GetAssessEventDetail(IConfiguration config)
    {
        try
        {
            var setting = config.GetStringValue(AssessEventDetailKey);

            if (setting != null)
            {
                // Parsing ignores case, so "full" or "FULL" select Full; an unknown name throws
                // and falls through to Minimal below.
                return (AssessEventDetail)Enum.Parse(typeof(AssessEventDetail), setting, true);
            }
        }
        catch
        {
            // if config has malformed values, default to minimal
        }

        return AssessEventDetail.Minimal;
    }

    #endregion

    #region ISnapshotCreator

    /// <inheritdoc cref="ISnapshotCreator.CaptureMethodCall(ref DataflowContext, MethodSignatureInfo, bool, bool)"/>
    public MethodSnapshot CaptureMethodCall(
        ref DataflowContext context,
        MethodSignatureInfo sigInfo,
        bool shouldIncludeStackFrames = true,
        bool forceFullEventDetail = false)
    {
        // The stack trace is fetched from the cache only when frames are wanted.
        var stackFrames = shouldIncludeStackFrames ? context.GetStackTrace(_stackTraceCache) : null;

        return CaptureMethodCall(context.ThisObject, context.ParamArray, context.ReturnObject, sigInfo, context.TimeUtcTicks, stackFrames
            , shouldIncludeStackFrames
            , forceFullEventDetail
        );
    }

    /// <inheritdoc cref="ISnapshotCreator.CaptureMethodCall(object,object[],object,MethodSignatureInfo,long,IReadOnlyList{string},bool,bool)"/>
    public MethodSnapshot CaptureMethodCall(
        object thisObj,
        object[] paramArray,
        object rtnObject,
        MethodSignatureInfo sigInfo,
        long timeUtcTicks,
        IReadOnlyList<string> stackTrace,
        bool shouldIncludeStackFrames = true,
        bool forceFullEventDetail = false)
    {
        // A null sigInfo gives null type names, so minimal snapshots fall back to the runtime
        // type's short name.
        var clrThisObj = CreateObject(thisObj, sigInfo?.ClassType, forceFullEventDetail);
        var clrArgs = CreateArgs(paramArray, sigInfo?.ParameterTypes, forceFullEventDetail);
        var clrRtnObj = CreateObject(rtnObject, sigInfo?.ReturnType, forceFullEventDetail);

        // When frames are not wanted, any stackTrace passed in is dropped and the snapshot gets
        // null.
        return shouldIncludeStackFrames
            ? new MethodSnapshot(clrThisObj, clrArgs, clrRtnObj, timeUtcTicks, stackTrace)
            : new MethodSnapshot(clrThisObj, clrArgs, clrRtnObj, timeUtcTicks, null);
    }

    /// <inheritdoc cref="ISnapshotCreator.CreateArgs"/>
    public SensorClrObject[] CreateArgs(object[] paramArray, string[] paramTypes, bool forceFullEventDetail = false)
    {
        // paramArray must not be null, and paramTypes, when given, must be at least as long as
        // paramArray.
        var clrArgs = new SensorClrObject[paramArray.Length];

        for (var i = 0; i < paramArray.Length; i++)
        {
            var param = paramArray[i];

            // null args come in as 'null' (not a SensorClrObject as an empty SensorClrObject would).
            if (param == null)
            {
                clrArgs[i] = null;
                continue;
            }

            clrArgs[i] = paramTypes != null ? CreateObject(param, paramTypes[i], forceFullEventDetail) : CreateObject(param, null, forceFullEventDetail);
        }

        return clrArgs;
    }

    /// <inheritdoc cref="ISnapshotCreator.CreateObject"/>
    [return: NotNullIfNotNull(nameof(o))]
    public SensorClrObject CreateObject(object o, string typeName, bool forceFullEventDetail = false)
    {
        if (o == null)
        {
            return null;
        }

        // Every bool is a new copy of one of two shared templates, so tracking set on one
        // snapshot stays with it.
        if (o.GetType() == typeof(bool))
        {
            var template = (bool)o ? TrueBool : FalseBool;
            // Copies every field of the template, so the result is Value "True" or "False" with
            // HashCode 0 and Tracked false.
            return new SensorClrObject { HashCode = template.HashCode, Tracked = template.Tracked, Value = template.Value, NeedsHashCodeAppended = template.NeedsHashCodeAppended };
        }

        //If sensor does event detail mode or if the code wants full detail regardless of config
        return CreateSnapshotForDetailLevel(o, IsValueType(o.GetType()), typeName, forceFullEventDetail);
    }

    #endregion

    #region Private Methods

    private SensorClrObject CreateSnapshotForDetailLevel(object obj, bool isValueType, string typeName, bool forceFullEventDetail)
    {
        // Forcing full detail overrides the configured level for this call only.
        if (forceFullEventDetail)
        {
            return CreateFullSensorClrObject(obj, isValueType, typeName);
        }

        return _assessEventDetail == AssessEventDetail.Full
            ? CreateFullSensorClrObject(obj, isValueType, typeName)
            : CreateMinimalSensorClrObject(obj, isValueType, typeName);
    }

    private static SensorClrObject CreateMinimalSensorClrObject(object obj, bool isValueType, string typeName)
    {
        var sensorObj = new SensorClrObject();
        var type = obj.GetType();

        if (isValueType)
        {
            // A long passed under a Span, ReadOnlySpan or ValueStringBuilder type name is recorded
            // as a pin: typeName "System.Span<char>" with value 42 gives HashCode 42 and Value
            // "System.Span<char>@42 Pin".
            if (type == typeof(long) && IsTelrarioLongPinType(typeName))
            {
                sensorObj.HashCode = (int)((long)obj);
                sensorObj.Value = $"{typeName}@{obj} Pin";

                return sensorObj;
            }

            // Other value types keep only their ToString text; HashCode is left unset.
            sensorObj.Value = CaptureObjectValueWithToString(obj);

            return sensorObj;
        }

        if (type == typeof(string))
        {
            sensorObj.Value = obj as string;
            // Strings use their content hash, so equal strings in separate instances share a
            // HashCode.
            sensorObj.HashCode = obj.GetHashCode();

            return sensorObj;
        }

        // An explicit typeName wins over the runtime type's short name.
        sensorObj.Value = typeName ?? type.Name;
        sensorObj.NeedsHashCodeAppended = true;
        // RuntimeHelpers.GetHashCode ignores any GetHashCode override, giving an identity-based
        // hash per object instance.
        sensorObj.HashCode = RuntimeHelpers.GetHashCode(obj);

        return sensorObj;
    }

    private static SensorClrObject CreateFullSensorClrObject(object obj, bool isValueType, string typeName)
    {
        var sensorObj = new SensorClrObject();
        var type = obj.GetType();

        if (isValueType)
        {
            if (type == typeof(long) && IsTelrarioLongPinType(typeName))
            {
                sensorObj.HashCode = (int)((long)obj);
                sensorObj.Value = $"{typeName}@{obj} Pin";

                return sensorObj;
            }

            sensorObj.Value = CaptureObjectValueWithToString(obj);

            return sensorObj;
        }

        if (type == typeof(string))
        {
            sensorObj.Value = obj as string;
            sensorObj.HashCode = obj.GetHashCode();

            return sensorObj;
        }

        if (type == typeof(char[]))
        {
            var chars = (char[])obj;
            // The whole array is copied into a new string, so later changes to the array do not
            // alter the snapshot.
            sensorObj.Value = new string(chars, 0, chars.Length);
        }
        else if (type == typeof(StringBuilder))
        {
            // StringBuilder and HttpRequestMessage get fixed names instead of ToString, so their
            // contents are not read.
            sensorObj.Value = "System.Text.StringBuilder";
            sensorObj.NeedsHashCodeAppended = true;
        }
        else if (type == typeof(HttpRequestMessage))
        {
            sensorObj.Value = "System.Net.Http.HttpRequestMessage";
            sensorObj.NeedsHashCodeAppended = true;
        }
        else
        {
            sensorObj.Value = CaptureObjectValueWithToString(obj);
            sensorObj.NeedsHashCodeAppended = true;
        }

        sensorObj.HashCode = RuntimeHelpers.GetHashCode(obj);

        return sensorObj;
    }

    private static string CaptureObjectValueWithToString(object o)
    {
        try
        {
            // An exception thrown by a ToString override is swallowed and the value becomes null.
            return o.ToString();
        }
        catch
        {
            // if toString fails, continue on
        }

        return null;
    }

    private static bool IsValueType(Type type)
    {
        // Any struct, including enums and primitives, counts here; strings do not, so they reach
        // the string branches.
        return type.IsPrimitive || type.IsEnum || type.IsValueType;
    }

    /// <summary>
    /// True if the type name is a span, read-only span or value string builder type.
    /// </summary>
    private static bool IsTelrarioLongPinType(string typeName)
    {
        // Ordinal prefix matching accepts any generic argument, such as
        // "System.ReadOnlySpan<byte>"; a null name is never a pin type.
        return typeName != null && (typeName.StartsWith("System.Span<", StringComparison.Ordinal)
            || typeName.StartsWith("System.ReadOnlySpan<", StringComparison.Ordinal)
            || typeName.StartsWith("System.Text.ValueStringBuilder", StringComparison.Ordinal));
    }

    #endregion

    #region Private Fields

    private const string AssessEventDetailKey = "assess.event_detail";

    /// <summary>
    /// The shared templates are never handed out directly; CreateObject copies them so tracking set
    /// on one result cannot leak into others.
    /// </summary>
    private static readonly SensorClrObject TrueBool = new()
    {
        HashCode = 0, Tracked = false, Value = true.ToString(), NeedsHashCodeAppended = false
    };
    private static readonly SensorClrObject FalseBool = new()
    {
        HashCode = 0, Tracked = false, Value = false.ToString(), NeedsHashCodeAppended = false
    };

    private AssessEventDetail _assessEventDetail;
    private readonly IConfiguration _config;
    private readonly IStackTraceCache _stackTraceCache;

    #endregion

    public void Dispose()
    {
        // Unsubscribing stops config updates from reaching this instance and releases the
        // reference the config's event holds to it.
        _config.ConfigChanged -= OnConfigChanged;
    }
}
