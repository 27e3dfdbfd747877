/*
 * Pulls per-domain flow and storage usage from a remote gateway and saves it back through a
 * management-center service proxy. StartTask arms a timer that fires after one second and then
 * every six hours. Each run skips hours before 4, requires a public-cloud deployment, waits a
 * random delay, loads app credentials once, reads pending usage records, gets an access token, and
 * queries usage in batches grouped by date. Matched records get Used in GB plus an update type and
 * are saved in one call. Credentials, the token and the proxy stay in fields shared across timer
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Http;

namespace Kingdee.BOS.Schedule.Core
{
    /// <summary>
    /// One shared job object, reached through Instance; the timer it owns is released by Dispose.
    /// </summary>
    class FlowStorageJob : IDisposable
    {
        /// <summary>
        /// 1024^3 = 1073741824, which still fits in an int; Convert2GB divides by it.
        /// </summary>
        private const int GB = 1024 * 1024 * 1024;

        /// <summary>
        /// The constructor is protected, so outside code reaches the job through this field.
        /// </summary>
        public static readonly FlowStorageJob Instance = new FlowStorageJob();
        private Timer _executeTimer;
        private string _logTitle = "FlowStorageJob";
        private bool _isStop = false;

        #region API
        /// <summary>
        /// Filled from the management-center settings by InitApiInfo; a non-empty _appId means the
        /// settings are already loaded.
        /// </summary>
        private string _appId = string.Empty;
        private string _appSecret = string.Empty;
        private string _type = string.Empty;
        private string _getAccessTokenUrl = string.Empty;
        private string _getDataUrl = string.Empty;
        /// <summary>
        /// Overwritten on every successful run and appended to _getDataUrl as a query value.
        /// </summary>
        private string _accessToken = string.Empty;
        #endregion

        private bool _enableFlowStorageJob = false;

        /// <summary>
        /// The job runs only when both configuration flags are true. Both URLs are built by plain
        /// concatenation, so FlowStorageUsedUrl must end with a slash. The data URL ends with
        /// "accessToken=" so the token can be appended later.
        /// </summary>
        protected FlowStorageJob()
        {
            _enableFlowStorageJob = KDConfiguration.Current.IsEnableFlowStorageControl && KDConfiguration.Current.EnableFlowStorageJob;
            _getAccessTokenUrl = string.Format("{0}gateway/auth2/getAccessToken", KDConfiguration.Current.FlowStorageUsedUrl);
            _getDataUrl = string.Format("{0}gateway/tenant/flowAndStorageGalaxyApi/usedFlowAndStorage?accessToken=", KDConfiguration.Current.FlowStorageUsedUrl);
            Logger.Info(_logTitle, "EnableFlowStorageJob:" + _enableFlowStorageJob + ",FlowStorageUsedUrl:" + KDConfiguration.Current.FlowStorageUsedUrl);
        }

        /// <summary>
        /// Does nothing when the job is disabled. Errors while creating the timer are logged, not
        /// thrown.
        /// </summary>
        public void StartTask()
        {
            try
            {
                if (!_enableFlowStorageJob) return;
                JobLog("start Job");
                // First run after 1000 ms, then every 6 * 3600 * 1000 = 21,600,000 ms, which is
                // six hours.
                _executeTimer = new Timer(ExecuteTimer_Callback, null, 1000, 6 * 3600 * 1000);
            }
            catch (Exception ex)
            {
                JobLog("start error", ex);
            }
        }

        /// <summary>
        /// Each step that finds nothing to do logs and returns, so the next tick starts over. Any
        /// exception is caught at the end so the timer thread keeps running.
        /// </summary>
        private void ExecuteTimer_Callback(object obj)
        {
            DateTime nowDate = DateTime.Now;
            // A tick at 02:30 returns here; the next one comes six hours later at 08:30.
            if (nowDate.Hour < 4)
            {
                Logger.Info(_logTitle, $"0-4点不执行!");
                return;
            }
            try
            {
                Context ctx = DataCenterService.GetManagementDataCenterContext("");
                var isDeployAsPublicCloud = DataCenterService.IsDeployAsPublicCloud(ctx);
                if (!isDeployAsPublicCloud)
                {
                    Logger.Info(_logTitle, "isDeployAsPublicCloud = false");
                    return;
                }
                // Waits 1 to 299 seconds before any remote call, so callers do not all hit the
                // gateway at the same moment.
                System.Threading.Thread.Sleep(GetRandom());
                //从设置中获取API相关内容
                this.InitApiInfo();
                // Both values stay empty when InitApiInfo failed, and it retries on the next tick.
                if (_appId.IsNullOrEmptyOrWhiteSpace() || _appSecret.IsNullOrEmptyOrWhiteSpace())
                {
                    Logger.Error(_logTitle, "appid or appsecred is null");
                    return;
                }

                //从数据库获取未CNF的账套
                var lstFlowStorage = mcsp.GetFlowStorageUsedList();
                if (lstFlowStorage.IsEmpty())
                {
                    Logger.Info(_logTitle, $"没有需要更新的账套信息!");
                    return;
                }
                Logger.Info(_logTitle, "lstFlowStorage:" + lstFlowStorage.Serialize());
                //从天梯获取访问剩余用量的权限
                var accessTokenStr = this.GetAccessToken(_getAccessTokenUrl);
                if (accessTokenStr.IsNullOrEmptyOrWhiteSpace())
                {
                    Logger.Info(_logTitle, "accessTokenStr is null");
                    return;
                }
                var accessToken = accessTokenStr.DeserializeObject<AccessTokenResult>();
                // A reply counts as valid only with code 0 and a non-blank token. Anything else
                // stops this run.
                if (accessToken == null || accessToken.code != 0 || accessToken.accessToken.IsNullOrEmptyOrWhiteSpace())
                {
                    Logger.Error(_logTitle, "获取AccessToken失败。" + accessTokenStr);
                    return;
                }
                _accessToken = accessToken.accessToken;

                //获取昨天的数据
                List<FlowStorageUsedModel> lstUpdateList = new List<FlowStorageUsedModel>();
                // Records never modified, or with Used still 0, get a full "sum" query. The range
                // runs from their SysDateFrom day up to yesterday.
                var lstCNFYesToday = lstFlowStorage.Where(i => !i.ModifyDate.HasValue || i.Used == 0).ToList();
                if (!lstCNFYesToday.IsEmpty())
                {
                    var lstCreateDate = lstCNFYesToday.Where(i => i.SysDateFrom.HasValue).Select(i => (i.SysDateFrom.Value).Date).Distinct();
                    foreach (var data in lstCreateDate)
                    {
                        var lstModel = lstCNFYesToday.Where(m => (m.SysDateFrom.Value).Date == data).ToList();
                        // One request per distinct start day. For example, records starting 3 and
                        // 5 days ago make two calls, both ending yesterday.
                        RequestData(lstModel, data, DateTime.Now.AddDays(-1), Enu_FSUsedUpdateType.UpdateAll, lstUpdateList);
                    }
                }

                //非CNF的数据
                var lstCNFDd = lstFlowStorage.Except(lstCNFYesToday);
                if (!lstCNFDd.IsEmpty())
                {
                    var lstCreateDate = lstCNFDd.Where(i => i.ModifyDate.HasValue).Select(i => (i.ModifyDate.Value).Date).Distinct();
                    if (!lstCreateDate.IsEmpty())
                    {
                        foreach (var data in lstCreateDate)
                        {
                            var lstModel = lstCNFDd.Where(m => (m.ModifyDate.Value).Date == data).ToList();
                            RequestData(lstModel, data, DateTime.Now.AddDays(-1), Enu_FSUsedUpdateType.NotUpdateAll, lstUpdateList);
                        }
                    }
                }

                if (lstUpdateList.IsEmpty())
                {
                    Logger.Info(_logTitle, "未从天梯获取到需要更新的数据");
                    return;
                }

                // All matched records from every batch are saved in a single call. A false result
                // is only logged.
                bool isSuccess = mcsp.SaveFlowStorageUsed(lstUpdateList);
                if (isSuccess)
                {
                    Logger.Info(_logTitle, $"成功更新{lstUpdateList.Count}条数据");
                }
                else
                {
                    Logger.Info(_logTitle, $"成功取到{lstUpdateList.Count}条数据，但更新结果失败");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(_logTitle, "执行发生了异常", ex);
            }
        }

        /// <summary>
        /// Loads the credentials once per process. The second lookup must return text split by
        /// single spaces into at least three parts: appId, secret and type. Extra parts are
        /// ignored.
        /// </summary>
        private void InitApiInfo()
        {
            if (!string.IsNullOrEmpty(_appId))
            {
                return;
            }

            var info = mcsp.GetTianTiFlowStroageUsedApiInfo();
            if (string.IsNullOrEmpty(info))
            {
                Logger.Info(_logTitle, "InitApiInfo is null");
                return;
            }

            var detail = mcsp.GetTianTiFlowStroageCvpInfo(info);
            if (string.IsNullOrEmpty(detail))
            {
                Logger.Info(_logTitle, "info is null");
                return;
            }
            string[] data = detail.Split(' ');
            if (data.Length < 3)
            {
                Logger.Info(_logTitle, $"data.Length < 3, length:{data.Length}");
                return;
            }

            _appId = data[0];
            _appSecret = data[1];
            _type = data[2];
        }

        /// <summary>
        /// Sends one query for all distinct hosts in lstModel, then writes results into the
        /// matching records and appends them to the shared lstUpdateList. A record whose host is
        /// missing from the response is left unchanged and not saved.
        /// </summary>
        private void RequestData(List<FlowStorageUsedModel> lstModel, DateTime beginDate,
            DateTime endDate, Enu_FSUsedUpdateType type, List<FlowStorageUsedModel> lstUpdateList)
        {
            if (lstModel.IsEmpty())
            {
                Logger.Info(_logTitle, $"RequestData:lstModel.IsEmpty()");
                return;
            }
            // Hosts are joined with commas, so "a" and "b" become "a,b". Null hosts add empty
            // entries.
            string domains = string.Join(",", lstModel.Select(i => i.Host).Distinct().ToArray());
            if (domains.IsNullOrEmptyOrWhiteSpace())
            {
                Logger.Info(_logTitle, $"RequestData:domains.IsEmpty()");
                return;
            }
            var lstData = GetFlowAndStorageData(domains, beginDate, endDate, type);
            if (lstData.IsEmpty())
            {
                Logger.Info(_logTitle, $"RequestData:lstData.IsEmpty()");
                return;
            }
            foreach (var data in lstData)
            {
                // Domains are matched ignoring case. Several records can share a host, for example
                // one Flow and one Storage record.
                var find = lstModel.Where(i => i.Host != null && i.Host.EqualsIgnoreCase(data.domain));
                if (find.Any())
                {
                    find.ToList().ForEach(d =>
                    {
                        //流量
                        if (d.Type == Enu_FlowCrlType.Flow)
                        {
                            d.Used = Convert2GB(data.usedFlow);
                        }
                        //存储
                        if (d.Type == Enu_FlowCrlType.Storage)
                        {
                            d.Used = Convert2GB(data.usedStorage);
                        }
                        // Records whose Type is neither Flow nor Storage keep their old Used value
                        // but are still tagged and appended.
                        d.UpdateType = type;
                        lstUpdateList.Add(d);
                    });
                }
            }
        }

        /// <summary>
        /// Returns null on an empty response, a missing code or data key, code "-1", or an empty
        /// data list. Other non-zero codes are still accepted.
        /// </summary>
        private List<Item> GetFlowAndStorageData(string domains, DateTime beginDate, DateTime endDate, Enu_FSUsedUpdateType type)
        {
            var param = new
            {
                domainUniqueCodes = domains,
                searchType = type == Enu_FSUsedUpdateType.UpdateAll ? "sum" : "detail",
                beginDate = beginDate.ToString("yyyy-MM-dd"),
                endDate = endDate.ToString("yyyy-MM-dd"),
            };
            string url = _getDataUrl + _accessToken;
            string requestJson = param.SerializeObject();
            // A 600,000 ms timeout, which is ten minutes.
            string json = this.PostData(url, requestJson, "application/json", 600000);
            Logger.Info(_logTitle, $"PostData url:{_getDataUrl}, requestJson:{requestJson},responData:{json}");
            if (json.IsNullOrEmptyOrWhiteSpace())
            {
                Logger.Info(_logTitle, $"返回结果为空! 请求参数:{requestJson}, url:{_getDataUrl}");
                return null;
            }

            var model = JSONObject.Parse(json);
            if (!model.ContainsKey("code") || !model.ContainsKey("data"))
            {
                Logger.Error(_logTitle, $"返回结果不包含code或data,请求参数:{requestJson}, url:{_getDataUrl}, 返回结果:{json}");
                return null;
            }

            if (model["code"].GetString() == "-1")
            {
                Logger.Error(_logTitle, $"调用接口返回失败,请求参数:{requestJson}, url:{_getDataUrl}, 返回结果:{json}");
                return null;
            }

            // The data entry is read as a string and deserialized into Item objects. Only domain,
            // usedFlow and usedStorage are mapped.
            var lstData = model["data"].GetString().DeserializeObject<List<Item>>();
            if (lstData.IsEmpty())
            {
                Logger.Info(_logTitle, $"返回data为空,请求参数:{requestJson}, url:{_getDataUrl}, 返回结果:{json}");
                return null;
            }
            return lstData;
        }

        /// <summary>
        /// The signed text is the request parameters plus the secret, upper-cased, then hashed with
        /// MD5. Example: appId=a, nonce=5, type=t and secret s give
        /// "APPID=A&amp;NONCE=5&amp;TYPE=T&amp;SECRET=S". The secret itself is never sent, only the
        /// sign.
        /// </summary>
        private string GetAccessToken(string url)
        {
            // The current time in milliseconds serves as the nonce.
            var timestamp = DateTimeFormatUtils.CurrentTimeMillis();
            string parameters = $"appId={_appId}&nonce={timestamp}&type={_type}";

            string parametersWithSecret = $"{parameters}&secret={_appSecret}";

            var md5string = this.MD5(parametersWithSecret.ToUpperInvariant());
            string requestString = $"{parameters}&sign={md5string}";

            return PostData(url, requestString);
        }

        /// <summary>
        /// Returns 32 lowercase hex characters, two for each of the 16 hash bytes.
        /// </summary>
        private string MD5(string inputText)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            {

                byte[] bytes = Encoding.UTF8.GetBytes(inputText);
                byte[] hash = md5.ComputeHash(bytes);

                string hash_str = null;

                for (int i = 0; i < hash.Length; i++)
                {
                    hash_str += hash[i].ToString("x2");
                }
                return hash_str;
            }
        }

        /// <summary>
        /// Defaults to a form-encoded body and a 30-second timeout. Failures are logged and return
        /// an empty string, which every caller treats as "no result".
        /// </summary>
        private string PostData(string url, string data, string contentType = "application/x-www-form-urlencoded", int timeout = 30000)
        {
            try
            {
                var encoding = Encoding.UTF8;
                byte[] postData = encoding.GetBytes(data);
                return this.ExecutePost(url, postData, contentType, timeout);
            }
            catch (Exception ex)
            {
                Logger.Error(_logTitle, $"请求发生异常:{ex.Message}; 请求参数:url {url}, data:{data}", ex);
                return string.Empty;
            }
        }

        private string ExecutePost(string url, byte[] data, String contentType, int timeout)
        {
            return HttpUtil.Execute<string>(url, HttpMethod.Post, null, contentType, timeout, data);
        }

        /// <summary>
        /// Non-positive sizes give 0. Example: 536870912 / 1073741824 = 0.5, and the result is
        /// rounded to four decimals.
        /// </summary>
        private decimal Convert2GB(long kSize)
        {
            if (kSize <= 0)
                return 0;

            return Math.Round((decimal)kSize / GB, 4);
        }

        /// <summary>
        /// 1-299秒之间
        /// </summary>
        /// <returns></returns>
        private int GetRandom()
        {
            Random r = new Random();
            return r.Next(1, 300) * 1000;
        }

        private Kingdee.BOS.MC.ServiceFacade.KDServiceClient.ManagementCenterServiceProxy _mcsp = null;
        /// <summary>
        /// Created on first use and pointed at the configured management site; the same proxy is
        /// reused after that.
        /// </summary>
        private Kingdee.BOS.MC.ServiceFacade.KDServiceClient.ManagementCenterServiceProxy mcsp
        {
            get
            {
                if (_mcsp == null)
                {
                    _mcsp = new Kingdee.BOS.MC.ServiceFacade.KDServiceClient.ManagementCenterServiceProxy();
                    _mcsp.HostURL = KDConfiguration.Current.ManagementSiteUrl;
                }
                return _mcsp;
            }
        }

        /// <summary>
        /// Disposes the shared Instance, not necessarily this object.
        /// </summary>
        public void StopTask()
        {
            Instance.Dispose();
        }

        /// <summary>
        /// Builds one log line from strings and exceptions. For exceptions it adds the message and
        /// stack trace.
        /// </summary>
        private void JobLog(params object[] args)
        {
            string paramStr = string.Empty;
            foreach (object param in args)
            {
                if (param is string)
                { paramStr = param + " ;"; }
                if (param is Exception)
                {
                    paramStr += (param as Exception).Message + " ;" + (param as Exception).StackTrace + " ;";
                }
            }
            Logger.Info(_logTitle, paramStr);
        }

        /// <summary>
        /// Only code and accessToken are read; code 0 means success.
        /// </summary>
        private class AccessTokenResult
        {
            public int code { get; set; }
            public long expireIn { get; set; }
            public string accessToken { get; set; }
            public string message { get; set; }
        }

        private class Item
        {
            public string domain { get; set; }

            public long usedFlow { get; set; }
            public long usedStorage { get; set; }
        }

        private class ItemAndDetail : Item
        {
            public List<ItemDetail> detail;
        }

        private class ItemDetail
        {
            public long usedFlow { get; set; }
            public long usedStorage { get; set; }
            public string date { get; set; }
        }

        public void Dispose()
        {
            // Disposing the timer stops further callbacks. StartTask makes a new one.
            this._isStop = true;
            _executeTimer?.Dispose();
        }
    }
}
