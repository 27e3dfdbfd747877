// Stand-in for the platform's service clients and in-process services: each call is a POST of its
// arguments as a JSON array to the host URL plus the member's name, answered by the stand-in server.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.Http;
using Kingdee.BOS.JSON;
using Kingdee.BOS.LogPlatform;
using Kingdee.BOS.ServiceFacade.KDServiceClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Kingdee.BOS.ServiceFacade.KDServiceClient
{
    public abstract class ServiceProxyBase
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };

        public string HostURL { get; set; }

        protected T Call<T>(string name, params object[] args) => Invoke<T>(HostURL, name, args);

        /// <summary>An answer other than 2xx, or none, throws KDException with the server's message.</summary>
        internal static T Invoke<T>(string hostUrl, string name, params object[] args)
        {
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(args, Settings));
                string text = HttpUtil.Execute<string>(hostUrl.TrimEnd('/') + "/" + name, HttpMethod.Post, null, "application/json", 30000, body);
                return JsonConvert.DeserializeObject<T>(text, Settings);
            }
            catch (WebException ex)
            {
                string message = ex.Message;
                if (ex.Response != null)
                {
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        message = reader.ReadToEnd();
                    }
                }
                throw new KDException(name, message, ex);
            }
        }

        internal static T Management<T>(string name, params object[] args) => Invoke<T>(KDConfiguration.Current.ManagementSiteUrl, name, args);
    }

    public static class DataCenterServiceProxy
    {
        public static void StartHandshakeWithSvr(string url, bool isSync)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                ServiceProxyBase.Invoke<bool>(url, "StartHandshakeWithSvr", isSync);
            }
        }
    }
}

namespace Kingdee.BOS.MC.ServiceFacade.KDServiceClient
{
    public class ManagementCenterServiceProxy : ServiceProxyBase
    {
        public bool CanGetScheduleByDataCenterId(string dbId, string signKey, int minutes) => Call<bool>("CanGetScheduleByDataCenterId", dbId, signKey, minutes);

        public void CancelSign(string signKey, object option) => Call<object>("CancelSign", signKey, option);

        public List<DataCenter> GetDataCenterList(Context.DataBaseCategory category, object filter, object option) => Call<List<DataCenter>>("GetDataCenterList", category, filter, option);

        public List<FlowStorageUsedModel> GetFlowStorageUsedList() => Call<List<FlowStorageUsedModel>>("GetFlowStorageUsedList");

        public bool SaveFlowStorageUsed(List<FlowStorageUsedModel> list) => Call<bool>("SaveFlowStorageUsed", list);

        public string GetTianTiFlowStroageUsedApiInfo() => Call<string>("GetTianTiFlowStroageUsedApiInfo");

        public string GetTianTiFlowStroageCvpInfo(string info) => Call<string>("GetTianTiFlowStroageCvpInfo", info);
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceClient.ScheduleService
{
    public class PaaSScheduleServiceProxy : ServiceProxyBase
    {
        public bool IsRemoteServerConnect() => Call<bool>("IsRemoteServerConnect");

        public void RunSchedule(Context ctx, Schedule schedule) => Call<object>("RunSchedule", ctx, schedule);

        public void UpdateAutoRecoverSchedules(Context ctx) => Call<object>("UpdateAutoRecoverSchedules", ctx);

        public List<Schedule> GetAllScheduleList(Context ctx, List<string> providerNames) => Call<List<Schedule>>("GetAllScheduleList", ctx, providerNames);
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceClient.AISearch
{
    public class DTSSearchServiceProxy : ServiceProxyBase
    {
        public List<MetaDTSTask> GetMetaTasks(Context ctx) => Call<List<MetaDTSTask>>("GetMetaTasks", ctx);

        public List<DataDTSTask> GetDataTasks(Context ctx) => Call<List<DataDTSTask>>("GetDataTasks", ctx);

        public void ExecuteMetaTasks(Context ctx, List<MetaDTSTask> tasks) => Call<object>("ExecuteMetaTasks", ctx, tasks);

        public void ExecuteDataTasks(Context ctx, List<DataDTSTask> tasks) => Call<object>("ExecuteDataTasks", ctx, tasks);

        public void UpdateMetaTasksStatus(Context ctx, List<MetaDTSTask> tasks) => Call<object>("UpdateMetaTasksStatus", ctx, tasks);
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IScheduleBusinessService
    {
        void Initialize(Context ctx);

        List<Schedule> GetAllScheduleList(Context ctx);
    }

    public interface IDataCenterService
    {
        Context GetManagementDataCenterContext();

        List<DataCenter> GetDataCentersFromMC(Context ctx, Context.DataBaseCategory category = Context.DataBaseCategory.AllDataBase, object filter = null);
    }

    public interface ILoginService
    {
        void SetContextTimeZone(Context ctx);
    }

    public static class ServiceFactory
    {
        public static IDataCenterService GetDataCenterService(string url) => new ManagementDataCenterService();

        public static ILoginService GetLoginService(string url) => new MachineZoneLoginService();

        private class ManagementDataCenterService : IDataCenterService
        {
            public Context GetManagementDataCenterContext() => ServiceProxyBase.Management<Context>("GetManagementDataCenterContext");

            public List<DataCenter> GetDataCentersFromMC(Context ctx, Context.DataBaseCategory category, object filter) =>
                ServiceProxyBase.Management<List<DataCenter>>("GetDataCentersFromMC", ctx, category, filter);
        }

        /// <summary>The machine's own time zone stands: the context is left as it is.</summary>
        private class MachineZoneLoginService : ILoginService
        {
            public void SetContextTimeZone(Context ctx)
            {
            }
        }
    }

    /// <summary>The schedule provider named in App.config: a data centre's schedules from the server.</summary>
    public class ScheduleBusinessService : IScheduleBusinessService
    {
        public void Initialize(Context ctx) => ServiceProxyBase.Management<object>("Initialize", ctx);

        public List<Schedule> GetAllScheduleList(Context ctx)
        {
            List<Schedule> schedules = ServiceProxyBase.Management<List<Schedule>>("GetAllScheduleList", ctx);
            schedules.ForEach(schedule => schedule.Context = ctx);
            return schedules;
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class DataCenterService
    {
        public static Context GetDataCenterContextByID(string id) => ServiceProxyBase.Management<Context>("GetDataCenterContextByID", id);

        public static Context GetManagementDataCenterContext(string url) => ServiceProxyBase.Management<Context>("GetManagementDataCenterContext");

        public static bool IsDeployAsPublicCloud(Context ctx) => ServiceProxyBase.Management<bool>("IsDeployAsPublicCloud", ctx);
    }
}

namespace Kingdee.BOS.FullTextSearch.Common.Utils
{
    public static class DtsUtil
    {
        public const string DefaultRegion = "default";

        /// <summary>The search server's settings for a region, or null where there are none.</summary>
        public static JSONObject GetServerConfig(string region) => ServiceProxyBase.Management<JSONObject>("GetServerConfig", region);
    }
}

namespace Kingdee.BOS.LogPlatform
{
    public static class LogManager
    {
        public static void WriteScheduleLog(Context ctx, ScheduleLogObject log) => ServiceProxyBase.Management<object>("WriteScheduleLog", ctx, log);
    }
}
