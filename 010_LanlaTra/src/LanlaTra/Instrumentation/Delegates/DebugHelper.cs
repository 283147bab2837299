using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanlaTra.Instrumentation.Delegates
{
    /// <summary>
    /// Base of the debug-safe callback wrappers: they run a profiler callback on a pool thread and
    /// carry the caller's thread-static state there and back, so an exception shows the whole stack.
    /// </summary>
    public abstract class DebugHelper
    {
        protected class InvocationContextSingleObject
        {
            public InvocationContextSingleObject(string stackTrace, object singleObject, ICollection<KeyValuePair<FieldInfo, object>> threadStaticSnapshot)
            {
                StackTrace = stackTrace;
                SingleObject = singleObject;
                ThreadStaticSnapshot = threadStaticSnapshot;
            }

            public string StackTrace { get; }
            public object SingleObject { get; }
            public ICollection<KeyValuePair<FieldInfo, object>> ThreadStaticSnapshot { get; set; }
        }

        protected class InvocationContextDataflow
        {
            public InvocationContextDataflow(string stackTrace, string ruleId, object returnObject, object[] paramArray, object thisObject, object metadata,
                ICollection<KeyValuePair<FieldInfo, object>> threadStaticSnapshot)
            {
                StackTrace = stackTrace;
                RuleId = ruleId;
                ReturnObject = returnObject;
                ParamArray = paramArray;
                ThisObject = thisObject;
                Metadata = metadata;
                ThreadStaticSnapshot = threadStaticSnapshot;
            }

            public string StackTrace { get; }
            public string RuleId { get; }
            public object ReturnObject { get; }
            public object[] ParamArray { get; }
            public object ThisObject { get; }
            public object Metadata { get; }
            public ICollection<KeyValuePair<FieldInfo, object>> ThreadStaticSnapshot { get; set; }
        }

        protected class InvocationContextSliceDataflow
        {
            public InvocationContextSliceDataflow(string stackTrace, string ruleId, long returnIntPin, long thisIntPin, int startIndex, int length,
                ICollection<KeyValuePair<FieldInfo, object>> threadStaticSnapshot)
            {
                StackTrace = stackTrace;
                RuleId = ruleId;
                ReturnIntPin = returnIntPin;
                ThisIntPin = thisIntPin;
                StartIndex = startIndex;
                Length = length;
                ThreadStaticSnapshot = threadStaticSnapshot;
            }

            public string StackTrace { get; }
            public string RuleId { get; }
            public long ReturnIntPin { get; }
            public long ThisIntPin { get; }
            public int StartIndex { get; }
            public int Length { get; }
            public ICollection<KeyValuePair<FieldInfo, object>> ThreadStaticSnapshot { get; set; }
        }

        protected static class ThreadStaticSnapshotter
        {
            /// <summary>
            /// Every [ThreadStatic] static field of this assembly, gathered once.
            /// </summary>
            private static readonly ICollection<FieldInfo> ThreadStaticFields = typeof(DebugHelper).Assembly
                .GetTypes()
                .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(field => Attribute.GetCustomAttribute(field, typeof(ThreadStaticAttribute)) != null)
                .ToList();

            /// <summary>
            /// Reads the calling thread's values of the fields.
            /// </summary>
            public static ICollection<KeyValuePair<FieldInfo, object>> SnapshotThreadStaticFields()
            {
                return ThreadStaticFields.Select(x => new KeyValuePair<FieldInfo, object>(x, x.GetValue(null))).ToList();
            }

            /// <summary>
            /// Writes the values into the calling thread's copies of the fields.
            /// </summary>
            public static void RestoreThreadStaticFields(ICollection<KeyValuePair<FieldInfo, object>> snapshot)
            {
                foreach (var kvp in snapshot)
                {
                    kvp.Key.SetValue(null, kvp.Value);
                }
            }
        }
    }
}
