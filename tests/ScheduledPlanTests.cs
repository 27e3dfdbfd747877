using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;
using Kingdee.BOS.Schedule.Core;
using Kingdee.BOS.Schedule.Core.PaaS;
using Xunit;
using Schedule = Kingdee.BOS.Core.Schedule;

namespace Tests
{
    public class ScheduledPlanTests
    {
        private static readonly string Url = Platform.Server == null ? null : KDConfiguration.Current.ManagementSiteUrl;

        /// <summary>
        /// The job's private in-memory plan list, read by reflection. The job's own thread may
        /// change it while a test reads it.
        /// </summary>
        private static List<Schedule> Plans(BackgroundJob job) => (List<Schedule>)Platform.Field(typeof(BackgroundJob), "_scheduleList").GetValue(job);

        private static ManagementCenterServiceProxy Center() => new ManagementCenterServiceProxy { HostURL = Url };

        [Fact]
        public void BackgroundJobRunsTheDuePlansOfDataCentresThatRunTasksThenFreesItsSign()
        {
            BackgroundJob job = BackgroundJob.Instance();
            DateTime started = DateTime.Now;
            job.StartTask();

            // At least three RunSchedule lines and an error for S-NOCLASS, seen within 20, show a
            // full pass over dc1.
            Assert.True(Platform.Within(20, () => Platform.LinesWith("RunSchedule dc1").Length >= 3 && Platform.LinesWith("ErrorLog dc1 S-NOCLASS").Length > 0));
            foreach (string id in new[] { "S-MINUTE", "S-DAILY", "S-CRON" })
            {
                // The trailing space stops an id from matching a longer id that starts with it.
                Assert.NotEmpty(Platform.LinesWith($"RunSchedule dc1 {id} "));
            }
            Assert.Contains("no plug-in to run", Platform.LinesWith("ErrorLog dc1 S-NOCLASS")[0]);
            // dc2 must get no call at all, not even Initialize or the sign check.
            foreach (string call in new[] { "Initialize", "CanGetScheduleByDataCenterId", "RunSchedule", "WriteScheduleLog ErrorLog" })
            {
                Assert.Empty(Platform.LinesWith(call + " dc2"));
            }
            // ToArray copies the list before searching, since the job may be changing it. The ?.
            // check skips null entries.
            Func<Schedule> minutePlan = () => Plans(job).ToArray().FirstOrDefault(p => p?.ScheduleId == "S-MINUTE");
            Assert.True(Platform.Within(5, () => minutePlan() != null));
            DateTime next = minutePlan().ExecuteTime;
            // The minute plan's next time falls between the test's start and one minute from now,
            // on a whole minute.
            Assert.InRange(next, started, DateTime.Now.AddMinutes(1));
            Assert.Equal(0, next.Second);
            // While the job runs it holds dc1, so another host's sign is refused.
            Assert.True(Center().CanGetScheduleByDataCenterId("dc1", "another host", 1) == false);

            job.StopTask();

            // Stopping cancels the job's sign under BackgroundJobTag, after which another host can
            // sign. That sign is dropped at once so later tests find dc1 free.
            Assert.NotEmpty(Platform.LinesWith($"CancelSign {BackgroundJob.BackgroundJobTag}"));
            Assert.True(Center().CanGetScheduleByDataCenterId("dc1", "another host", 1));
            Center().CancelSign("another host", null);
        }

        [Fact]
        public void PaaSHandsTheDuePlansOfItsManagementSiteToTheAction()
        {
            // The static singleton is saved and put back in finally, so the other tests keep the
            // instance they had.
            object singleton = Platform.Field(typeof(BackgroundJob), "_backJob").GetValue(null);
            List<Schedule> sent = new List<Schedule>();
            BackgroundJobPaaS paas = new BackgroundJobPaaS { ManagementSiteUrl = Url, SendScheduleAction = s => { lock (sent) sent.Add(s); } };
            List<Schedule> none = new List<Schedule>();
            // A PaaS job without ManagementSiteUrl must send nothing.
            BackgroundJobPaaS unset = new BackgroundJobPaaS { SendScheduleAction = s => none.Add(s) };
            try
            {
                paas.StartTask();
                unset.StartTask();
                // sent is locked because the action is called from the job's thread.
                Assert.True(Platform.Within(20, () => { lock (sent) return sent.Any(s => s.ScheduleId == "S-MINUTE"); }));
                lock (sent)
                {
                    Assert.All(sent, s => Assert.Equal("dc1", s.Context.DBId));
                }
                Assert.Empty(none);
            }
            finally
            {
                paas.StopTask();
                unset.StopTask();
                Platform.Field(typeof(BackgroundJob), "_backJob").SetValue(null, singleton);
            }
        }

        private static Schedule Plan(ExecuteIntervalUnit unit, int interval, DateTime executeTime, string cron = null) => new Schedule
        {
            ScheduleId = "S-RULE",
            Context = new Context { DBId = "dc1" },
            ExecuteIntervalUnit = unit,
            ExecuteInterval = interval,
            ExecuteTime = executeTime,
            CronExpression = cron == null ? null : new CronExpression(cron)
        };

        /// <summary>
        /// Runs the private GetScheduleNextExecuteTime on a fresh instance made through the
        /// non-public constructor.
        /// </summary>
        private static DateTime? NextTime(Schedule plan) =>
            (DateTime?)Platform.Call(Activator.CreateInstance(typeof(BackgroundJob), true), "GetScheduleNextExecuteTime", plan);

        [Fact]
        public void NextTimeStepsOneIntervalFromThePlannedTimeForEachUnit()
        {
            // A planned time far in the future, so each case takes exactly one step and none has
            // to catch up.
            DateTime planned = new DateTime(2099, 1, 31, 10, 0, 0);
            Assert.Equal(planned.AddMinutes(30), NextTime(Plan(ExecuteIntervalUnit.Minute, 30, planned)));
            Assert.Equal(planned.AddDays(2), NextTime(Plan(ExecuteIntervalUnit.Day, 2, planned)));
            Assert.Equal(planned.AddDays(14), NextTime(Plan(ExecuteIntervalUnit.Week, 2, planned)));
            // A one-month step from the 31st lands on February's last day, the same clamping that
            // DateTime.AddMonths gives.
            Assert.Equal(new DateTime(2099, 2, 28, 10, 0, 0), NextTime(Plan(ExecuteIntervalUnit.Month, 1, planned)));
            Assert.Equal(planned.AddYears(1), NextTime(Plan(ExecuteIntervalUnit.Year, 1, planned)));
            // The expression fires daily at 12:00:00, so the next time after 10:00 is noon of the
            // same day.
            Assert.Equal(new DateTime(2099, 1, 31, 12, 0, 0), NextTime(Plan(ExecuteIntervalUnit.CRONTriggerExpression, 0, planned, "0 0 12 * * ?")));
        }

        [Fact]
        public void AfterDowntimeTheNextTimeIsTheFirstStepAfterNow()
        {
            DateTime late = DateTime.Now.AddMinutes(-47);
            // The plan is 47 minutes late with a 30-minute step. One step ends 17 minutes ago,
            // still in the past, so two steps give 13 minutes from now.
            Assert.Equal(late.AddMinutes(60), NextTime(Plan(ExecuteIntervalUnit.Minute, 30, late)));

            DateTime monthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // Stepping by one month from three months back, the first time after now is next
            // month's first. Stepping by three from four months back gives -4, -1, then +2 months.
            Assert.Equal(monthStart.AddMonths(1), NextTime(Plan(ExecuteIntervalUnit.Month, 1, monthStart.AddMonths(-3))));
            Assert.Equal(monthStart.AddMonths(2), NextTime(Plan(ExecuteIntervalUnit.Month, 3, monthStart.AddMonths(-4))));

            // A plan firing every 5 minutes, started three days back, must give the next firing
            // after now, not a past one.
            DateTime? cron = NextTime(Plan(ExecuteIntervalUnit.CRONTriggerExpression, 0, DateTime.Now.AddDays(-3), "0 0/5 * * * ?"));
            Assert.InRange(cron.Value, DateTime.Now, DateTime.Now.AddMinutes(5));
        }

        /// <summary>Answers a fixed data centre and fixed rows, through the job's own hooks.</summary>
        private class FixedRowsJob : BackgroundJob
        {
            /// <summary>
            /// The rows that GetScheduleList returns on each scan, set by the test before scanning.
            /// </summary>
            public List<Schedule> Rows = new List<Schedule>();

            protected override List<DataCenter> GetDataCenters() => new List<DataCenter> { new DataCenter { Id = "dc1", RunTask = true } };

            protected override List<Schedule> GetScheduleList(Context ctx, ICollection<IScheduleBusinessService> services) => Rows;
        }

        [Fact]
        public void RescanKeepsTheLaterTimeOnlyForDeadSuccessRowsNotStartingWith10007()
        {
            DateTime stored = DateTime.Now.AddMinutes(-5);
            DateTime advanced = DateTime.Now.AddMinutes(10);
            FixedRowsJob job = new FixedRowsJob();
            Func<string, DateTime, ScheduleStatus, Schedule> row = (id, time, status) =>
            {
                Schedule plan = Plan(ExecuteIntervalUnit.Minute, 15, time);
                plan.ScheduleId = id;
                plan.Status = status;
                return plan;
            };
            // The in-memory list already holds the three ids, all DEAD_SUCCESS and 10 minutes
            // ahead, while the scan reads them 5 minutes back.
            Plans(job).AddRange(new[] { "S-DONE", "10007-DONE", "S-READY" }.Select(id => row(id, advanced, ScheduleStatus.DEAD_SUCCESS)));
            job.Rows = new List<Schedule> { row("S-DONE", stored, ScheduleStatus.DEAD_SUCCESS), row("10007-DONE", stored, ScheduleStatus.DEAD_SUCCESS), row("S-READY", stored, ScheduleStatus.READY) };

            Platform.Call(job, "ScanTimerInvoke");

            // Only S-DONE keeps its later time. 10007-DONE is excluded by its prefix and S-READY
            // by its READY status, and the list keeps its order.
            Assert.Equal(new[] { advanced, stored, stored }, Plans(job).Select(p => p.ExecuteTime));
        }

        [Fact]
        public void SigningInIsRefusedWhileAnotherKeyHoldsTheDataCentre()
        {
            BackgroundJob job = (BackgroundJob)Activator.CreateInstance(typeof(BackgroundJob), true);
            Context ctx = Kingdee.BOS.ServiceHelper.DataCenterService.GetDataCenterContextByID("dc1");
            // Another host signs dc1 first, so the job's own sign is refused and it must return no
            // plans.
            Assert.True(Center().CanGetScheduleByDataCenterId("dc1", "another host", 1));
            try
            {
                var plans = (List<Schedule>)Platform.Call(job, "GetScheduleList", ctx, ConfigManager.GetScheduleListProvider());
                Assert.Empty(plans);
                Assert.NotEmpty(Platform.LinesWith("dc1 refused to " + BackgroundJob.BackgroundJobTag));
            }
            finally
            {
                // The other host's sign is cancelled even when an assertion fails, keeping dc1
                // free for the other tests.
                Center().CancelSign("another host", null);
            }
        }
    }
}
