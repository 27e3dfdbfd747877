/*
 * Holds the asynchronous-job log settings as a configuration element exposed through ILogConfig.
 * Each property is a typed view over the element's attribute bag, so a value set in the
 * configuration file wins and an omitted attribute falls back to its declared default.
 */
using System;
using System.Configuration;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.Schedule.Core
{
    /// <summary>
    /// 异步作业日志
    /// </summary>
    [Serializable]
    public class AsyncConfiguration : ConfigurationElement, ILogConfig
    {
        /// <summary>
        /// 此后端日志配置要作用的日志来源标识
        /// </summary>
        [ConfigurationProperty("Source", DefaultValue = "AsyncJob")]
        public string Source
        {
            // The stored object is cast back to string; when no attribute is set, the base indexer
            // yields the declared default "AsyncJob".
            get { return (string)base["Source"]; }
            set { base["Source"] = value; }
        }

        /// <summary>
        /// 用于在更新配置节点内容时，创建后端处理类的实例（后端要参考的实现类完整路径信息，包含命名空间）。
        /// 该属性如果为空白字符串则表示使用默认值，该默认值为理服务器来构造
        /// </summary>
        [ConfigurationProperty("ImplementClass", DefaultValue = null)]
        public string ImplementClass
        {
            get { return (string)base["ImplementClass"]; }
            set { base["ImplementClass"] = value; }
        }

        /// <summary>
        /// 记录等级
        /// </summary>
        [ConfigurationProperty("LogLevel", DefaultValue = LogLevel.Info)]
        public LogLevel LogLevel
        {
            get { return (LogLevel)base["LogLevel"]; }
            set { base["LogLevel"] = value; }
        }
    }
}
