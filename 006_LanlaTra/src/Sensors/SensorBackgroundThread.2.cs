using DalteNo;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace LanlaTra.Sensors
{
	/// <summary>
	/// One shared background thread that runs every job in order, about once a second, or sooner
	/// when signalled.
	/// </summary>
	public static class SensorBackgroundThread
	{
		private static bool _threadRunning;
		private static Thread _thread;

		private static List<SensorBackgroundJob> _jobs = new List<SensorBackgroundJob>();
		private static readonly object _jobsLock = new object();
		private static AutoResetEvent _signal = new AutoResetEvent(false);

		/*
		 * Starts the background thread if it isn't running yet and jobs have been added.
		 */
		public static void StartThread()
		{
			// This check runs without a lock, so concurrent callers could start two threads. Jobs
			// must already be added, or no thread is started.
			if (_threadRunning == false && _jobs.Count > 0)
			{
				_threadRunning = true;
				_thread = new Thread(DoWork);
				_thread.Name = "SensorBackgroundThread";
				_thread.IsBackground = true;
				_thread.Start();
			}
		}

		/*
		 * This is called internally to stop this thread.
		 */
		public static void StopThread()
		{
			// The loop exits after the current pass, or after the current wait of up to one
			// second.
			_threadRunning = false;
		}

		/*
		 * Works both before the thread is started as well as after the thread is started.
		 */
		public static void AddJob(SensorBackgroundJob job)
		{
			lock (_jobsLock)
			{
				if (job != null)
				{
					_jobs.Add(job);
				}
			}
		}

		/*
		 * The main loop.
		 */
		private static void DoWork()
		{
			Stopwatch stopwatch = new Stopwatch();
			SensorBackgroundJob job = null;

			while (_threadRunning)
			{
				lock (_jobsLock)
				{
					// Jobs run while holding the lock, so AddJob blocks until the whole pass
					// finishes. A job with a null delegate is logged as an error on every pass.
					for (int i = 0; i < _jobs.Count; i++)
					{
						try
						{
							job = _jobs[i];
							// The first pass reports 0, because the stopwatch has not started yet.
							job.DelegateMethod((int)stopwatch.ElapsedMilliseconds);
						}
						catch (Exception e)
						{
							StringBuilder sb = new StringBuilder($"UnhandledException during background {job?.JobType} thread job.");
							sb.AppendFormat("Error:{0}.", e);
							ExceptionUtil.AppendInnerExceptionMessage(sb, e);
							Logging.LogError(sb.ToString());
						}
					}
				}
				if (_threadRunning)
				{
					stopwatch.Reset();
					stopwatch.Start();
					// Waits up to one second. SetSignal ends the wait early.
					_signal.WaitOne(1000);
				}
			}
		}

		/*
		 * Wakes the thread so that the jobs run early.
		 */
		public static void SetSignal()
		{
			_signal.Set();
		}
	}
}
