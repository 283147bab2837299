using System;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
	/// <summary>
	/// All simple UD validators should derive from this base class. It provides an implementation 
	/// that drops parameters passed to the UD validator. This is used in cases where the UD logic
	/// is dependent solely on the type of the object rather than its content.
	/// </summary>
	public abstract class SimpleUntrustedDeserializationValidator : IUntrustedDeserializationValidator
	{
	    /// <summary>
	    /// Determines if the given validator can validate this type
	    /// </summary>
	    /// <param name="thisObjectType"></param>
	    /// <returns></returns>
	    public abstract bool CanValidate(Type thisObjectType);
         
		/// <summary>
		/// Simple UD validators that derive from this base don't require context and don't require tracking.
		/// </summary>
		/// <param name="thisObject"></param>
		/// <param name="context"></param>
		/// <param name="tracking"></param>
		/// <returns></returns>
		public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
		{
			// The context and tracking arguments are dropped here, so results from derived
			// validators can depend only on the object they are given. Changes made to context or
			// tracking inside the overload are never written back through the refs.
			return IsSafe(thisObject);
		}

		/// <summary>
		/// The actual validator logic that validates an object
		/// </summary>
		/// <param name="thisObject">the object being validated</param>
		/// <returns></returns>
		public abstract bool IsSafe(object thisObject);
	}
}
