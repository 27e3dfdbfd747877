// Plain stand-ins for the health centre's scheduler jobs: the first commit holds only their start and
// stop calls, so each logs that it started or stopped and does nothing more.
using Kingdee.BOS.Log;

namespace Kingdee.BOS.App.CloudHealthCenter.Scheduler
{
    public class TaskSchedulerJob
    {
        public static readonly TaskSchedulerJob Instance = new TaskSchedulerJob();

        public void Start(object state) => Logger.Info("TaskSchedulerJob", "TaskSchedulerJob start");

        public void Stop() => Logger.Info("TaskSchedulerJob", "TaskSchedulerJob stop");
    }

    public static class ComputingServiceJob
    {
        public static void Start() => Logger.Info("ComputingServiceJob", "ComputingServiceJob start");

        public static void Exit() => Logger.Info("ComputingServiceJob", "ComputingServiceJob exit");
    }

    public class TimerServiceJob
    {
        public static readonly TimerServiceJob Instance = new TimerServiceJob();

        public void StartTask() => Logger.Info("TimerServiceJob", "TimerServiceJob start");

        public void StopTask() => Logger.Info("TimerServiceJob", "TimerServiceJob stop");
    }

    public class ResetOfficesJob
    {
        public static readonly ResetOfficesJob Instance = new ResetOfficesJob();

        public void StartTask() => Logger.Info("ResetOfficesJob", "ResetOfficesJob start");

        public void StopTask() => Logger.Info("ResetOfficesJob", "ResetOfficesJob stop");
    }
}
