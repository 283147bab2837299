using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using DalteNo.Logs;
using DalteNo.Utilities;

namespace LanlaTra.BackgroundJobs
{
    public static class SensorBackgroundThread
    {
        private static bool _threadRunning;
        private static Thread _thread;
        private static List<ISensorBackgroundJob> _jobs = new List<ISensorBackgroundJob>();
        private static object _jobsLock = new object();
        private static AutoResetEvent _signal = new AutoResetEvent(false);

        /// <summary>
        /// Starts the thread if there are any registered jobs
        /// </summary>
        public static void StartThread()
        {
            // Jobs added after the start are still picked up. If no job is registered yet, a later
            // call is needed.
            if (!_threadRunning && _jobs.Count > 0)
            {
                _threadRunning = true;
                _thread = new Thread(DoWork);
                _thread.Name = "SensorBackgroundThread";
                _thread.IsBackground = true;
                _thread.Start();
            }
        }

        /// <summary>
        /// Stop the thread.  The thread will probably stop within a second or so.
        /// </summary>
        public static void StopThread()
        {
            // The loop exits after its current pass and a wait of up to one second, and the thread
            // is not joined.
            _threadRunning = false;
        }

        /// <summary>
        /// Adds a job to the queue to be run on the background thread
        /// </summary>
        /// <param name="job"></param>
        public static void AddJob(ISensorBackgroundJob job)
        {
            lock (_jobsLock)
            {
                if (job != null)
                {
                    _jobs.Add(job);
                }
            }
        }

        /// <summary>
        /// Loop and execute all jobs
        /// </summary>
        private static void DoWork()
        {
            var timer = new Stopwatch();
            ISensorBackgroundJob job = null;
            while (_threadRunning)
            {
                // Using the lock here ensures that at the time of adding a job not in the middle
                // of jobs processing
                lock (_jobsLock)
                {
                    for (int index = 0; index < _jobs.Count; index++)
                    {
                        try
                        {
                            job = _jobs[index];
                            // The first pass passes 0, because the stopwatch has not started yet.
                            // Later passes pass the time since the previous wait began, which
                            // covers the wait but not the time spent running jobs.
                            job.DelegateMethod((int)timer.ElapsedMilliseconds);
                        }
                        catch (Exception ex)
                        {
                            // One failing job is logged, and the remaining jobs still run this
                            // pass.
                            StringBuilder message = new StringBuilder(
                                $"UnhandledException during background {job?.JobType} thread job.");
                            message.AppendFormat("Error:{0}.", ex);
                            ExceptionUtil.AppendInnerExceptionMessage(message, ex);
                            Logging.LogError(message.ToString());
                        }
                    }
                }

                if (_threadRunning)
                {
                    timer.Reset();
                    timer.Start();

                    // Wait for a signal or for 1 second
                    _signal.WaitOne(1000);
                }
            }
        }

        public static void SetSignal()
        {
            _signal.Set();
        }
    }
}
