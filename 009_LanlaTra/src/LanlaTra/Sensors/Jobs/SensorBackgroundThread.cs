#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using DalteNo.Logs;
using DalteNo.Utilities;

#endregion

namespace LanlaTra.Sensors.Jobs
{
	/// <summary>
	/// Runs every registered job in turn on one background thread, about once a second or sooner
	/// when signalled.
	/// </summary>
	public static class SensorBackgroundThread
	{
		private static List < ISensorBackgroundJob > backgroundJobs = new List <ISensorBackgroundJob>();
		private static object lockObject = new object();
		private static AutoResetEvent waitingEvent = new AutoResetEvent(false);
		private static bool oKRunThread;

		private static Thread thread;

		/// <summary>
		/// Starts the thread running.
		/// </summary>
		public static void StartThread()
		{
			// The flag is not locked, so two concurrent callers could each start a thread.
			if (oKRunThread == false)
			{
				// With no jobs registered the thread is not started; jobs added later need another
				// StartThread call.
				if (backgroundJobs.Count > 0)
				{
					//we have jobs waiting so start the background thread  
					oKRunThread = true;
					thread = new Thread(AssessJobThread);
					thread.Name = "SensorBackgroundThread";
					// A background thread does not keep the process alive on shutdown.
					thread.IsBackground = true;
					thread.Start();
				}
			}
		}

		/// <summary>
		/// Stops the thread.
		/// </summary>
		public static void StopThread()
		{
			// The loop only exits after the current pass and wait finish, up to about one second
			// later.
			oKRunThread = false;
		}

		/// <summary>
		/// Adds the job.
		/// </summary>
		public static void AddJob(ISensorBackgroundJob job)
		{
			lock (lockObject)
			{
				if (job != null)
				{
					backgroundJobs.Add( job );
				}
			}
		}

		/// <summary>
		/// Asses the job thread.
		/// </summary>
		private static void AssessJobThread()
		{
			Stopwatch stopwatch = new Stopwatch();
			ISensorBackgroundJob currentJob = null;

			//while we are suppose to keep running the background thread
			while (oKRunThread)
			{
				//lock the job list while the jobs run
				lock (lockObject)
				{
					// The lock is held while the jobs run, so AddJob blocks until a whole pass
					// completes.
					for ( int i = 0; i < backgroundJobs.Count; i++ )  
					{
						try
						{
							currentJob = backgroundJobs[i];
							// The argument is the milliseconds since the previous wait started,
							// e.g. about 1000 after a full timeout, and 0 on the first pass.
							currentJob.DelegateMethod.Invoke((int)stopwatch.ElapsedMilliseconds);
						}
						catch (Exception ex)
						{
							// One failing job is logged and the rest of the pass still runs.
							var excpetionText = new StringBuilder(string.Format("UnhandledException during background {0} thread job.", currentJob?.JobType));
							excpetionText.AppendFormat("Error:{0}.", ex);
							ExceptionUtil.AppendInnerExceptionMessage(excpetionText, ex);
							Logging.LogError(excpetionText.ToString());
						}
					}
				}

				if (!oKRunThread)
				{
					break;
				}

				stopwatch.Reset();
				stopwatch.Start();
				// Waits up to 1000 ms; SetSignal ends the wait early.
				waitingEvent.WaitOne(1000);
			}
		}

		public static void SetSignal()
		{
			waitingEvent.Set();
		}
	}
}
