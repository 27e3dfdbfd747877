/*
 * Checks that LogFileServiceJob, once started, deletes a file and a folder backdated 30 days in
 * the WSPLog folder under the program folder's parent, and keeps a file written today.
 */
using System;
using System.IO;
using Kingdee.BOS.Schedule.Core;
using Xunit;

namespace Tests
{
    public class LogFileServiceJobTests
    {
        [Fact]
        public void ClearsWhatIsOlderThanTheKeptDaysUnderTheParentsWspLog()
        {
            // TrimEnd drops the trailing '/', so GetParent returns the folder above the program
            // folder rather than the program folder itself.
            string logDir = Path.Combine(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).FullName, "App_Data", "WSPLog");
            string oldFolder = Path.Combine(logDir, "2026-old");
            string oldFile = Path.Combine(logDir, "old.log");
            string newFile = Path.Combine(logDir, "today.log");
            Directory.CreateDirectory(oldFolder);
            File.WriteAllText(oldFile, "old");
            File.WriteAllText(newFile, "today");
            Directory.SetLastWriteTime(oldFolder, DateTime.Now.AddDays(-30));
            File.SetLastWriteTime(oldFile, DateTime.Now.AddDays(-30));

            LogFileServiceJob.Instance.StartTask();

            Assert.True(Platform.Within(10, () => !File.Exists(oldFile) && !Directory.Exists(oldFolder)));
            Assert.True(File.Exists(newFile));
        }
    }
}
