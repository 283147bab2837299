/*
 * Base class for helpers that run a delegate on another thread while keeping the caller's
 * thread-static state. It provides two context records that carry the invocation arguments and a
 * snapshot, and a snapshotter that finds every static field marked [ThreadStatic] in this
 * assembly. The snapshotter can read those fields' current values and write a saved set back.
 * Subclasses snapshot on the calling thread, restore inside the worker, re-snapshot after the
 * delegate runs, and restore again on the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanlaTra.Sensors.Utilities
{
	public abstract class DebugHelper
	{
		protected DebugHelper()
		{ }

		protected class InvocationContextSingleObject
		{
			public string StackTrace { get; init; }
			public object Data { get; init; }
			public object SingleObject { get; init; }
			/// <summary>
			/// Settable rather than init-only because the worker thread replaces it with a fresh
			/// snapshot after the delegate runs.
			/// </summary>
			public ICollection<KeyValuePair<FieldInfo, object>> ThreadStaticSnapshot { get; set; }
		}

		protected class InvocationContextDataFlow
		{
			public string StackTrace { get; init; }
			public object Data { get; init; }
			public string RuleId { get; init; }
			public object ReturnObject { get; init; }
			public object[] ParamArray { get; init; }
			public object ThisObject { get; init; }
			public object Original { get; init; }
			public ICollection<KeyValuePair<FieldInfo, object>> ThreadStaticSnapshot { get; set; }
		}

		protected static class ThreadStaticSnapshotter
		{
			/// <summary>
			/// Filled once by the static constructor; the field list never changes afterwards.
			/// </summary>
			static readonly ICollection<FieldInfo> ThreadStaticFields;

			static ThreadStaticSnapshotter()
			{
				// Scans public and non-public static fields of every type in the assembly, so the
				// reflection cost is paid once, on first use of the snapshotter.
				ThreadStaticFields = typeof(DebugHelper).Assembly.GetTypes()
					.SelectMany(type => type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static), (type, field) => new { type, field })
					.Select(a => new { a, threadStaticAttribute = (ThreadStaticAttribute)Attribute.GetCustomAttribute(a.field, typeof(ThreadStaticAttribute)) })
					.Where(a => a.threadStaticAttribute != null)
					.Select(a => a.a.field)
					.ToList();
			}

			public static ICollection<KeyValuePair<FieldInfo, object>> SnapshotThreadStaticFields()
			{
				// [ThreadStatic] values are per thread, so this captures only the values seen by
				// the thread that calls it.
				return ThreadStaticFields.Select(x => new KeyValuePair<FieldInfo, object>(x, x.GetValue(null))).ToList();
			}

			public static void RestoreThreadStaticFields(ICollection<KeyValuePair<FieldInfo, object>> snapshot)
			{
				foreach (var x in snapshot)
				{
					// Writes into the current thread's slot for each field; a null snapshot makes
					// the foreach throw.
					x.Key.SetValue(null, x.Value);
				}
			}
		}
	}
}
