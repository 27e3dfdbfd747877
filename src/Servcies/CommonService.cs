/*
 * Answers .kcapi calls that carry no service name by handing file conversion to
 * FileConvertServiceJob.Instance.
 */
using Kingdee.BOS.FileServer.Core;

namespace Kingdee.BOS.Schedule.Core.Servcies
{
    /// <summary>
    /// 无服务名的.kcapi请求：/Method.kcapi
    /// </summary>
    public class CommonService
    {
        private readonly Context _ctx;

        public CommonService(Context ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// 文件转换，参数同FileConvertServiceJob的TCP请求
        /// </summary>
        public FileServiceResult Convert(int convertType, string sourceFilePath, string targetFilePath)
        {
            // The result, and any exception, come straight from FileConvertServiceJob. Nothing is
            // checked or caught here.
            return FileConvertServiceJob.Instance.Convert(convertType, sourceFilePath, targetFilePath);
        }
    }
}
