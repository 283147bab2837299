/*
 * Runs registered jobs in order on a single background thread, once per pass, with a pass roughly
 * every second or sooner when SetSignal wakes it. StartThread does nothing while the list is
 * empty, so jobs must be added first. The list is locked for a whole pass, so AddJob waits until
 * the pass ends.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace LanlaTra.BackgroundJobs
{
	public static class SensorBackgroundThread
	{
		private static readonly List<ISensorBackgroundJob> jobs = new List<ISensorBackgroundJob>();
		private static readonly object lockObj = new object();
		private static readonly AutoResetEvent jobEvent = new AutoResetEvent(false);
		private static bool threadRunning = false;
		private static Thread thread;

		public static void StartThread()
		{
			if (threadRunning)
				return;

			if (jobs.Count == 0)
				return;

			threadRunning = true;
			thread = new Thread(ProcessJobs)
			{
				Name = "SensorBackgroundThread",
				IsBackground = true
			};
			thread.Start();
		}

		public static void StopThread()
		{
			// Only clears the flag; the thread exits after its current pass or wait, up to about a
			// second later.
			threadRunning = false;
		}

		public static void AddJob(ISensorBackgroundJob job)
		{
			lock (lockObj)
			{
				if (job != null)
					jobs.Add(job);
			}
		}

		private static void ProcessJobs()
		{
			var stopWatch = new Stopwatch();
			ISensorBackgroundJob job = null;

			while (threadRunning)
			{
				lock (lockObj)
				{
					for (var index = 0; index < jobs.Count; index++)
					{
						try
						{
							job = jobs[index];
							// The argument is the time since the last wait began; on the first
							// pass the stopwatch has not started, so it is 0.
							job.DelegateMethod((int)stopWatch.ElapsedMilliseconds);
						}
						catch (Exception ex)
						{
							// A failing job is logged and the loop moves on, so one job's
							// exception does not stop the others.
							var builder = new StringBuilder(String.Format(
								$"UnhandledException during background {job?.JobType} thread job.") );
							builder.AppendFormat("Error:{0}.", ex);
							ExceptionUtil.AppendInnerExceptionMessage(builder, ex);
							Logging.LogError(builder.ToString());
						}
					}
				}

				if (!threadRunning)
					continue;

				stopWatch.Reset();
				stopWatch.Start();
				jobEvent.WaitOne(1000);
			}
		}

		public static void SetSignal()
		{
			jobEvent.Set();
		}
	}
}
