/*
 * Maps the ScheduleServiceConfiguration section of the configuration file onto typed properties, a
 * BackJobCfg element and an Items collection keyed by each item's Schedule value. ConfigManager
 * reads both properties.
 */
using System.Configuration;

namespace Kingdee.BOS.Schedule.Core
{
    /// <summary>
    /// 执行计划服务配置节
    /// </summary>
    public class ScheduleServiceConfiguration : ConfigurationSection
    {
        /// <summary>
        /// 后台作业配置
        /// </summary>
        [ConfigurationProperty("BackJobCfg")]
        public BackJobConfiguration BackJobCfg
        {
            get { return (BackJobConfiguration)base["BackJobCfg"]; }
        }

        /// <summary>
        /// 执行计划提供者列表，以Schedule为键
        /// </summary>
        [ConfigurationProperty("Items")]
        public ItemElementCollection Items
        {
            // When the section has no Items element, the configuration system supplies an empty
            // collection rather than null, so ConfigManager's lists come out empty.
            get { return (ItemElementCollection)base["Items"]; }
        }
    }

    public class ItemElementCollection : ElementCollection<ItemElement>
    {
        protected override string ElementName
        {
            get { return "item"; }
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Schedule is each item's identity in the collection, so two items with the same
            // Schedule value cannot both be kept.
            return ((ItemElement)element).Schedule;
        }
    }
}
