/*
 * Replaces local schedule execution with publishing: each due schedule is handed to the
 * SendScheduleAction delegate instead of being run here. The data-center list and the schedule
 * list both come from a management site through service proxies aimed at ManagementSiteUrl. Both
 * properties must therefore be set on the shared instance before the base job works. Without the
 * URL no data centers are returned, and without the delegate each schedule is dropped after the
 * service address is recorded.
 */
using System;
using Kingdee.BOS.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceFacade.KDServiceClient.ScheduleService;
using Kingdee.BOS.Contracts;
using System.Collections.Generic;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;
using Kingdee.BOS.Schedule.Core;

/// <summary>
/// PaaS化后台，发布调度任务，每个任务都按照DataCenter分别执行
/// </summary>
namespace Kingdee.BOS.Schedule.Core.PaaS
{
    /// <summary>
    /// PaaS化后台
    /// </summary>
    public class BackgroundJobPaaS : BackgroundJob
    {
        //管理站点URL
        public string ManagementSiteUrl { get; set; }

        //发送调度计划后的操作，用于发送日志
        public Action<Kingdee.BOS.Core.Schedule> SendScheduleAction { get; set; }

        /// <summary>
        /// Overwrites the base class's shared _backJob with this subtype, which is what lets
        /// GetInstance cast it safely.
        /// </summary>
        static BackgroundJobPaaS()
        {
            _backJob = new BackgroundJobPaaS();
        }

        /// <summary>
        /// Hides the base accessor so callers get the PaaS type without casting themselves.
        /// </summary>
        public static new BackgroundJobPaaS GetInstance()
        {
            return (BackgroundJobPaaS)_backJob;
        }

        protected override List<DataCenter> GetDataCenters()
        {
            //管理站点:不存在ManagementSiteUrl
            if ((null == ManagementSiteUrl))
            {
                // With no management site an empty list is returned and no proxy call is made.
                return new List<DataCenter>();
            }

            //如果是PaaS环境的话，返回指定管理站点的ManagementCenterServiceProxy对象，根据管理站点和站点租户，获取数据中心列表
            ManagementCenterServiceProxy mngCenterService = new ManagementCenterServiceProxy();
            mngCenterService.HostURL = ManagementSiteUrl;
            // Requests data centers of the MonOperate category; the two null arguments leave the
            // proxy's other filters unset.
            return mngCenterService.GetDataCenterList(Context.DataBaseCategory.MonOperate, null, null);
        }

        /// <summary>
        /// PaaS化后台总体上是由“发布站点”进行调用，所以没有必要对当前线程环境的时区进行修改
        /// </summary>
        /// <param name="ctx"></param>
        protected override void SetContextTimeZone(Context ctx)
        {

        }

        protected override void RunSchedule(Kingdee.BOS.Core.Schedule schedule)
        {
            // A null schedule is ignored before any per-thread setup happens.
            if (schedule == null)
            {
                return;
            }

            InitKDSVCParams(true);//在每个线程中重新记录服务所在网址

            //调用发送队列的委派方法。
            if (null == SendScheduleAction)
            {
                // Without a delegate the schedule is silently dropped, but only after
                // InitKDSVCParams has already run.
                return;
            }
            else
            {
                //将schedule传过去吧
                SendScheduleAction(schedule);
            }
        }

        /// <summary>
        /// 在编译DEBUG状态下，临时调用RunSchedule方法执行任务调度
        /// </summary>
        /// <param name="schedule"></param>
        [System.Diagnostics.Conditional("DEBUG")]
        private void RunScheduleDEBUG(Kingdee.BOS.Core.Schedule schedule)
        {
            // The Conditional attribute removes calls to this method from non-DEBUG builds; it
            // dereferences schedule.Context, so the schedule must not be null.
            PaaSScheduleServiceProxy scheduleProxy = new PaaSScheduleServiceProxy();
            scheduleProxy.HostURL = ManagementSiteUrl;
            scheduleProxy.RunSchedule(schedule.Context, schedule);
        }

        /// <summary>
        /// 返回调度列表
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="services">同时加载某个服务的调度列表，可以为null</param>
        /// <returns></returns>
        protected override List<Kingdee.BOS.Core.Schedule> GetScheduleList(Context ctx, ICollection<IScheduleBusinessService> services)
        {
            List<Kingdee.BOS.Core.Schedule> schedules = new List<BOS.Core.Schedule>();
            // The configured provider role names are passed to the proxy and decide which
            // schedules the management site returns.
            List<string> roles = ConfigManager.GetScheduleListProviders();

            PaaSScheduleServiceProxy proxy = new PaaSScheduleServiceProxy();
            proxy.HostURL = ManagementSiteUrl;
            // Results are copied into a fresh list, so callers never hold the proxy's collection.
            schedules.AddRange(proxy.GetAllScheduleList(ctx, roles));
            return schedules;
        }
    }
}
