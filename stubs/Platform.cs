// Stand-in for the platform's base library: the context, its exception and the program's settings.
using System;
using System.Configuration;

namespace Kingdee.BOS
{
    public class Context
    {
        public enum DataBaseCategory { AllDataBase, MonOperate }

        public string DBId { get; set; }
        public string DataCenterName { get; set; }
        public string DatabaseType { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; }
        public string ServerUrl { get; set; }
    }

    public class KDException : Exception
    {
        public string Code { get; }

        public KDException(string code, string message, Exception inner = null) : base(message, inner)
        {
            Code = code;
        }
    }

    /// <summary>The program's appSettings, read once; the tests point the URLs at their own server.</summary>
    public class KDConfiguration
    {
        public static KDConfiguration Current { get; } = new KDConfiguration();

        public bool DisableJobProcess { get; set; } = Flag("DisableJobProcess");
        public string HttpServerScheme { get; set; } = Text("HttpServerScheme");
        public string HttpServerCerpd { get; set; } = Text("HttpServerCerpd");
        public int FileConvertServiceJobPort { get; set; } = Number("FileConvertServiceJobPort");
        public int FileConvertServiceJobListenCount { get; set; } = Number("FileConvertServiceJobListenCount");
        public string ManagementSiteUrl { get; set; } = Text("ManagementSiteUrl");
        public string ComputeSiteUrl { get; set; } = Text("ComputeSiteUrl");
        public string FlowStorageUsedUrl { get; set; } = Text("FlowStorageUsedUrl");
        public bool IsEnableFlowStorageControl { get; set; } = Flag("IsEnableFlowStorageControl");
        public bool EnableFlowStorageJob { get; set; } = Flag("EnableFlowStorageJob");
        public bool EnableNLPJob { get; set; } = Flag("EnableNLPJob");
        public int LogFileKeepDays { get; set; } = Number("LogFileKeepDays");

        private static string Text(string key) => ConfigurationManager.AppSettings[key] ?? "";

        private static bool Flag(string key) => bool.TryParse(Text(key), out bool value) && value;

        private static int Number(string key) => int.TryParse(Text(key), out int value) ? value : 0;
    }
}
