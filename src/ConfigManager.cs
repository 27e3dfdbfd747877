/*
 * Reads the ScheduleServiceConfiguration section once in static initializers, which run in textual
 * order, then builds the back-job logger from its BackJobCfg and turns its Items into provider
 * objects or names. Without that section GetSection gives null and the BackLog initializer throws,
 * so the first use of ConfigManager fails with TypeInitializationException.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.Schedule.Core
{
    /// <summary>
    /// 执行计划配置管理
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// 程序配置文件中的ScheduleServiceConfiguration配置节
        /// </summary>
        public static ScheduleServiceConfiguration Configuration { get; } = (ScheduleServiceConfiguration)ConfigurationManager.GetSection("ScheduleServiceConfiguration");

        /// <summary>
        /// 后台作业日志
        /// </summary>
        public static ConfigLogger BackLog { get; } = new ConfigLogger(Configuration.BackJobCfg);

        /// <summary>
        /// 按配置顺序创建每个执行计划提供者
        /// </summary>
        public static ICollection<IScheduleBusinessService> GetScheduleListProvider()
        {
            // Every call builds a fresh instance per item, and one bad item fails the whole list:
            // an unresolvable Provider type name, a type without a public parameterless
            // constructor, or one that does not implement IScheduleBusinessService throws.
            return Configuration.Items.Cast<ItemElement>()
                .Select(item => (IScheduleBusinessService)Activator.CreateInstance(Type.GetType(item.Provider, true)))
                .ToList();
        }

        /// <summary>
        /// 按配置顺序返回执行计划提供者的名称
        /// </summary>
        public static List<string> GetScheduleListProviders()
        {
            // Walks the same Items collection as GetScheduleListProvider, so the two lists match
            // index by index.
            return Configuration.Items.Cast<ItemElement>().Select(item => item.Schedule).ToList();
        }
    }
}
