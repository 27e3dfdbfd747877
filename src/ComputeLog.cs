/*
 * Supplies fixed log settings for the computing service through ILogConfig: nothing is read from
 * configuration, so source "Computing", level Info and an empty implementation class are the same
 * on every read.
 */
using Kingdee.BOS.Log;

namespace Kingdee.BOS.Schedule.Core
{
    /// <summary>
    /// 计算服务日志
    /// </summary>
    public class ComputeLog : ILogConfig
    {
        /// <summary>
        /// 用于在更新配置节点内容时，创建后端处理类的实例（后端要参考的实现类完整路径信息，包含命名空间）。
        /// 该属性如果为空白字符串则表示使用默认值，该默认值为理服务器来构造
        /// </summary>
        public string ImplementClass
        {
            get
            {
                // There is no setter, so neither configuration nor callers can change this value.
                return "";
            }
        }

        /// <summary>
        /// 记录等级
        /// </summary>
        public LogLevel LogLevel
        {
            get
            {
                return LogLevel.Info;
            }
        }

        /// <summary>
        /// 此后端日志配置要作用的日志来源标识
        /// </summary>
        public string Source
        {
            get
            {
                return "Computing";
            }
        }
    }
}
