/*
 * Console entry point that keeps the job process alive between JobProcessHelper.Start and Stop by
 * blocking the main thread on standard input.
 */
using System;

namespace Kingdee.BOS.Schedule.Core
{
    internal class Program
    {
        /// <summary>
        /// 启动任务，回车或输入结束时停止
        /// </summary>
        private static void Main()
        {
            JobProcessHelper.Start();
            // With standard input closed or redirected from an empty source, this returns null at
            // once, so Stop follows Start immediately.
            Console.ReadLine();
            JobProcessHelper.Stop();
        }
    }
}
