/*
 * Runs a background scheduler on one process-wide instance. It loads plans from each data center
 * whose RunTask flag is set and runs each plan once its time comes. StartTask starts two
 * background threads. One rescans every ScheduleInterval minutes and checks for due plans about
 * once a second. The other runs exception auto-recovery every ten minutes. Before a scan pulls a
 * data center's plans from the configured providers into _scheduleList, it signs this host in with
 * the management center. A plan that comes due is removed, run through the compute site and
 * appended again with its next execute time. StopTask sets the flag both loops poll, cancels the
 * sign-in and disposes the instance.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.LogPlatform;
using Kingdee.BOS.Log;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceFacade.KDServiceClient;
using Kingdee.BOS.ServiceFacade.KDServiceClient.ScheduleService;
using Kingdee.BOS.Util;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.DataCenterInfo;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace Kingdee.BOS.Schedule.Core
{
	public class BackgroundJob : IDisposable
	{
		private string _logTitle = ResManager.LoadKDString("后台执行计划", "0021925000007195", SubSystemType.BOS);

		/// <summary>
		/// Host name and IPv4 address are filled once by InitComputeInfo. They form part of the
		/// sign-in tag sent to the management center, and stay empty if the DNS lookup fails.
		/// </summary>
		private string _computeName = string.Empty;

		private string _ipV4Address = string.Empty;

		/// <summary>
		/// The compute site address used for every proxy call. When it is empty, callers probe for
		/// it again through GetValidComputeSiteUrl before they use it.
		/// </summary>
		private string computeSiteUrl = string.Empty;

		/// <summary>
		/// Created once per process in the static constructor, so every sign-in and cancel from
		/// this process carries the same tag.
		/// </summary>
		public static string BackgroundJobTag;

		private bool _disposed;

		protected static BackgroundJob _backJob;

		private ScheduleServiceConfiguration _config;

		private string _serviceUrl;

		/// <summary>
		/// Data center id to admin context, with keys compared ignoring case. ScanTimerInvoke
		/// clears it at each scan, and lookups fill it again lazily. The recovery thread reads it
		/// too.
		/// </summary>
		private ConcurrentDictionary<string, Context> _contextList;

		/// <summary>
		/// Plans waiting to run. Scanning replaces the whole list, and running takes a plan out and
		/// appends it back. Both happen on the scan thread, so they never interleave with each
		/// other.
		/// </summary>
		private List<Kingdee.BOS.Core.Schedule> _scheduleList;

		private Queue<Queue<Kingdee.BOS.Core.Schedule>> _executeQueue;

		private readonly object _syncExecuteObj;

		private bool _initStatusFlag;
		private readonly object _synCheckServiceObj;
		private string _mcTag;
		/// <summary>
		/// Starts at construction time, so the first pass of the scan loop scans at once instead of
		/// waiting a full interval.
		/// </summary>
		private DateTime _nextScanScheduleTime = DateTime.Now;
		/// <summary>
		/// Set to true when any data center sign-in succeeds during a scan. Set back to false by a
		/// completed recovery pass, so recovery only runs after a fresh successful sign-in.
		/// </summary>
		private bool _isCan; //是否允许获取执行计划
		private bool _isStopTask;
		/// <summary>
		/// Runs once, when the type is first used. It fixes the process tag and creates the single
		/// instance that Instance returns.
		/// </summary>
		static BackgroundJob()
		{
			BackgroundJobTag = Guid.NewGuid().ToString();
			_backJob = new BackgroundJob();
		}

		protected BackgroundJob()
		{
            _contextList = new ConcurrentDictionary<string, Context>(StringComparer.InvariantCultureIgnoreCase);
			_config = ConfigManager.Configuration;
			_scheduleList = new List<Kingdee.BOS.Core.Schedule>();
			_executeQueue = new Queue<Queue<Kingdee.BOS.Core.Schedule>>();
			_syncExecuteObj = new object();
			_synCheckServiceObj = new object();
			InitComputeInfo();
            // Falls back to the literal MCTAG when the app setting is missing. The value becomes
            // the last part of the sign-in tag.
            _mcTag = ConfigurationManager.AppSettings.Get("MCTag") ?? "MCTAG";
		}

		private void InitComputeInfo()
		{
			try
			{
				_computeName = Dns.GetHostName();
				var ipaddrslist = Dns.GetHostAddresses(_computeName);
				// Each IPv4 entry overwrites the one before, so when the host has several, the
				// last one listed is kept.
				foreach (var ipaddr in ipaddrslist)
				{
					if (ipaddr.AddressFamily.Equals(AddressFamily.InterNetwork))
					{
						_ipV4Address = ipaddr.ToString();
					}
				}
			}
			catch(Exception ex)
			{
				JobLog("InitComputeInfo Exception",ex);
			}
		}

		public static BackgroundJob Instance()
		{
			return _backJob;
		}

		/// <summary>
		/// 开始执行计划
		/// </summary>
		public void StartTask()
		{
			try
			{
				JobLog(ResManager.LoadKDString("开始任务", "0021925000007196", SubSystemType.BOS));
				// Reset here so that the first scan after a start calls Initialize on every
				// provider again, once per data center.
				_initStatusFlag = false;
				computeSiteUrl = GetValidComputeSiteUrl();
				JobLog("computeSiteUrl：" + computeSiteUrl);
				// A ScheduleInterval of zero or less disables both loops entirely. Neither thread
				// is started.
				if (_config.BackJobCfg.ScheduleInterval > 0)
				{
					// Background threads do not keep the process alive at shutdown.
					new Thread(DoScanAndExecuteSchedule){IsBackground = true}.Start();
					new Thread(AutoRecoverSchedule){IsBackground = true}.Start();
				}
				else
				{
					JobLog("当前根据ScheduleInterval配置，执行计划不运行！");
				}
			}
			catch (Exception ex)
			{
                JobLog(ResManager.LoadKDString("开始任务出错 \r\n", "0021925000007196", SubSystemType.BOS), ex);
			}
		}

		public void StopTask()
		{
			try
			{
				_isStopTask = true;
				CancelSign();
				_backJob.Dispose();
				JobLog(ResManager.LoadKDString("停止任务", "0021925000007197", SubSystemType.BOS));
			}
			catch (Exception ex)
			{
                JobLog(ResManager.LoadKDString("停止任务出错 \r\n", "002451030014404", SubSystemType.BOS), ex);
			}
		}

		private void DoScanAndExecuteSchedule()
		{
			try
			{
				while (true)
				{
					if (_isStopTask)
					{
						JobLog("BackgroundJob.DoScanAndExecuteSchedule => 退出任务");
						return;
					}
					// Scanning is gated by time, while the due check below runs on every pass.
					// With ScheduleInterval 5, plans are reloaded every 5 minutes but checked
					// about every second.
					if (DateTime.Now >= _nextScanScheduleTime)
					{
						ScanTimer_Callback();
						_nextScanScheduleTime = DateTime.Now.AddMinutes(_config.BackJobCfg.ScheduleInterval);
					}
					ExecuteTimer_Callback();
					Thread.Sleep(1000);
				}
			}
			catch (Exception ex)
			{
				JobLog("执行计划任务调度发生异常", ex);
			}
		}
		//添加自动异常恢复执行计划
		private void AutoRecoverSchedule()
		{
			try
			{
				while (true)
				{
					if (_isStopTask)
					{
						JobLog("BackgroundJob.AutoRecoverSchedule => 退出任务");
						return;
					}
					// The stop flag is only checked between 600000 ms (ten minute) sleeps, so this
					// thread can take up to ten minutes to exit after StopTask.
					ExceptionAutoRecoverTimer_Callback();
					Thread.Sleep(600000);
				}
			}
			catch (Exception ex)
			{
				JobLog("自动异常恢复任务调度发生异常", ex);
			}
		}

		private void ExecuteTimer_Callback()
		{
			try
			{
				ExecuteTimerInvoke();
			}
			catch (Exception ex)
			{
				JobLog(ResManager.LoadKDString("执行计划入队出错 \r\n", "002451030014404", SubSystemType.BOS), ex);
			}
		}

		private void ScanTimer_Callback()
		{
			JobLog(string.Format(ResManager.LoadKDString("-------------帐套扫描开始-------------{0} \r\n", "002451030014407", SubSystemType.BOS), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
			try
			{
				ScanTimerInvoke();
			}
			catch (Exception ex)
			{
				JobLog(ResManager.LoadKDString("-------------帐套扫描错误------------- \r\n", "002451030014410", SubSystemType.BOS), ex);
			}
			finally
			{
				JobLog(string.Format(ResManager.LoadKDString("-------------帐套扫描结束-------------{0} \r\n", "002451030014413", SubSystemType.BOS), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
			}
		}

		//添加自动异常恢复执行计划
		private void ExceptionAutoRecoverTimer_Callback()
		{
			try
			{
				JobLog("自动异常恢复  => begin");
				// Returning early because the data center list is empty, or because of a stop,
				// skips the reset below. In that case _isCan stays true and the next pass tries
				// again.
				if (_isCan)
				{
                    InitKDSVCParams(false);
					PaaSScheduleServiceProxy scheduleServiceProxy = new PaaSScheduleServiceProxy();
					if (string.IsNullOrEmpty(computeSiteUrl))
					{
						computeSiteUrl = GetValidComputeSiteUrl();
					}
					if (!string.IsNullOrEmpty(computeSiteUrl))
					{
						List<DataCenter> dataCenters = GetDataCenters();
						JobLog(string.Format("自动异常恢复 => 获取账套数：{0}", (dataCenters == null) ? 0 : dataCenters.Count));
						if (dataCenters.IsEmpty())
						{
							return;
						}
						foreach (DataCenter dataCenter in dataCenters)
						{
							if (_isStopTask)
							{
								JobLog(string.Format("自动异常恢复 => 帐套：{0}，停止服务，操作取消", dataCenter.Id));
								return;
							}
							if (!dataCenter.RunTask)
							{
								JobLog(string.Format("自动异常恢复 => 帐套：{0}，未勾选允许执行计划", dataCenter.Id));
							}
							else if (_contextList.TryGetValue(dataCenter.Id, out Context context))
							{
								scheduleServiceProxy.HostURL = computeSiteUrl;
								scheduleServiceProxy.UpdateAutoRecoverSchedules(context);
							}
							else
							{
								Context contextByDCId = GetContextByDCId(dataCenter.Id);
								if (contextByDCId != null)
								{
									scheduleServiceProxy.HostURL = computeSiteUrl;
									scheduleServiceProxy.UpdateAutoRecoverSchedules(contextByDCId);
								}
								else
								{
									JobLog("自动异常恢复 => ctx = null, DBID =" + dataCenter.Id);
								}
							}
						}
					}
					else
					{
						JobLog("自动异常恢复 => Common.config and exe config did not contains right ComputeSiteUrl setting");
					}
					// Cleared even when no compute site was found. Recovery then waits for the
					// next successful sign-in.
					_isCan = false;
				}
				else
				{
					JobLog("自动异常恢复 => _isCan = false");
				}
				JobLog("自动异常恢复 => end");
			}
			catch (Exception ex)
			{
				JobLog("自动异常恢复异常ExceptionAutoRecoverTimer_Callback:" + ex.Message + ex.StackTrace);
			}
		}
		private void ScanTimerInvoke()
		{
            // Handshakes with the compute and management sites before any proxy call in this scan.
            InitKDSVCParams(false);
			_contextList.Clear();
			// Builds the fresh list before the old one is replaced. A stop part way through
			// therefore leaves a partial list in place.
			List<Kingdee.BOS.Core.Schedule> scheduleList = GetScheduleList();
			List<Kingdee.BOS.Core.Schedule> oldList = new List<Kingdee.BOS.Core.Schedule>();
			oldList.AddRange(_scheduleList);
			_scheduleList.Clear();
			_scheduleList.AddRange(scheduleList);
			try
			{
				Dictionary<string, Kingdee.BOS.Core.Schedule> oldSchedules = new Dictionary<string, Kingdee.BOS.Core.Schedule>(StringComparer.OrdinalIgnoreCase);
				List<string> duplicateKeys = new List<string>();
				string key;
				foreach (Kingdee.BOS.Core.Schedule oldSchedule in oldList)
				{
					// The key is DBId concatenated with ScheduleId, compared ignoring case. Keys
					// seen more than once in the old list go into duplicateKeys and are never
					// merged, because it is unclear which old entry is the right one.
					key = oldSchedule.Context.DBId + oldSchedule.ScheduleId;
					if (!oldSchedules.ContainsKey(key))
					{
						oldSchedules[key] = oldSchedule;
					}
					else
					{
						duplicateKeys.Add(key);
					}
				}
				foreach (Kingdee.BOS.Core.Schedule schedule in _scheduleList)
				{
                    // Plans whose id starts with this prefix keep the execute time the fresh load
                    // gave them. No old time is carried over for them.
                    if (schedule.ScheduleId.StartsWith("10007"))
                        continue;
					key = schedule.Context.DBId + schedule.ScheduleId;
					if (!oldSchedules.ContainsKey(key) || duplicateKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
					{
						continue;
					}
					Kingdee.BOS.Core.Schedule oldSchedule = oldSchedules[key];
					// A DEAD_SUCCESS plan that already ran keeps its later time from the old list.
					// For example, old 10:30 and fresh 10:00 keeps 10:30, so ExecuteTimerInvoke
					// does not run it again for a slot it has passed.
					if (schedule.Status == Kingdee.BOS.Core.ScheduleStatus.DEAD_SUCCESS && oldSchedule != null && oldSchedule.ExecuteTime > schedule.ExecuteTime)
					{
						schedule.ExecuteTime = oldSchedule.ExecuteTime;
					}
				}
				JobLog($"获取执行计划 => 一共获取{_scheduleList.Count}条计划 ");
			}
			catch (Exception ex)
			{
				JobLog("获取执行和计划异常 ScanTimerInvoke_Compare: " + ex.Message);
			}
		}

        /// <summary>
        /// Handshakes with the compute site, and also with the management site when one is
        /// configured. Every scan, execute check and recovery pass calls this first.
        /// </summary>
        internal  void InitKDSVCParams(bool isSync = false)
        {
            DataCenterServiceProxy.StartHandshakeWithSvr(this.computeSiteUrl, isSync);
            string managementSiteUrl = KDConfiguration.Current.ManagementSiteUrl;
            if (!string.IsNullOrWhiteSpace(managementSiteUrl))
            {
                DataCenterServiceProxy.StartHandshakeWithSvr(managementSiteUrl, isSync);
            }
        }

        private void ExecuteTimerInvoke()
		{
			if (_scheduleList == null || _scheduleList.Count == 0)
			{
		        return;
			}
            InitKDSVCParams(false);
            // Captured once, so every plan in this pass is judged against the same moment.
            DateTime currentTime = DateTime.Now;
			int count = _scheduleList.Count;
			// Walking backwards lets RemoveAt leave the indexes still to visit unchanged. DoTask
			// appends the plan back at the end, past every index still to visit, so each plan runs
			// at most once per pass.
			for (int i = count - 1; i >= 0; i--)
			{
				if (_isStopTask)
				{
					JobLog("停止服务，取消执行计划！");
					return;
				}
				Kingdee.BOS.Core.Schedule schedule = _scheduleList[i];
				// The window bounds are exclusive. A plan runs only strictly after BeginTime and
				// ExecuteTime and strictly before EndTime. If ExecuteTime equals now, it waits for
				// the next pass.
				if (schedule != null && currentTime > schedule.BeginTime && currentTime < schedule.EndTime && currentTime > schedule.ExecuteTime)
				{
					_scheduleList.RemoveAt(i);
					DoTask(schedule);
				}
			}
		}

		/// <summary>
		/// Called once per start from the first GetScheduleList. It caches a context for each data
		/// center whose RunTask flag is set and calls Initialize on every provider with it.
		/// </summary>
		private void InitSchedule(List<DataCenter> dt)
		{
            JobLog("初始化执行计划 => begin");
			ICollection<IScheduleBusinessService> scheduleListProvider = ConfigManager.GetScheduleListProvider();
			foreach (DataCenter dataCenter in dt)
			{
				if (!dataCenter.RunTask)
				{
					JobLog($"重置状态 => 帐套：{dataCenter.Id}，未勾选允许执行计划");
					continue;
                }
				// A failure for one data center is logged, and the loop moves on to the rest.
				try
				{
					if (_contextList.ContainsKey(dataCenter.Id))
					{
						InitSchedule(_contextList[dataCenter.Id], scheduleListProvider);
						continue;
					}
					Context contextByDCId = GetContextByDCId(dataCenter.Id);
					if (contextByDCId != null)
					{
						_contextList[dataCenter.Id] = contextByDCId;
						InitSchedule(contextByDCId, scheduleListProvider);
						continue;
					}
					JobLog($"重置状态 => 帐套：{dataCenter.Id}，获取上下文失败，ctx = null");
				}
				catch (Exception ex)
				{
					JobLog(string.Format(ResManager.LoadKDString("取帐套列表错误, 帐套Id:{0} ,账套名称:{2}, 帐套类别:{1}", "0021925030028628", SubSystemType.BOS), dataCenter.Id, dataCenter.DBType.ToString(), dataCenter.Name), ex);
				}
			}
            JobLog("初始化执行计划 => end");
		}

		private void InitSchedule(Context ctx, ICollection<IScheduleBusinessService> services)
		{
			// Each provider is wrapped in its own try, so one failing Initialize does not stop the
			// providers after it.
			foreach (IScheduleBusinessService service in services)
			{
				try
				{
					service.Initialize(ctx);
				}
				catch (Exception ex)
				{
					JobLog(string.Format(ResManager.LoadKDString("帐套执行计划重置运行状态出错, 帐套Id:{0} ,账套名称:{2}, 帐套类别:{1}", "0021925030027973", SubSystemType.BOS), ctx.DBId,ctx.DatabaseType.ToString(),ctx.DataCenterName), ex);
				}
			}
		}

		private List<Kingdee.BOS.Core.Schedule> GetScheduleList()
		{
			List<Kingdee.BOS.Core.Schedule> list = new List<Kingdee.BOS.Core.Schedule>();
			JobLog("获取执行计划 => 开始");
			List<DataCenter> dataCenters = GetDataCenters();
			// Used only for the warning below. The loop further down checks RunTask itself for
			// each data center.
			List<DataCenter> runTaskDataCenters = dataCenters.FindAll(dataCenter => dataCenter.RunTask);
			if (runTaskDataCenters.Count == 0)
			{
				JobLog(ResManager.LoadKDString("管理中心所有帐套没有启用执行计划任务", "0021925000007199", SubSystemType.BOS));
			}
			JobLog("获取执行计划 => 获取到账套数：" + dataCenters.Count);
			if (!_initStatusFlag)
			{
				_initStatusFlag = true;
				InitSchedule(dataCenters);
			}
			ICollection<IScheduleBusinessService> scheduleListProvider = ConfigManager.GetScheduleListProvider();
			foreach (DataCenter item in dataCenters)
			{
				if (_isStopTask)
				{
					JobLog($"获取执行计划 => 帐套：{item.Id}，停止服务，取消扫描执行计划");
					// A stop returns only the plans gathered so far.
					return list;
				}
				if (!item.RunTask)
				{
					JobLog($"获取执行计划 => 帐套：{item.Id}，未勾选允许执行计划");
				}
				else
				{
					List<Kingdee.BOS.Core.Schedule> dataCenterSchedules = new List<Kingdee.BOS.Core.Schedule>();
					if (_contextList.ContainsKey(item.Id))
					{
						dataCenterSchedules = GetScheduleList(_contextList[item.Id], scheduleListProvider);
						list.AddRange(dataCenterSchedules);
					}
					else
					{
						Context contextByDCId = GetContextByDCId(item.Id);
						if (contextByDCId != null)
						{
							_contextList[item.Id] = contextByDCId;
							dataCenterSchedules = GetScheduleList(contextByDCId, scheduleListProvider);
							list.AddRange(dataCenterSchedules);
						}
						else
						{
							JobLog($"获取执行计划 => 帐套：{item.Id}，获取上下文失败，ctx = null");
						}
					}
					JobLog($"获取执行计划 => 帐套：{item.Id}，取到的执行计划数：{dataCenterSchedules.Count}");
				}
			}
			return list;
		}

		/// <summary>
		/// Builds a data center context that runs as the administrator id with the name
		/// Administrator, and applies the server's time zone. Any failure is logged and returns
		/// null, and callers skip that data center.
		/// </summary>
		private Context GetContextByDCId(string id)
		{
			try
			{
				Context dataCenterContextByID = DataCenterService.GetDataCenterContextByID(id);
				dataCenterContextByID.UserId = FormConst.AdministratorID;
				dataCenterContextByID.UserName = "Administrator";
				SetContextTimeZone(dataCenterContextByID);
				return dataCenterContextByID;
			}
			catch (Exception ex)
			{
                JobLog("BackgroundJob GetContextByDCId:", ex);
				return null;
			}
		}

		/// <summary>
		/// Created on first use and then reused. It points at the management site read from
		/// configuration at that moment.
		/// </summary>
		private ManagementCenterServiceProxy mcsp
		{
			get
			{
				if (_mcsp==null)
				{
                    _mcsp = new ManagementCenterServiceProxy();
					_mcsp.HostURL = KDConfiguration.Current.ManagementSiteUrl;
				}
				return _mcsp;
			}
		}

        private ManagementCenterServiceProxy _mcsp;

		/// <summary>
		/// Works in two steps. First it probes the compute site; if that throws, it cancels this
		/// host's sign-in and returns an empty list. Then it asks the management center whether
		/// this host may fetch this data center's plans. Only a true answer collects the plans of
		/// all providers.
		/// </summary>
		protected virtual List<Kingdee.BOS.Core.Schedule> GetScheduleList(Context ctx, ICollection<IScheduleBusinessService> services)
		{
			List<Kingdee.BOS.Core.Schedule> list = new List<Kingdee.BOS.Core.Schedule>();
			try
			{
				PaaSScheduleServiceProxy scheduleServiceProxy = new PaaSScheduleServiceProxy();
				if (string.IsNullOrEmpty(computeSiteUrl))
				{
					computeSiteUrl = GetValidComputeSiteUrl();
				}
				if (!string.IsNullOrEmpty(computeSiteUrl))
				{
					_serviceUrl = computeSiteUrl;
					scheduleServiceProxy.HostURL = _serviceUrl;
					scheduleServiceProxy.IsRemoteServerConnect();
				}
				else
				{
					JobLog("ComputeSiteUrl未正确配置");
				}
			}
			catch (Exception ex)
			{
				CancelSign();
				JobLog($"连接业务站点发送异常,地址：{_serviceUrl}；", ex);
				return list;
			}
			try
			{
				// The tag joins the process tag, host name, IPv4 address and MCTag with &&.
				// ScheduleInterval is also passed.
				bool canFlag = mcsp.CanGetScheduleByDataCenterId(ctx.DBId, BackgroundJobTag + "&&" + _computeName + "&&" + _ipV4Address + "&&" + _mcTag, _config.BackJobCfg.ScheduleInterval);
				if (canFlag)
				{
					// A single successful sign-in in any data center is enough to allow the next
					// recovery pass.
					_isCan = true;
					foreach (IScheduleBusinessService service in services)
					{
						list.AddRange(service.GetAllScheduleList(ctx));
					}
				}
				else
				{
					JobLog($"获取执行计划签到失败,账套：{ctx.DBId}；");
				}
			}
			catch (Exception ex)
			{
				JobLog(string.Format(ResManager.LoadKDString("帐套扫描取执行计划出错, 帐套Id:{0} ,账套名称:{2}, 帐套类别:{1}", "002451030014416", SubSystemType.BOS), ctx.DBId, ctx.DatabaseType.ToString(), ctx.DataCenterName), ex);
			}
			return list;
		}

		protected virtual void SetContextTimeZone(Context ctx)
		{
			ILoginService loginService = ServiceFactory.GetLoginService(ctx.ServerUrl);
			loginService.SetContextTimeZone(ctx);
		}

		/// <summary>
		/// Reads every data center registered in the management center. Any failure, including a
		/// missing management context, is logged and gives an empty list.
		/// </summary>
		protected virtual List<DataCenter> GetDataCenters()
		{
			try
			{
				IDataCenterService dataCenterService = ServiceFactory.GetDataCenterService("");
				Context managementDataCenterContext = dataCenterService.GetManagementDataCenterContext();
				if (managementDataCenterContext == null)
				{
					throw new KDException("####", ResManager.LoadKDString("获取管理中心上下文失败！可能数据管理中心正在创建或者已经删除！", "002451030014419", SubSystemType.BOS));
				}
				return dataCenterService.GetDataCentersFromMC(managementDataCenterContext, Context.DataBaseCategory.AllDataBase, null);
			}
			catch (Exception ex)
			{
				JobLog("GetDataCenters error", ex);
				return new List<DataCenter>();
			}
		}

		/// <summary>
		/// Runs one plan through the compute site's proxy on the calling thread. If no compute site
		/// can be found, it writes an error schedule log instead. An exception from the proxy goes
		/// to DoTask.
		/// </summary>
		protected virtual void RunSchedule(Kingdee.BOS.Core.Schedule schedule)
		{
			if (schedule == null)
			{
				return;
			}
			DateTime now = DateTime.Now;
			DateTime executeTime = schedule.ExecuteTime;
			PaaSScheduleServiceProxy scheduleServiceProxy = new PaaSScheduleServiceProxy();
			if (string.IsNullOrEmpty(computeSiteUrl))
			{
				computeSiteUrl = GetValidComputeSiteUrl();
			}
			if (!string.IsNullOrEmpty(computeSiteUrl))
			{
				scheduleServiceProxy.HostURL = computeSiteUrl;
				scheduleServiceProxy.RunSchedule(schedule.Context, schedule);
			}
			else
			{
				WriteErrorLog(schedule, executeTime, now, DateTime.Now, "Common.config and exe config did not contains right ComputeSiteUrl setting");
				JobLog("Common.config and exe config did not contains right ComputeSiteUrl setting");
			}
		}

		/// <summary>
		/// The finally block puts the plan back with its next time whether it ran or failed, so one
		/// failure does not drop it from the loop.
		/// </summary>
		private void DoTask(Kingdee.BOS.Core.Schedule schedule)
		{
			DateTime now = DateTime.Now;
			DateTime executeTime = schedule.ExecuteTime;
			try
			{
				RunSchedule(schedule);
			}
			catch (Exception ex)
			{
				WriteErrorLog(schedule, executeTime, now, DateTime.Now, $" Message:{ex.Message} \r\n StackTrace:{ex.StackTrace}");
				JobLog(string.Format(ResManager.LoadKDString("执行计划执行出错, 帐套Id:{0} 帐套名称: {3}, 执行计划Id:{1}, 执行时间:{2}", "002451030014425", SubSystemType.BOS), schedule.Context.DBId, schedule.ScheduleId, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), schedule.Context.DataCenterName),ex);
			}
			finally
			{
				AddScheduleList(schedule);
			}
		}

		private void AddScheduleList(Kingdee.BOS.Core.Schedule schedule)
		{
			if (schedule == null)
			{
				return;
			}
			// A null result leaves ExecuteTime as it was. This happens for an unit that is not
			// handled, a cron with no later time, or an interval that gives no step.
			DateTime? scheduleNextExecuteTime = GetScheduleNextExecuteTime(schedule);
			if (scheduleNextExecuteTime.HasValue)
			{
				schedule.ExecuteTime = scheduleNextExecuteTime.Value;
			}
			// Dispose sets the list to null, so a plan that finishes afterwards is put into a new
			// list.
			if (_scheduleList == null)
			{
				_scheduleList = new List<Kingdee.BOS.Core.Schedule>();
			}
			_scheduleList.Add(schedule);
		}

        /// <summary>
        /// Tries the platform's ComputeSiteUrl first, then the ComputeSiteUrl app setting. It
        /// returns the first one whose connection probe does not throw, and an empty string if
        /// neither works.
        /// </summary>
        private string GetValidComputeSiteUrl()
        {
            PaaSScheduleServiceProxy scheduleServiceProxy = new PaaSScheduleServiceProxy();
            if (!string.IsNullOrEmpty(KDConfiguration.Current.ComputeSiteUrl))
            {
                scheduleServiceProxy.HostURL = KDConfiguration.Current.ComputeSiteUrl;
                try
                {
                    scheduleServiceProxy.IsRemoteServerConnect();
                    return KDConfiguration.Current.ComputeSiteUrl;
                }
                catch
                {
                }
            }
            if ((ConfigurationManager.AppSettings.Get("ComputeSiteUrl") != null) && (ConfigurationManager.AppSettings.Get("ComputeSiteUrl").Length > 0))
            {
                scheduleServiceProxy.HostURL = ConfigurationManager.AppSettings.Get("ComputeSiteUrl");
                try
                {
                    scheduleServiceProxy.IsRemoteServerConnect();
                    return ConfigurationManager.AppSettings.Get("ComputeSiteUrl");
                }
                catch
                {
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Adds one interval to the current ExecuteTime; a week counts as 7 days and cron uses its
        /// next time after ExecuteTime. If that still lies in the past, GetRealNextTime moves it to
        /// the first step after now.
        /// </summary>
        private DateTime? GetScheduleNextExecuteTime(Kingdee.BOS.Core.Schedule schedule)
        {
            DateTime? nextTime = null;
            switch (schedule.ExecuteIntervalUnit)
            {
                case ExecuteIntervalUnit.Minute:
                    nextTime = schedule.ExecuteTime.AddMinutes(schedule.ExecuteInterval);
                    break;

                case ExecuteIntervalUnit.Day:
                    nextTime = schedule.ExecuteTime.AddDays(schedule.ExecuteInterval);
                    break;

                case ExecuteIntervalUnit.Week:
                    nextTime = schedule.ExecuteTime.AddDays(schedule.ExecuteInterval * 7);
                    break;

                case ExecuteIntervalUnit.Month:
                    nextTime = schedule.ExecuteTime.AddMonths(schedule.ExecuteInterval);
                    break;

                case ExecuteIntervalUnit.Year:
                    nextTime = schedule.ExecuteTime.AddYears(schedule.ExecuteInterval);
                    break;

                case ExecuteIntervalUnit.CRONTriggerExpression:
                    if (schedule.CronExpression != null)
                    {
                        DateTimeOffset? nextValidTimeAfter = schedule.CronExpression.GetNextValidTimeAfter(schedule.ExecuteTime);
                        if (nextValidTimeAfter.HasValue)
                        {
                            // ToLocalTime treats this offset-free clock time as UTC and converts
                            // it to local time.
                            nextTime = nextValidTimeAfter.Value.DateTime.ToLocalTime();
                        }
                    }
                    break;
            }
            if (nextTime.HasValue)
            {
                if (nextTime.Value < DateTime.Now)
                {
                    nextTime = GetRealNextTime(nextTime.Value, schedule);
                }
            }
            return nextTime;
        }

        /// <summary>
        /// Catches up a past time by whole steps. Minutes, days and weeks are counted in minutes.
        /// Months and years step by month. Cron asks for its next time after now.
        /// </summary>
        private DateTime? GetRealNextTime(DateTime nextTime, Kingdee.BOS.Core.Schedule schedule)
        {
            int intervalMinutes = 0;
            int intervalMonths = 0;
            switch (schedule.ExecuteIntervalUnit)
            {
                case ExecuteIntervalUnit.Minute:
                    intervalMinutes = schedule.ExecuteInterval;
                    break;

                case ExecuteIntervalUnit.Day:
                    intervalMinutes = schedule.ExecuteInterval * 24 * 60;
                    break;

                case ExecuteIntervalUnit.Week:
                    intervalMinutes = schedule.ExecuteInterval * 7 * 24 * 60;
                    break;

                case ExecuteIntervalUnit.Month:
                    // Months and years catch up by the plan's own ExecuteInterval: that many months,
                    // or that many times 12 months.
                    intervalMonths = schedule.ExecuteInterval;
                    break;

                case ExecuteIntervalUnit.Year:
                    intervalMonths = schedule.ExecuteInterval * 12;
                    break;

                case ExecuteIntervalUnit.CRONTriggerExpression:
                    if (schedule.CronExpression != null)
                    {
                        DateTimeOffset? nextValidTimeAfter = schedule.CronExpression.GetNextValidTimeAfter(DateTime.Now);
                        if (nextValidTimeAfter.HasValue)
                        {
                            return nextValidTimeAfter.Value.DateTime.ToLocalTime();
                        }
                    }
                    break;
            }
            if (intervalMinutes > 0)
            {
                // Example: 15 minute interval, next 10:15, now 10:47. 32 minutes over,
                // Ceiling(32/15) = 3, so 10:15 + 45 minutes = 11:00.
                double totalMinutes = DateTime.Now.Subtract(nextTime).TotalMinutes;
                double missedIntervals = Math.Ceiling(totalMinutes / intervalMinutes);
                return nextTime.AddMinutes(missedIntervals * intervalMinutes);
            }
            if (intervalMonths > 0)
            {
                return GetRecursiveNextTime(nextTime, intervalMonths);
            }
            // A zero or negative interval reaches here and gives null.
            return null;
        }

        /// <summary>
        /// This returns the first month step after now. For example, next=Jan 5, now=Mar 10, step 1
        /// gives Apr 5.
        /// </summary>
        private DateTime GetRecursiveNextTime(DateTime nextTime, int intervalMonth)
        {
            // AddMonths clamps to the month's last day. A Jan 31 start gives a Feb 28 or 29 step,
            // and later steps go on from that day.
            DateTime dateTime = nextTime.AddMonths(intervalMonth);
            if (dateTime > DateTime.Now)
            {
                return dateTime;
            }
            // Recurses once for each month step still in the past.
            return GetRecursiveNextTime(dateTime, intervalMonth);
        }

        private void LogInfo(string text)
        {
            try
            {
                ConfigManager.BackLog.Info(text);
            }

            catch
            {
            }
        }

        /// <summary>
        /// Writes the text and the exception's full ToString to the background log. Any failure
        /// while logging is swallowed.
        /// </summary>
        private void LogErr(string text, Exception err)
        {
            try
            {
                ConfigManager.BackLog.Error($"{text}, \r\n{err}\r\n");
            }
            catch
            {
            }
        }

        private void WriteBusinessLog(Kingdee.BOS.Core.Schedule schedule, DateTime executeTime, DateTime dtBegin, DateTime dtEnd, RunResult result, string message)
        {
            WriteLog(ScheduleLogType.BusinessLog, schedule, executeTime, dtBegin, dtEnd, result, message);
        }

        private void WriteDebugLog(Kingdee.BOS.Core.Schedule schedule, DateTime executeTime, DateTime dtBegin, DateTime dtEnd, RunResult result, string message)
        {
            WriteLog(ScheduleLogType.DebugLog, schedule, executeTime, dtBegin, dtEnd, result, message);
        }

        private void WriteErrorLog(Kingdee.BOS.Core.Schedule schedule, DateTime executeTime, DateTime dtBegin, DateTime dtEnd, string message)
        {
            WriteLog(ScheduleLogType.ErrorLog, schedule, executeTime, dtBegin, dtEnd, RunResult.Fail, message);
        }

        /// <summary>
        /// Builds a schedule log entry from the plan's context, ids and class, with the given
        /// times, result and message. It then writes the entry through the platform log manager, so
        /// the plan must carry a context.
        /// </summary>
        private void WriteLog(ScheduleLogType type, Kingdee.BOS.Core.Schedule schedule, DateTime executeTime, DateTime dtBegin, DateTime dtEnd, RunResult result, string message)
        {
            ScheduleLogObject log = new ScheduleLogObject
            {
                CreatorId = schedule.Context.UserId,
                CreatorName = schedule.Context.UserName,
                BeginTime = dtBegin,
                EndTime = dtEnd,
                Type = type,
                DataCenterName = schedule.Context.DataCenterName,
                DatabaseType = schedule.Context.DatabaseType.ToString(),
                DBId = schedule.Context.DBId,
                TaskId = schedule.ScheduleTypeId,
                TaskPlugIn = schedule.ScheduleClass,
                ScheduleId = schedule.ScheduleId,
                TrackCode = schedule.ScheduleGuid,
                RunResult = result,
                ExecuteTime = executeTime,
                Message = message
            };
            LogManager.WriteScheduleLog(schedule.Context, log);
        }

        /// <summary>
        /// Runs at most once, guarded by _disposed. It empties and sets to null the execute queue
        /// and the plan list, under a lock on this instance.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            lock (this)
            {
                for (int i = 0; i < _executeQueue.Count; i++)
                {
                    Queue<Kingdee.BOS.Core.Schedule> queue = _executeQueue.Dequeue();
                    if (queue != null)
                    {
                        queue.Clear();
                    }
                }
                _executeQueue.Clear();
                _executeQueue = null;
                _scheduleList.Clear();
                _scheduleList = null;
                _disposed = true;
            }
        }

        /// <summary>
        /// Sends the process tag, host name and IPv4 address joined by &amp;&amp; to the management
        /// center. A failure is logged, not thrown.
        /// </summary>
        private void CancelSign()
        {
            try
            {
                mcsp.CancelSign(BackgroundJobTag + "&&" + _computeName + "&&" + _ipV4Address, null);
                JobLog($"取消签到,标签：{BackgroundJobTag}");
            }
            catch (Exception ex)
            {
                JobLog(ResManager.LoadKDString("取消签到发生异常。", "0021925000005764", SubSystemType.BOS), ex);
            }
        }
        /// <summary>
        /// Builds one line from the string and exception arguments, with an exception adding its
        /// message and stack trace. It writes that line as info under this job's log title.
        /// </summary>
        private void JobLog(params object[] args)
        {
            string strLog = string.Empty;
            foreach (object obj in args)
            {
                if (obj is string)
                {
                    strLog = obj.ToString() + " ;";
                }
                if (obj is Exception)
                {
                    strLog += (obj as Exception).Message + " ;" + (obj as Exception).StackTrace + " ;";
                }
            }
            Logger.Info(_logTitle, strLog);
        }
    }
}
