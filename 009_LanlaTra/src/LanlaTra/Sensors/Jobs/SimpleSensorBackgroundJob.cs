#region

using System;

#endregion

namespace LanlaTra.Sensors.Jobs
{
	/// <summary>
	/// Class SimpleSensorBackgroundJob.
	/// Implements the <see cref="LanlaTra.Sensors.Jobs.ISensorBackgroundJob" />
	/// </summary>
	/// <seealso cref="LanlaTra.Sensors.Jobs.ISensorBackgroundJob" />
	public class SimpleSensorBackgroundJob : ISensorBackgroundJob
	{
		/// <summary>
		/// Initializes a new instance of the SimpleSensorBackgroundJob class.
		/// </summary>
		protected SimpleSensorBackgroundJob(SensorBackgroundJobType jobType)
		{
			// Leaves DelegateMethod null for subclasses to set; a null delegate throws on invoke
			// and is logged on each pass.
			JobType = jobType;
		}

		public SimpleSensorBackgroundJob(SensorBackgroundJobType jobType, Action<int> action)
		{
			JobType = jobType;
			// The action receives the elapsed milliseconds since the last pass.
			DelegateMethod = action;
		}
		/// <summary>
		/// Gets or sets the type of the job.
		/// </summary>
		/// <value>The type of the job.</value>
		public SensorBackgroundJobType JobType { get; set; }

		/// <summary>
		/// Gets or sets the delegate method that is invoked on the background thread.
		/// </summary>
		/// <value>The delegate method.</value>
		public Action < int > DelegateMethod { get; set; }
	}
}
