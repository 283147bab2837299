using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace LanlaTra.Sensors.Utilities
{
	public abstract class DebugHelper
	{
#pragma warning disable CA1823
		protected class InvocationContextSingleObject
		{
			public string StackTrace { get; init; } = null!;

			public object Data { get; init; } = null!;

			public object SingleObject { get; init; } = null!;

			public ICollection<KeyValuePair<FieldInfo, object?>> ThreadStaticSnapshot { get; set; } = null!;
		}

		protected class InvocationContextDataFlow
		{
			public string StackTrace { get; init; } = null!;
			public string RuleId { get; init; } = null!;
			public object ReturnObject { get; init; } = null!;
			public object?[] ParamArray { get; init; } = null!;
			public object ThisObject { get; init; } = null!;
			public object Metadata { get; init; } = null!;

			public ICollection<KeyValuePair<FieldInfo, object?>> ThreadStaticSnapshot { get; set; } = null!;
		}

		protected class InvocationContextSliceDataFlow
		{
			public string StackTrace { get; init; } = null!;
			public string RuleId { get; init; } = null!;
			public long ReturnObject { get; init; } = 0L;
			public long ThisObject { get; init; } = 0L;
			public int StartIndex { get; init; } = 0;
			public int Length { get; init; } = 0;

			public ICollection<KeyValuePair<FieldInfo, object?>> ThreadStaticSnapshot { get; set; } = null!;
		}
#pragma warning restore CA1823

		protected static class ThreadStaticSnapshotter
		{
			/// <summary>
			/// Every static field in this assembly marked ThreadStatic, gathered once so each
			/// snapshot only reads the cached list.
			/// </summary>
			private static readonly ICollection<FieldInfo> ThreadStaticFields;

			static ThreadStaticSnapshotter()
			{
				ThreadStaticFields =
					typeof(DebugHelper).Assembly
						.GetTypes()
						.SelectMany(
							type => type.GetFields(
								BindingFlags.Static
								| BindingFlags.Public
								| BindingFlags.NonPublic),
							(type, field) => new { type, field })
						.Select(a => new { a.type, a.field, ThreadStaticAttribute = Attribute.GetCustomAttribute(a.field, typeof(ThreadStaticAttribute)) })
						.Where(a => a.ThreadStaticAttribute != null)
						.Select(a => a.field)
						.ToList();
			}

			/// <summary>
			/// Reads each field's value for the calling thread only, so the result describes the
			/// thread that takes it.
			/// </summary>
			public static ICollection<KeyValuePair<FieldInfo, object?>> SnapshotThreadStaticFields()
			{
				return ThreadStaticFields
					.Select(x => new KeyValuePair<FieldInfo, object?>(x, x.GetValue(null)))
					.ToList();
			}

			/// <summary>
			/// Writes each value into the calling thread's copy of the field; running it on another
			/// thread moves the state there.
			/// </summary>
			public static void RestoreThreadStaticFields(ICollection<KeyValuePair<FieldInfo, object?>> snapshot)
			{
				foreach (var kvp in snapshot)
				{
					kvp.Key.SetValue(null, kvp.Value);
				}
			}
		}
	}

	public class DebugHelperActionSingleObject : DebugHelper
	{
		private readonly SingleObjectDelegate _profilerDelegate;

		public DebugHelperActionSingleObject(SingleObjectDelegate profilerDelegate)
		{
			_profilerDelegate = profilerDelegate;
		}

		/// <summary>
		/// C# exceptions on multiple threads doesn't allow us to see the whole stack so just
		/// run this async here and invoke the delegate in a contructed stack trace.
		/// </summary>
		public void DebugSafeInvoker(object? state)
		{
			// Taken on the caller's thread before switching threads, so the worker can start from
			// the same thread-static state.
			var threadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();

			// Build a trace to include in exceptions that originated on another thread
			var context =
				new InvocationContextSingleObject()
				{
					SingleObject = state!,
					ThreadStaticSnapshot = threadStaticSnapshot,
					StackTrace = Environment.StackTrace,
				};

			try
			{
				Invoke(context);
			}
			finally
			{
				// Copies the worker's final state back to the caller's thread. On success it is
				// the worker's state after the delegate; if the delegate throws, the worker's
				// snapshot is never taken, so the caller's own earlier state is restored.
				ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
			}
		}

		private void Invoke(InvocationContextSingleObject context)
		{
			// Blocks the caller until the worker finishes. GetResult rethrows the delegate's own
			// exception rather than an AggregateException.
			Task
				.Run(() => Invoker(context))
				.GetAwaiter()
				.GetResult();
		}

		private void Invoker(InvocationContextSingleObject context)
		{
			// Attributes, etc..., need to live on this thread.
			// They have been created on other threads, tho...
			ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);

			_profilerDelegate.Invoke(context.SingleObject);

			// Replaces the snapshot so changes the delegate made to thread-static fields reach the
			// caller. The context object is shared with the caller, which reads it after the task
			// completes.
			context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
		}
	}

	public class DebugHelperWrappedDataFlow : DebugHelper
	{
		private readonly WrappedDataFlowDelegate _profilerDelegate;

		public DebugHelperWrappedDataFlow(WrappedDataFlowDelegate profilerDelegate)
		{
			_profilerDelegate = profilerDelegate;
		}

		public object DebugSafeInvokerWithResult(
			string ruleId,
			object returnObject,
			object thisObject,
			object?[] paramArray,
			object metadata)
		{
			// Snapshot before the thread switch, as in the other wrappers.
			var threadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();

			// Build a trace to include in exceptions that originated on another thread
			var context =
				new InvocationContextDataFlow()
				{
					RuleId = ruleId,
					ReturnObject = returnObject,
					ThisObject = thisObject,
					ParamArray = paramArray,
					Metadata = metadata,
					ThreadStaticSnapshot = threadStaticSnapshot,
					StackTrace = Environment.StackTrace,
				};

			try
			{
				// The delegate's return value passes straight back once the thread-static state
				// has been copied back in the finally block.
				return InvokeWithResult(context);
			}
			finally
			{
				ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
			}
		}

		private object InvokeWithResult(InvocationContextDataFlow context)
		{
			return
				Task
					.Run(() => InvokerWithResult(context))
					.GetAwaiter()
					.GetResult();
		}

		private object InvokerWithResult(InvocationContextDataFlow context)
		{
			// Attributes, etc..., need to live on this thread.
			// They have been created on other threads, tho...
			ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);

			var returnValue =
				_profilerDelegate.Invoke(
					context.RuleId,
					context.ReturnObject,
					context.ThisObject,
					context.ParamArray,
					context.Metadata);

			// Taken after the delegate returns but before its value is handed back, so the caller
			// sees both the result and the updated state.
			context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();

			return returnValue;
		}
	}

	public class DebugHelperActionDataFlow : DebugHelper
	{
		private readonly DataFlowDelegate _profilerDelegate;

		public DebugHelperActionDataFlow(DataFlowDelegate profilerDelegate)
		{
			_profilerDelegate = profilerDelegate;
		}

		/// <summary>
		/// C# exceptions on multiple threads doesn't allow us to see the whole stack so just
		/// run this async here and invoke the delegate in a contructed stack trace.
		/// </summary>
		public void DebugSafeInvoker(
			string ruleId,
			object returnObject,
			object thisObject,
			object?[] paramArray,
			object metadata)
		{
			var threadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();

			// Build a trace to include in exceptions that originated on another thread
			var context =
				new InvocationContextDataFlow()
				{
					RuleId = ruleId,
					ReturnObject = returnObject,
					ThisObject = thisObject,
					ParamArray = paramArray,
					Metadata = metadata,
					ThreadStaticSnapshot = threadStaticSnapshot,
					StackTrace = Environment.StackTrace,
				};

			try
			{
				Invoke(context);
			}
			finally
			{
				ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
			}
		}

		private void Invoke(InvocationContextDataFlow context)
		{
			Task
				.Run(() => Invoker(context))
				.GetAwaiter()
				.GetResult();
		}

		private void Invoker(InvocationContextDataFlow context)
		{
			// Attributes, etc..., need to live on this thread.
			// They have been created on other threads, tho...
			ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);

			_profilerDelegate.Invoke(
				context.RuleId,
				context.ReturnObject,
				context.ThisObject,
				context.ParamArray,
				context.Metadata);

			context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
		}
	}

	public class DebugHelperActionRefStructSlice : DebugHelper
	{
		/// <summary>
		/// Slice arguments are passed as longs and indexes instead of the span itself, which lets
		/// them be stored in a context object and moved to a worker thread.
		/// </summary>
		private readonly RefStructSliceDelegate _profilerDelegate;

		public DebugHelperActionRefStructSlice(RefStructSliceDelegate profilerDelegate)
		{
			_profilerDelegate = profilerDelegate;
		}

		/// <summary>
		/// Same pattern as the other wrappers: snapshot, run the delegate on a worker, then restore
		/// the worker's state on the calling thread.
		/// </summary>
		public void DebugSafeInvoker(
			string ruleId,
			long returnObject,
			long thisObject,
			int startIndex,
			int length)
		{
			var threadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();

			// Build a trace to include in exceptions that originated on another thread
			var context =
				new InvocationContextSliceDataFlow()
				{
					RuleId = ruleId,
					ReturnObject = returnObject,
					ThisObject = thisObject,
					StartIndex = startIndex,
					Length = length,
					ThreadStaticSnapshot = threadStaticSnapshot,
					StackTrace = Environment.StackTrace,
				};

			try
			{
				Invoke(context);
			}
			finally
			{
				ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
			}
		}

		private void Invoke(InvocationContextSliceDataFlow context)
		{
			Task
				.Run(() => Invoker(context))
				.GetAwaiter()
				.GetResult();
		}

		private void Invoker(InvocationContextSliceDataFlow context)
		{
			// Attributes, etc..., need to live on this thread.
			// They have been created on other threads, tho...
			ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);

			_profilerDelegate.Invoke(
				context.RuleId,
				context.ReturnObject,
				context.ThisObject,
				context.StartIndex,
				context.Length);

			context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
		}
	}
}
