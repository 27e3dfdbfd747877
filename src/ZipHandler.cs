/*
 * Serves files through the base stream handler, labelled with the zip content type.
 */
namespace Kingdee.BOS.Schedule.Core
{
    public class ZipHandler : StreamHandlerBase
    {
        protected override string GetContentType()
        {
            return "application/x-zip-compressed";
        }
    }
}
