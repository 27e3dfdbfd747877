// Stand-in for the platform's core model: schedules, their log, data centres, usage rows and index tasks.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Kingdee.BOS.Core
{
    public enum ExecuteIntervalUnit { Minute, Day, Week, Month, Year, CRONTriggerExpression }

    public enum ScheduleStatus { READY, DEAD_SUCCESS, DEAD_FAIL }

    public class Schedule
    {
        public Context Context { get; set; }
        public string ScheduleId { get; set; }
        public string ScheduleGuid { get; set; }
        public string ScheduleTypeId { get; set; }
        public string ScheduleClass { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime ExecuteTime { get; set; }
        public int ExecuteInterval { get; set; }
        public ExecuteIntervalUnit ExecuteIntervalUnit { get; set; }
        public CronExpression CronExpression { get; set; }
        public ScheduleStatus Status { get; set; }
    }

    /// <summary>A cron expression in Quartz's text, which is what a schedule carries.</summary>
    [JsonConverter(typeof(TextConverter))]
    public class CronExpression
    {
        private readonly Quartz.CronExpression _expression;

        public CronExpression(string text)
        {
            _expression = new Quartz.CronExpression(text);
        }

        public DateTimeOffset? GetNextValidTimeAfter(DateTimeOffset? time) => time.HasValue ? _expression.GetNextValidTimeAfter(time.Value) : null;

        public override string ToString() => _expression.CronExpressionString;

        internal class TextConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(CronExpression);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
                reader.Value == null ? null : new CronExpression((string)reader.Value);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
        }
    }

    public static class FormConst
    {
        public const long AdministratorID = 1;
    }
}

namespace Kingdee.BOS.LogPlatform
{
    public enum ScheduleLogType { BusinessLog, DebugLog, ErrorLog }

    public enum RunResult { Success, Fail }

    public class ScheduleLogObject
    {
        public long CreatorId { get; set; }
        public string CreatorName { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public ScheduleLogType Type { get; set; }
        public string DataCenterName { get; set; }
        public string DatabaseType { get; set; }
        public string DBId { get; set; }
        public string TaskId { get; set; }
        public string TaskPlugIn { get; set; }
        public string ScheduleId { get; set; }
        public string TrackCode { get; set; }
        public RunResult RunResult { get; set; }
        public DateTime ExecuteTime { get; set; }
        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.DataCenterInfo
{
    public class DataCenter
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool RunTask { get; set; }
        public string DBType { get; set; }
    }
}

namespace Kingdee.BOS.DataEntity
{
    public class FlowStorageUsedModel
    {
        public string Host { get; set; }
        public Orm.DataEntity.Enu_FlowCrlType Type { get; set; }
        public decimal Used { get; set; }
        public Orm.DataEntity.Enu_FSUsedUpdateType UpdateType { get; set; }
        public DateTime? ModifyDate { get; set; }
        public DateTime? SysDateFrom { get; set; }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public enum Enu_FlowCrlType { Flow, Storage }

    public enum Enu_FSUsedUpdateType { UpdateAll, NotUpdateAll }
}

namespace Kingdee.BOS.FullTextSearch.Model
{
    public class MetaDTSTask
    {
        public string FormId { get; set; }
        public string EntityCfgFid { get; set; }
        public int TaskStatus { get; set; }
        public Context Context { get; set; }
    }

    public class DataDTSTask
    {
        public string FormId { get; set; }
        public string EntityCfgFid { get; set; }
        public string LogTableName { get; set; }
        public List<DTSLogInfo> LogInfos { get; set; }
        public Context Context { get; set; }
    }

    /// <summary>One pending change of a form's data, to be indexed.</summary>
    public class DTSLogInfo
    {
    }
}
