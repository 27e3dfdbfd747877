/*
 * Runs a background job that fetches full-text search indexing tasks from a DTS search service
 * proxy for each data center and sends them back to it for execution. The constructor of the
 * single shared instance decides whether the job is enabled. StartTask then starts a scan thread
 * and an execute thread that share two concurrent queues. The scan thread asks for meta and data
 * tasks only while both queues are empty, and queues the ones not already waiting, each tagged
 * with a cached per-data-center context. The execute thread drains the meta queue and then the
 * data queue, and Dispose raises a flag that both loops check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceFacade.KDServiceClient.AISearch;

namespace Kingdee.BOS.Schedule.Core
{
    internal class FullTextSearchJob : IDisposable
    {
        /// <summary>
        /// Single shared instance; StopTask disposes this instance.
        /// </summary>
        public static readonly FullTextSearchJob Instance = new FullTextSearchJob();
        private Timer _scanTimer;
        private Timer _executeTimer;
        /// <summary>
        /// Set by Dispose and polled at the top of both worker loops; once it is true, each thread
        /// returns at its next check.
        /// </summary>
        private bool _isStop;
        /// <summary>
        /// Filled by the scan thread and drained by the execute thread. The scan thread waits while
        /// this queue or the data queue still holds tasks.
        /// </summary>
        private ConcurrentQueue<MetaDTSTask> _metaDtsTasks;
        private ConcurrentQueue<DataDTSTask> _dataDtsTasks;
        /// <summary>
        /// Contexts cached by data center id, so each data center's context is built once,
        /// including a null result when building it failed.
        /// </summary>
        private ConcurrentDictionary<string, Context> _contexts;
        private bool _enableNLPJob;

        private readonly string _logTitle = "FullTextSearchJob";
        protected FullTextSearchJob()
        {
            _metaDtsTasks = new ConcurrentQueue<MetaDTSTask>();
            _dataDtsTasks = new ConcurrentQueue<DataDTSTask>();
            _contexts = new ConcurrentDictionary<string, Context>();
            // The configured value is only a starting point: every path of the try block below
            // overwrites it.
            _enableNLPJob = KDConfiguration.Current.EnableNLPJob;

            try
            {
                var serverConfig = Kingdee.BOS.FullTextSearch.Common.Utils.DtsUtil.GetServerConfig(Kingdee.BOS.FullTextSearch.Common.Utils.DtsUtil.DefaultRegion);
                // The job is enabled only when the default region's server config exists and its
                // ip entry is a non-empty string; any exception while reading it disables the job.
                if (serverConfig != null &&
                    serverConfig["ip"].ToString() != "")
                {
                    _enableNLPJob = true;
                }
                else
                {
                    _enableNLPJob = false;
                }
            }
            catch (Exception)
            {
                _enableNLPJob = false;
            }
        }

        public void StartTask()
        {
            try
            {
                // When the job is disabled no threads are started, so the queues stay empty.
                if (!_enableNLPJob) { return; }

                JobLog("start Job");
                // These threads are created with default settings, so they are foreground threads
                // and keep the process alive until Dispose sets _isStop and each loop returns.
                Thread scanThread = new Thread(ScanTimer_Callback);
                scanThread.Start();

                Thread executeThread = new Thread(ExecuteTimer_Callback);
                executeThread.Start();
            }
            catch(Exception ex)
            {
                JobLog("start error",ex);
            }
        }

        private void ScanTimer_Callback()
        {
            while (true)
            {
                if (_isStop)
                {
                    return;
                }

                // Scanning waits, polling every second, until the execute thread has dequeued
                // every task in both queues, so the service is not asked again while earlier work
                // is still waiting.
                if (_metaDtsTasks.Count > 0 || _dataDtsTasks.Count > 0)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                var dcs = GetDataCenters();
                foreach (var dc in dcs)
                {
                    Context context = null;
                    try
                    {
                        // A data center whose context can't be built gets null from the cache and
                        // is skipped. An exception from the proxy ends the work for this data
                        // center only, and the loop moves on to the next one.
                        context = GetContext(dc.Id);
                        if(context == null)
                        {
                            continue;
                        }
                        var proxy = new DTSSearchServiceProxy();
                        // When ComputeSiteUrl is configured, calls go to that host instead of the
                        // proxy's default.
                        if (!string.IsNullOrEmpty(KDConfiguration.Current.ComputeSiteUrl))
                        {
                            proxy.HostURL = KDConfiguration.Current.ComputeSiteUrl;
                        }
                        var metaPagingInfos = proxy.GetMetaTasks(context);
                        foreach (var info in metaPagingInfos)
                        {
                            // A meta task is skipped if a queued task for the same form and data
                            // center is still at status 0. Tasks for that form with other statuses
                            // do not block it.
                            if (! _metaDtsTasks.Any(a => a.FormId == info.FormId && a.Context == context && a.TaskStatus == 0))
                            {
                                // The task is stamped with this data center's context so the
                                // execute thread can call the service for the right data center.
                                info.Context = context;
                                _metaDtsTasks.Enqueue(info);
                            }
                        }


                        var dataPagingInfos = proxy.GetDataTasks(context);
                        foreach (var info in dataPagingInfos)
                        {
                            // Only one data task per form and data center is queued at a time,
                            // whatever its status.
                            if (!_dataDtsTasks.Any(a => a.FormId == info.FormId && a.Context == context))
                            {
                                info.Context = context;
                                _dataDtsTasks.Enqueue(info);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggerWithContext.Error(context, _logTitle, "FullTextSearchJob ScanTimer_Callback  error" , ex);
                    }
                }
                // After one pass over all data centers the thread sleeps 300000 ms, which is five
                // minutes.
                Thread.Sleep(300000);
            }

        }

        private void ExecuteTimer_Callback()
        {
            while (true)
            {
                if (_isStop)
                {
                    return;
                }

                try
                {
                    DTSSearchServiceProxy proxy = new DTSSearchServiceProxy();
                    if (!string.IsNullOrEmpty(KDConfiguration.Current.ComputeSiteUrl))
                    {
                        proxy.HostURL = KDConfiguration.Current.ComputeSiteUrl;
                    }

                    // All meta tasks are sent before any data task, one task per call, each with
                    // the context the scan attached. If a call throws, the pass ends. The task in
                    // hand has already been dequeued and is not queued again, while the rest wait
                    // for the next pass five seconds later.
                    while (_metaDtsTasks.TryDequeue(out MetaDTSTask result))
                    {
                        proxy.ExecuteMetaTasks(result.Context, new List<MetaDTSTask> { result });
                    }

                    while (_dataDtsTasks.TryDequeue(out DataDTSTask result))
                    {
                        // The copy carries only FormId, Context, EntityCfgFid and LogTableName.
                        // Its LogInfos is replaced with each slice, and the same copy object is
                        // sent for every batch.
                        DataDTSTask dtsTask = new DataDTSTask();
                        dtsTask.FormId = result.FormId;
                        dtsTask.Context = result.Context;
                        dtsTask.EntityCfgFid = result.EntityCfgFid;
                        dtsTask.LogTableName = result.LogTableName;
                        dtsTask.LogInfos = new List<DTSLogInfo>();
                        // Log entries are sent in batches of 200. For example, 450 entries make 2
                        // full batches plus 1 remainder, so the calls carry 200, 200 and 50
                        // entries. Exactly 400 entries give no remainder and two calls of 200.
                        int size = 200;

                        if (result.LogInfos.Count > size)
                        {
                            int fullBatches = result.LogInfos.Count / size;
                            int remainderBatch;
                            if (result.LogInfos.Count % size == 0)
                            {
                                remainderBatch = 0;
                            }
                            else
                            {
                                remainderBatch = 1;
                            }

                            int batchCount = fullBatches + remainderBatch;
                            for (int i = 0; i < batchCount; i++)
                            {
                                int count;
                                if (i != batchCount - 1)
                                {
                                    count = size;
                                }
                                else
                                {
                                    count = result.LogInfos.Count - (batchCount - 1) * size;
                                }

                                // Slices start at i * 200, so 450 entries are read from offsets 0,
                                // 200 and 400.
                                dtsTask.LogInfos = result.LogInfos.GetRange(i * size, count);
                                proxy.ExecuteDataTasks(result.Context, new List<DataDTSTask> { dtsTask });
                            }
                        }
                        else
                        {
                            // A task with 200 entries or fewer, including exactly 200, is sent as
                            // the original task in one call.
                            proxy.ExecuteDataTasks(result.Context, new List<DataDTSTask> { result });
                        }

                        // Once all batches of a data task are sent, the meta task for the same
                        // form and entity config is reported with TaskStatus 2.
                        proxy.UpdateMetaTasksStatus(result.Context, new List<MetaDTSTask> { new MetaDTSTask() { FormId = result.FormId, TaskStatus = 2, EntityCfgFid = result.EntityCfgFid } });

                    }
                }
                catch (Exception ex)
                {
                    JobLog("index error" , ex);
                }

                // The execute loop looks at the queues every 5000 ms, so new tasks wait up to five
                // seconds.
                Thread.Sleep(5000);
            }

        }

        /// <summary>
        /// Only signals the worker threads; it does not wait for them to finish.
        /// </summary>
        public void StopTask()
        {
            Instance.Dispose();
        }

        /// <summary>
        /// Returns the data centers listed by the management center. If its context can't be
        /// obtained or any call throws, the method returns an empty list and that scan finds no
        /// work.
        /// </summary>
        protected virtual List<DataCenterInfo.DataCenter> GetDataCenters()
        {
            try
            {
                IDataCenterService service = ServiceFactory.GetDataCenterService("");

                Context context = service.GetManagementDataCenterContext();
                if (context == null)
                {
                    throw new KDException("####", ResManager.LoadKDString("获取管理中心上下文失败！可能数据管理中心正在创建或者已经删除！", "002451030014419", Resource.SubSystemType.SYSTEM));
                }

                return service.GetDataCentersFromMC(context);
            }
            catch (Exception)
            {
                return new List<Kingdee.BOS.DataCenterInfo.DataCenter>();
            }
        }    

        private Context GetContextByDCId(string id)
        {
            try
            {
                // Every job context runs as the administrator user, with its time zone set through
                // the login service. On any failure the error is logged and null is returned,
                // which GetContext then caches.
                Context context = ServiceHelper.DataCenterService.GetDataCenterContextByID(id);
                context.UserId = FormConst.AdministratorID;
                context.UserName = "Administrator";
                SetContextTimeZone(context);
                return context;
            }
            catch (Exception ex)
            {
                Logger.Error(_logTitle, "FullTextSearchJob GetContextByDCId:" , ex);
                return null;
            }
        }

        private Context GetContext(string dbId)
        {
            // A missing id is built once and stored even when the result is null. A data center
            // that failed once is therefore skipped by later scans for the life of this instance.
            if (!_contexts.TryGetValue(dbId, out Context context))
            {
                context = GetContextByDCId(dbId);
                _contexts[dbId] = context;
            }
            return context;
        }


        protected virtual void SetContextTimeZone(Context ctx)
        {
            // The login service is looked up by the context's ServerUrl.
            ILoginService service = ServiceFactory.GetLoginService(ctx.ServerUrl);
            service.SetContextTimeZone(ctx);
        }

        private void JobLog(params object[] args)
        {
            // Each string argument resets the text and each exception appends its message and
            // stack trace, every piece ending in " ;". For example, JobLog("index error", ex) logs
            // "index error ;<message> ;<stack trace> ;" at Info level.
            string text = string.Empty;
            foreach (object obj in args)
            {
                if (obj is string)
                {
                    text = obj.ToString() + " ;";
                }
                if (obj is Exception)
                {
                    text = text + (obj as Exception).Message + " ;" + (obj as Exception).StackTrace + " ;";
                }
            }
            Logger.Info(this._logTitle, text);
        }

        public void Dispose()
        {
            // Only sets the stop flag. The scan thread may sleep up to five minutes and the
            // execute thread five seconds before noticing it.
            _isStop = true;
        }
    }
}
