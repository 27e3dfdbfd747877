/*
 * Describes background-job settings as a configuration element: a scheduling interval plus the
 * source, implementation class and level that ILogConfig needs. Every property reads and writes
 * the element's attribute bag, so an attribute left out of the configuration resolves to its
 * declared default.
 */
using System;
using System.Configuration;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.Schedule.Core
{
    /// <summary>
    /// 后台作业配置
    /// </summary>
    [Serializable]
    public class BackJobConfiguration : ConfigurationElement, ILogConfig
    {
        /// <summary>
        /// 分布式作业间隔时间
        /// </summary>
        [ConfigurationProperty("ScheduleInterval", DefaultValue = 1)]
        public int ScheduleInterval
        {
            // Unboxed to int; with no attribute set this yields 1. The unit is not fixed here, so
            // callers decide how to interpret the number.
            get { return (int)base["ScheduleInterval"]; }
            set { base["ScheduleInterval"] = value; }
        }

        /// <summary>
        /// 此后端日志配置要作用的日志来源标识
        /// </summary>
        [ConfigurationProperty("Source", DefaultValue = "BackJob")]
        public string Source
        {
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
        /// 日志记录级别。 
        /// </summary>
        [ConfigurationProperty("LogLevel", DefaultValue = LogLevel.Debug)]
        public LogLevel LogLevel
        {
            // Defaults to Debug, unlike the Info default of the asynchronous-job settings.
            get { return (LogLevel)base["LogLevel"]; }
            set { base["LogLevel"] = value; }
        }
    }
}
