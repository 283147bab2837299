/*
 * Serves as a base for validators whose verdict depends only on the object being deserialized: the
 * context-aware IsSafe forwards to the one-argument overload that subclasses implement.
 */
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators {

	public abstract class SimpleUntrustedDeserializationValidator : IUntrustedDeserializationValidator {
		public abstract bool CanValidate( Type thisObjectType );

		public abstract bool IsSafe( Object thisObject );

		/// <summary>
		/// The context and tracking arguments are passed by ref but are neither read nor changed
		/// here.
		/// </summary>
		public bool IsSafe( Object thisObject, ref DataflowContext context, ref TrackingContext tracking ) {
			return IsSafe( thisObject );
		}
	}
}
