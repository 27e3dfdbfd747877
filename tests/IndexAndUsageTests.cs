using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Schedule.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class IndexAndUsageTests
    {
        private static readonly StubServer.StandInServer Server = Platform.Server;

        [Fact]
        public void FullTextSearchJobIndexesTheMetaTaskFirstThenTheEntriesBy200ThenSetsStatus2()
        {
            FullTextSearchJob.Instance.StartTask();
            try
            {
                // Waits up to 30 for the final status line, then checks the whole order. The meta
                // task comes first, then 450 entries in batches of at most 200 (200, 200, 50), and
                // status 2 comes last.
                Assert.True(Platform.Within(30, () => Platform.LinesWith("MetaTasks dc1 BD_Customer: status").Length > 0));
                string[] lines = Platform.LinesWith("Tasks dc1 BD_Customer");
                Assert.Equal(new[]
                {
                    "MetaTasks dc1 BD_Customer: indexed",
                    "DataTasks dc1 BD_Customer: 200 entries",
                    "DataTasks dc1 BD_Customer: 200 entries",
                    "DataTasks dc1 BD_Customer: 50 entries",
                    "MetaTasks dc1 BD_Customer: status 2"
                }, lines);
            }
            finally
            {
                FullTextSearchJob.Instance.StopTask();
            }
        }

        /// <summary>
        /// The subclass lets the test start its own instance rather than the program's shared one.
        /// </summary>
        private class NoSearchServerJob : FullTextSearchJob
        {
        }

        [Fact]
        public void FullTextSearchJobStartsNothingWithoutASearchServerIp()
        {
            // The program's own instance is made first, with the search server as it is.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(FullTextSearchJob).TypeHandle);
            JToken config = Server.Data["SearchServers"]["default"];
            StringWriter console = new StringWriter();
            TextWriter original = Console.Out;
            lock (Server.Data) config["ip"] = "";
            try
            {
                NoSearchServerJob job = new NoSearchServerJob();
                Console.SetOut(console);
                job.StartTask();
                job.Dispose();
            }
            finally
            {
                Console.SetOut(original);
                lock (Server.Data) config["ip"] = "127.0.0.1";
            }
            Assert.DoesNotContain("start Job", console.ToString());
        }

        /// <summary>
        /// Passing true lets Activator call the non-public constructor, giving a job separate from
        /// FlowStorageJob.Instance.
        /// </summary>
        private static object NewFlowStorageJob() => Activator.CreateInstance(typeof(FlowStorageJob), true);

        /// <summary>
        /// Reads the job's private mcsp property, the management-centre proxy that the job itself
        /// uses.
        /// </summary>
        private static ManagementCenterServiceProxy Center(object job) => (ManagementCenterServiceProxy)job.GetType().GetProperty("mcsp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(job);

        /// <summary>The steps the job takes after its random wait, through its own members.</summary>
        private static List<FlowStorageUsedModel> RequestUsage(object job)
        {
            Platform.Call(job, "InitApiInfo");
            // Only a code of 0 stores the token, so a refused sign leaves the job without one.
            string answer = (string)Platform.Call(job, "GetAccessToken", KDConfiguration.Current.FlowStorageUsedUrl + "gateway/auth2/getAccessToken");
            JObject token = JObject.Parse(answer);
            if ((int)token["code"] == 0)
            {
                Platform.Field(typeof(FlowStorageJob), "_accessToken").SetValue(job, (string)token["accessToken"]);
            }
            List<FlowStorageUsedModel> rows = Center(job).GetFlowStorageUsedList();
            List<FlowStorageUsedModel> updates = new List<FlowStorageUsedModel>();
            List<FlowStorageUsedModel> never = rows.Where(r => r.ModifyDate == null).ToList();
            Platform.Call(job, "RequestData", never, never[0].SysDateFrom.Value.Date, DateTime.Now.AddDays(-1), Enu_FSUsedUpdateType.UpdateAll, updates);
            return updates;
        }

        [Fact]
        public void FlowStorageUsageComesBackFromTheGatewayInGbAndIsSaved()
        {
            object job = NewFlowStorageJob();
            List<FlowStorageUsedModel> updates = RequestUsage(job);

            Assert.NotEmpty(Platform.LinesWith("getAccessToken granted to app-1001"));
            // The gateway's usage comes back in GB: 1.5 for flow and 0.5 for storage.
            Assert.Equal(1.5m, updates.Single(r => r.Type == Enu_FlowCrlType.Flow).Used);
            Assert.Equal(0.5m, updates.Single(r => r.Type == Enu_FlowCrlType.Storage).Used);
            Assert.True(Center(job).SaveFlowStorageUsed(updates));
            lock (Server.Data)
            {
                Assert.Equal(1.5m, (decimal)Server.Data["FlowStorage"][0]["Used"]);
            }
        }

        [Fact]
        public void FlowStorageSavesNothingWhenTheGatewayRefusesTheSignOrTheToken()
        {
            JObject apiInfo = (JObject)Server.Data["ApiInfo"];
            // The ApiInfo entry keeps its app id but gets a wrong second word, so the gateway
            // refuses the sign.
            lock (Server.Data) apiInfo["flow-storage-api"] = "app-1001 wrong-secret flowstorage";
            try
            {
                // With no token the request yields no updates, so there is nothing to save.
                Assert.Empty(RequestUsage(NewFlowStorageJob()));
            }
            finally
            {
                lock (Server.Data) apiInfo["flow-storage-api"] = "app-1001 s3cret-1001 flowstorage";
            }
            Assert.NotEmpty(Platform.LinesWith("getAccessToken refused to app-1001"));
        }

        [Fact]
        public void FlowStorageJobStoppedBeforeItsFirstTickNeverRuns()
        {
            StringWriter console = new StringWriter();
            TextWriter original = Console.Out;
            // With PublicCloud off, any tick would print its check message, so the absence of that
            // message shows that no tick ran.
            lock (Server.Data) Server.Data["PublicCloud"] = false;
            Console.SetOut(console);
            try
            {
                FlowStorageJob.Instance.StartTask();
                FlowStorageJob.Instance.StopTask();
                // Two seconds for any timer tick still pending after StopTask to show up in the
                // captured output.
                System.Threading.Thread.Sleep(2000);
            }
            finally
            {
                Console.SetOut(original);
                lock (Server.Data) Server.Data["PublicCloud"] = true;
            }
            Assert.Contains("FlowStorageJob: start Job", console.ToString());
            Assert.DoesNotContain("isDeployAsPublicCloud", console.ToString());
            // Neither the public-cloud check nor the message about the hours 0 to 4 may appear.
            Assert.DoesNotContain("0-4点不执行", console.ToString());
        }

        [Fact]
        public void FlowStorageAsksNothingOfTheGatewayWhenNotPublicCloud()
        {
            // Counts the earlier token requests first, since the log also holds lines from other
            // tests.
            int asked = Platform.LinesWith("getAccessToken").Length;
            lock (Server.Data) Server.Data["PublicCloud"] = false;
            try
            {
                // Calls the timer callback directly with a null state instead of waiting for the
                // timer. With PublicCloud off it must not reach the gateway.
                Platform.Call(NewFlowStorageJob(), "ExecuteTimer_Callback", new object[] { null });
            }
            finally
            {
                lock (Server.Data) Server.Data["PublicCloud"] = true;
            }
            Assert.Equal(asked, Platform.LinesWith("getAccessToken").Length);
        }
    }
}
