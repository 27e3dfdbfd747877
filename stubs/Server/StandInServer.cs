// Stand-in for the platform's servers: the management centre, the application site and the
// flow/storage gateway, answering from a data file kept in memory. Every call that changes or runs
// something prints one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class StandInServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Func<JArray, JToken>> _calls;
        private readonly Dictionary<string, Tuple<string, DateTime>> _grants = new Dictionary<string, Tuple<string, DateTime>>();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private static readonly JsonSerializerSettings Plain = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        public JObject Data { get; }

        public List<string> Lines { get; } = new List<string>();

        public StandInServer(string dataFile)
        {
            Data = (JObject)JToken.ReadFrom(new JsonTextReader(File.OpenText(dataFile)) { DateParseHandling = DateParseHandling.None });
            _calls = new Dictionary<string, Func<JArray, JToken>>
            {
                ["StartHandshakeWithSvr"] = a => true,
                ["IsRemoteServerConnect"] = a => true,
                ["GetManagementDataCenterContext"] = a => Data["ManagementContext"],
                ["GetDataCentersFromMC"] = a => Data["DataCenters"],
                ["GetDataCenterList"] = a => Data["DataCenters"],
                ["GetDataCenterContextByID"] = a => ContextOf((string)a[0]),
                ["IsDeployAsPublicCloud"] = a => Data["PublicCloud"],
                ["GetServerConfig"] = a => Data["SearchServers"][(string)a[0]],
                ["CanGetScheduleByDataCenterId"] = a => Sign((string)a[0], (string)a[1], (int)a[2]),
                ["CancelSign"] = a => CancelSign((string)a[0]),
                ["GetAllScheduleList"] = a => new JArray(Rows("Schedules", a).Select(s => WithContext(s, a[0]))),
                ["Initialize"] = a => SetStatus(a, "Initialize", s => true),
                ["UpdateAutoRecoverSchedules"] = a => SetStatus(a, "UpdateAutoRecoverSchedules", s => (string)s["Status"] == "DEAD_FAIL"),
                ["RunSchedule"] = RunSchedule,
                ["WriteScheduleLog"] = a => Print($"WriteScheduleLog {a[1]["Type"]} {a[1]["DBId"]} {a[1]["ScheduleId"]}: {a[1]["Message"]}"),
                ["GetMetaTasks"] = a => new JArray(Rows("MetaTasks", a).Where(t => (int)t["TaskStatus"] == 0)),
                ["GetDataTasks"] = GetDataTasks,
                ["ExecuteMetaTasks"] = a => Each(a, "MetaTasks", (row, task) => { row["TaskStatus"] = 1; return "indexed"; }),
                ["ExecuteDataTasks"] = a => Each(a, "DataTasks", (row, task) =>
                {
                    int count = ((JArray)task["LogInfos"]).Count;
                    row["Pending"] = (int)row["Pending"] - count;
                    return count + " entries";
                }),
                ["UpdateMetaTasksStatus"] = a => Each(a, "MetaTasks", (row, task) => "status " + (row["TaskStatus"] = task["TaskStatus"])),
                ["GetFlowStorageUsedList"] = a => Data["FlowStorage"],
                ["SaveFlowStorageUsed"] = SaveFlowStorageUsed,
                ["GetTianTiFlowStroageUsedApiInfo"] = a => Data["ApiInfoKey"],
                ["GetTianTiFlowStroageCvpInfo"] = a => Data["ApiInfo"][(string)a[0]],
            };
        }

        public static void Main(string[] args)
        {
            StandInServer server = new StandInServer(args[0]);
            server.Start(args.Length > 1 ? args[1] : "http://127.0.0.1:5091/");
            Console.WriteLine("Stand-in server listening on " + string.Join(",", server._listener.Prefixes));
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public void Stop() => _listener.Close();

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            int status = 200;
            string answer;
            try
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string name = ctx.Request.Url.AbsolutePath.Trim('/');
                lock (Data)
                {
                    answer = name.StartsWith("gateway/") ? Gateway(name, body, ctx.Request.QueryString["accessToken"]).ToString(Formatting.None)
                        : JsonConvert.SerializeObject(_calls[name](JsonConvert.DeserializeObject<JArray>(body == "" ? "[]" : body, Plain)));
                }
            }
            catch (Exception ex)
            {
                status = 500;
                answer = ex.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private bool Print(string line)
        {
            Console.WriteLine(line);
            Lines.Add(line);
            return true;
        }

        private JToken ContextOf(string id)
        {
            JToken dc = Data["DataCenters"].FirstOrDefault(d => (string)d["Id"] == id) ?? throw new Exception("unknown data centre " + id);
            return new JObject { ["DBId"] = id, ["DataCenterName"] = dc["Name"], ["DatabaseType"] = dc["DBType"], ["ServerUrl"] = _listener.Prefixes.First() };
        }

        private IEnumerable<JToken> Rows(string table, JArray args) => (JArray)Data[table][(string)args[0]["DBId"]] ?? new JArray();

        private static JToken WithContext(JToken row, JToken ctx)
        {
            JToken copy = row.DeepClone();
            copy["Context"] = ctx;
            return copy;
        }

        private JToken Sign(string dbId, string key, int minutes)
        {
            if (_grants.TryGetValue(dbId, out var grant) && grant.Item1 != key && grant.Item2 > DateTime.Now)
            {
                Print($"CanGetScheduleByDataCenterId {dbId} refused to {key}: held by {grant.Item1}");
                return false;
            }
            _grants[dbId] = Tuple.Create(key, DateTime.Now.AddMinutes(minutes));
            return Print($"CanGetScheduleByDataCenterId {dbId} granted to {key} for {minutes} minutes");
        }

        private JToken CancelSign(string key)
        {
            string[] released = _grants.Where(g => g.Value.Item1.StartsWith(key)).Select(g => g.Key).ToArray();
            Array.ForEach(released, id => _grants.Remove(id));
            return Print($"CancelSign {key}: released {string.Join(",", released)}");
        }

        private JToken SetStatus(JArray args, string call, Func<JToken, bool> which)
        {
            JToken[] rows = Rows("Schedules", args).Where(which).ToArray();
            Array.ForEach(rows, row => row["Status"] = "READY");
            return Print($"{call} {args[0]["DBId"]}: {rows.Length} schedules reset");
        }

        private JToken RunSchedule(JArray args)
        {
            JToken schedule = args[1];
            JToken row = Rows("Schedules", args).FirstOrDefault(s => (string)s["ScheduleId"] == (string)schedule["ScheduleId"]) ?? new JObject();
            if (string.IsNullOrWhiteSpace((string)schedule["ScheduleClass"]))
            {
                row["Status"] = "DEAD_FAIL";
                throw new Exception($"Schedule {schedule["ScheduleId"]} has no ScheduleClass: no plug-in to run");
            }
            row["Status"] = "DEAD_SUCCESS";
            return Print($"RunSchedule {args[0]["DBId"]} {schedule["ScheduleId"]} {schedule["ScheduleClass"]} due {schedule["ExecuteTime"]}");
        }

        private JToken GetDataTasks(JArray args)
        {
            return new JArray(Rows("DataTasks", args).Where(t => (int)t["Pending"] > 0).Select(t =>
            {
                JObject task = (JObject)t.DeepClone();
                task["LogInfos"] = new JArray(Enumerable.Range(0, (int)t["Pending"]).Select(i => new JObject()));
                return task;
            }));
        }

        /// <summary>Applies each task sent to the stored task of its form, and prints what was done.</summary>
        private JToken Each(JArray args, string table, Func<JToken, JToken, string> apply)
        {
            foreach (JToken task in args[1])
            {
                JToken row = Rows(table, args).First(t => (string)t["FormId"] == (string)task["FormId"]);
                Print($"{table} {args[0]["DBId"]} {task["FormId"]}: {apply(row, task)}");
            }
            return true;
        }

        private JToken SaveFlowStorageUsed(JArray args)
        {
            foreach (JToken item in args[0])
            {
                JToken row = Data["FlowStorage"].First(r => (string)r["Host"] == (string)item["Host"] && (string)r["Type"] == (string)item["Type"]);
                row["Used"] = item["Used"];
                row["ModifyDate"] = DateTime.Now.ToString("s");
                Print($"SaveFlowStorageUsed {row["Host"]} {row["Type"]} {row["Used"]} GB");
            }
            return true;
        }

        private JObject Gateway(string path, string body, string token)
        {
            if (path == "gateway/auth2/getAccessToken")
            {
                Dictionary<string, string> form = body.Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
                    .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "");
                form.TryGetValue("appId", out string appId);
                string secret = (string)Data["GatewayApps"][appId ?? ""];
                string text = $"appId={appId}&nonce={form["nonce"]}&type={form["type"]}&secret={secret}".ToUpperInvariant();
                string sign = string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
                if (secret == null || sign != form["sign"])
                {
                    Print($"getAccessToken refused to {appId}: the sign does not match");
                    return new JObject { ["code"] = 1, ["message"] = "invalid sign" };
                }
                string issued = Guid.NewGuid().ToString("N");
                _tokens.Add(issued);
                Print($"getAccessToken granted to {appId}");
                return new JObject { ["code"] = 0, ["accessToken"] = issued, ["expireIn"] = 7200 };
            }
            if (!_tokens.Contains(token ?? ""))
            {
                return new JObject { ["code"] = "-1", ["message"] = "invalid access token" };
            }
            JObject request = JObject.Parse(body);
            string[] domains = ((string)request["domainUniqueCodes"]).Split(',');
            Print($"usedFlowAndStorage {request["searchType"]} {string.Join(",", domains)} from {request["beginDate"]} to {request["endDate"]}");
            return new JObject
            {
                ["code"] = "0",
                ["data"] = new JArray(domains.Where(d => Data["Usage"][d] != null).Select(d =>
                    new JObject { ["domain"] = d, ["usedFlow"] = Data["Usage"][d]["usedFlow"], ["usedStorage"] = Data["Usage"][d]["usedStorage"] }))
            };
        }
    }
}
