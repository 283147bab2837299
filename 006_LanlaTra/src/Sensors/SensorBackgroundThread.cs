/*
 * Runs the registered jobs on one background thread. Jobs are added with AddJob, and StartThread
 * then launches the loop. Each pass calls every job's action under the job lock, then waits up to
 * a second or until SetSignal fires, repeating until StopThread clears the running flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using DalteNo.Utilities;

namespace LanlaTra.Sensors
{
    /// <summary>
    /// Runs the registered background jobs about once a second, or sooner when signaled.
    /// </summary>
    public static class SensorBackgroundThread
    {
        private static bool running;
        private static Thread thread;
        private static readonly List<SensorBackgroundJob> jobs = new List<SensorBackgroundJob>();
        private static readonly object jobsLock = new object();
        private static readonly AutoResetEvent signal = new AutoResetEvent(false);

        public static void StartThread()
        {
            if (running) return;
            // The thread starts only if at least one job was added beforehand; with none the call
            // does nothing, and another call is needed once jobs exist.
            if (jobs.Count <= 0) return;

            running = true;
            thread = new Thread(Run);
            thread.Name = "SensorBackgroundThread";
            thread.IsBackground = true;
            thread.Start();
        }

        public static void StopThread()
        {
            // Only clears the flag; the loop notices it once the current pass or wait ends, which
            // can take up to a second.
            running = false;
        }

        public static void AddJob(SensorBackgroundJob job)
        {
            // Blocks while a pass is running, because Run holds this same lock for the whole pass;
            // null jobs are dropped.
            lock (jobsLock)
            {
                if (job != null)
                {
                    jobs.Add(job);
                }
            }
        }

        private static void Run()
        {
            var stopwatch = new Stopwatch();
            SensorBackgroundJob job = null;
            while (running)
            {
                lock (jobsLock)
                {
                    for (var i = 0; i < jobs.Count; i++)
                    {
                        try
                        {
                            job = jobs[i];
                            // Receives the milliseconds since the previous wait began: 0 on the
                            // first pass, about 1000 after a full wait, or about 300 if SetSignal
                            // ended the wait at that point, with later jobs in a pass seeing
                            // slightly more.
                            job.DelegateMethod((int)stopwatch.ElapsedMilliseconds);
                        }
                        catch (Exception ex)
                        {
                            // An exception from one job is logged, and the loop goes on to the
                            // next job.
                            var message = new StringBuilder($"UnhandledException during background {job?.JobType} thread job.");
                            message.AppendFormat("Error:{0}.", ex);
                            ExceptionUtil.AppendInnerExceptionMessage(message, ex);
                            Logging.LogError(message.ToString());
                        }
                    }
                }

                // Skips the wait when stopping, so the loop exits at once.
                if (!running) continue;

                stopwatch.Reset();
                stopwatch.Start();
                // Waits at most 1000 ms; a SetSignal made while jobs run stays set in the
                // AutoResetEvent and ends the next wait immediately.
                signal.WaitOne(1000);
            }
        }

        public static void SetSignal()
        {
            signal.Set();
        }
    }
}
