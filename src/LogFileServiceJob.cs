/*
 * Deletes old log output in one pass per start: StartTask launches a background thread that
 * computes a cutoff of now minus the configured keep days, then removes the subdirectories and
 * files directly under App_Data\WSPLog, beside the base directory, whose last write time is before
 * that cutoff. Failures on single entries are logged and skipped; the pass does not repeat.
 */
using Kingdee.BOS.Log;
using System;
using System.IO;
using System.Threading;

namespace Kingdee.BOS.Schedule.Core
{
    internal class LogFileServiceJob
    {
        public static readonly LogFileServiceJob Instance = new LogFileServiceJob();

        /// <summary>
        /// Private, so the static Instance is the only object.
        /// </summary>
        private LogFileServiceJob() { }

        public void StartTask()
        {
            try
            {
                
                Logger.Info("LogFileServiceJob", "LogFileServiceJob start ...");
                //启动清空日志文件夹线程
                Thread _jobStartThread = new Thread(new ThreadStart(DoClearLogFileFolder))
                {
                    IsBackground = true
                };
                _jobStartThread.Start();
                
            }
            catch (Exception ex)
            {
                string innerMessage = $"{ex.Message}{Environment.NewLine}{ex.StackTrace}";
                Logger.Error("LogFileServiceJob start error", innerMessage, ex);
            }
            finally
            {
                // Logs the end as soon as the thread starts, not when the cleanup finishes.
                Logger.Info("LogFileServiceJob", "LogFileServiceJob end ...");
            }
        }

        private void DoClearLogFileFolder()
        {
            //读取配置的保留天数
            int days = KDConfiguration.Current.LogFileKeepDays;

            //找到log根目录
            string strDir = AppDomain.CurrentDomain.BaseDirectory;
            DirectoryInfo strDirInfo = new DirectoryInfo(strDir);
            // With the base directory at a drive root there is no parent, so the pass stops.
            if (strDirInfo.Parent == null)
                return;
            string LogDir = Path.Combine(strDirInfo.Parent.FullName, "App_Data\\WSPLog");
            if (!Directory.Exists(LogDir))
            {
                Logger.Info("LogFileServiceJob", " the 'WSPLog' directory does not exist ...");
                return;
            }

            string[] strDirs = Directory.GetDirectories(LogDir);//log目录下的子目录
            string[] strFiles = Directory.GetFiles(LogDir);//log根目录下直接输出的log文件
            // With LogFileKeepDays = 7 the cutoff is exactly seven days before this moment, time
            // of day included; a value of 0 puts it at now, so everything written earlier
            // qualifies.
            DateTime cleanTime = DateTime.Now.AddDays(-days);
            //清除子目录
            ClearFolder(strDirs, cleanTime);
            //清除log文件
            ClearFiles(strFiles, cleanTime);
        }

        /// <summary>
        /// 清除文件夹
        /// </summary>
        private void ClearFolder(string[] strDirs, DateTime cleanTime)
        {
            if (strDirs == null || strDirs.Length == 0)
                return;
            foreach (string strPath in strDirs)
            {
                // Skips entries removed since the listing was taken.
                if (!Directory.Exists(strPath))
                    continue;

                DirectoryInfo folderInfo = new DirectoryInfo(strPath);
                if (folderInfo.LastWriteTime < cleanTime)
                {
                    try
                    {
                        // Recursive delete; any exception is logged and the loop moves on to the
                        // next folder.
                        Directory.Delete(strPath, true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("LogFileServiceJob ClearFolder error", ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>
        /// 清除文件
        /// </summary>
        private void ClearFiles(string[] strFiles, DateTime cleanTime)
        {
            if (strFiles == null || strFiles.Length == 0)
                return;
            foreach (string strPath in strFiles)
            {
                if (!File.Exists(strPath))
                    continue;

                FileInfo fileInfo = new FileInfo(strPath);
                if (fileInfo.LastWriteTime < cleanTime)
                {
                    try
                    {
                        // A file still held open by a writer may fail here; the error is logged
                        // and the remaining files are still checked.
                        File.Delete(strPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("LogFileServiceJob ClearFile error", ex.Message, ex);
                    }
                }
            }
        }
    }
}
