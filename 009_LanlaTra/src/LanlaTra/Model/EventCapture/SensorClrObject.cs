using System;

namespace LanlaTra.Model.EventCapture
{
	/// <summary>
	/// This wraps information about a CLR object and is used to pass it through
	/// other parts of the Sensors library to the Core library.
	/// </summary>
	/// <remarks>
	/// NOTE: Core reads these off using Json and the names as they are defined here.
	///       Any changes to the names and types here must also be made in the
	///       corresponding RuntimeEventSensorObject class in Core.
	///       Failure to do so will result in silent issues with these values.
	/// </remarks>
	public class SensorClrObject
	{
		/// <summary>
		/// Whether or not the CLR object has been tracked.
		/// </summary>
		public bool Tracked { get; set; }
		/// <summary>
		/// The hash code for the CLR object.
		/// </summary>
		public int HashCode { get; set; }
		/// <summary>
		/// The string value of the CLR object.
		/// </summary>
		public string Value { get; set; }
		/// <summary>
		/// When set, the consumer is expected to combine HashCode with Value, since Value then
		/// holds only a type name or a ToString result.
		/// </summary>
		public bool NeedsHashCodeAppended { get; set; }
	}

	public class MethodSnapshot
	{
		public SensorClrObject This { get; set; }
		public SensorClrObject[] Args { get; set; }
		public SensorClrObject Return { get; set; }
		public string [] Stack { get; set; }
		public long TimeInUtcTicks { get; private set; }

		public MethodSnapshot(SensorClrObject thisObject, SensorClrObject[] arguments, SensorClrObject returnObject, long timeUtcTicks, string[] stack = null)
		{
			This = thisObject;
			Args = arguments;
			Return = returnObject;
			Stack = stack;
			TimeInUtcTicks = timeUtcTicks;
		}

		/// <summary>
		/// Args are matched to tracking by index, so their order must follow the method's parameter
		/// order.
		/// </summary>
		public void UpdateTracked(Assess.DataFlow.Tracking.TrackingContext tracking)
		{
			if (This != null && tracking.IsThisTracked())
			{
				This.Tracked = true;
			}
			if (Args == null)
			{
				return;
			}

			for (var i = 0; i < Args.Length; ++i)
			{
				if (Args[i] != null && tracking.IsParameterTracked(i))
				{
					Args[i].Tracked = true;
				}
			}
		}
	}
}
