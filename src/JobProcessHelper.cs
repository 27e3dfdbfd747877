/*
 * Starts and stops the scheduler process's background jobs and its embedded HTTP host through two
 * static calls. When the current configuration's DisableJobProcess flag is set, only the timer and
 * reset-offices jobs and the host run; otherwise the background, computing, full-text search, flow
 * storage, log file and task scheduler jobs start too.
 */
using Kingdee.BOS.App.CloudHealthCenter.Scheduler;
using System;

namespace Kingdee.BOS.Schedule.Core
{
    /// <summary>
    ///云星空任务进程助手
    /// </summary>
    public class JobProcessHelper : MarshalByRefObject
    {
        /// <summary>
        ///启动
        /// </summary>
        public static void Start()
        {
            // Stop reads this flag again rather than remembering what Start did, so both calls
            // rely on it holding the same value.
            if (!KDConfiguration.Current.DisableJobProcess)
            {
                BackgroundJob.Instance().StartTask();
                ComputingServiceJob.Start();
                FullTextSearchJob.Instance.StartTask();
                FlowStorageJob.Instance.StartTask();
                LogFileServiceJob.Instance.StartTask();
                TaskSchedulerJob.Instance.Start(null);
            }
            // These two jobs run whatever the flag says, so they are started and stopped outside
            // the condition.
            TimerServiceJob.Instance.StartTask();
            ResetOfficesJob.Instance.StartTask();

            // The host starts last, once every job it may serve has been started.
            HttpHost.Start();
        }

        /// <summary>
        /// 停止
        /// </summary>
        public static void Stop()
        {
            if (!KDConfiguration.Current.DisableJobProcess)
            {
                BackgroundJob.Instance().StopTask();
                ComputingServiceJob.Exit();
                FullTextSearchJob.Instance.StopTask();
                FlowStorageJob.Instance.StopTask();
                TaskSchedulerJob.Instance.Stop();
            }
            TimerServiceJob.Instance.StopTask();
            ResetOfficesJob.Instance.StopTask();

            HttpHost.Stop();
        }
    }
}
