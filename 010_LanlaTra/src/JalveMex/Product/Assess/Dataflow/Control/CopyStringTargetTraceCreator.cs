using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace JalveMex.Product.Assess.Dataflow.Control
{
	/// <summary>
	/// Modifies a trace creator so that the target is a copy of the original string
	/// (it will not be interned).
	/// </summary>
	public class CopyStringTargetTraceCreator : ITraceCreator
	{
		private readonly ITraceCreator _traceCreator;

		/// <summary>
		/// Creates a new instance of <see cref="CopyStringTargetTraceCreator"/>.
		/// </summary>
		/// <param name="traceCreator">The underlying trace creator.</param>
		public CopyStringTargetTraceCreator(ITraceCreator traceCreator)
		{
			_traceCreator = traceCreator;
		}

		/// <summary>
		/// Creates the update plan for the given context. If a string was targeted, it will be
		/// changed to a copy of the original string.
		/// </summary>
		/// <param name="context">The dataflow context.</param>
		/// <param name="tracking">The tracking context.</param>
		/// <param name="target">The targeted object.</param>
		/// <returns>The resulting update plan.</returns>
		public TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
		{
			// Allow the underlying implementation to identify the update plan, way
			// more efficient than duplicating this code
			var plan = _traceCreator.Create(ref context, tracking, target);

			// Only the first update is examined; plans whose first target is not a string yield
			// null, so no update happens at all for them.
			if (plan != null
				&& plan.HasUpdate
				&& plan.Updates[0].Target is string originalString)
			{
				var copy = StringUtility.CopyString(originalString);

				// The copy is stored in the context metadata so later steps can reach the same
				// instance that carries the trace.
				context.Metadata = copy;

				// The trace is reattached to the copy, keeping the tag on a distinct instance
				// instead of on a string that may be shared.
				return new TraceUpdatePlan(copy, plan.Updates[0].Trace);
			}

			return null;
		}
	}
}
