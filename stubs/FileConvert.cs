// Stand-in for the platform's file service and its Microsoft Office converters: the converter hands
// on to LibreOffice (Debian's soffice) run headless.
using System;
using System.Diagnostics;
using System.IO;
using Kingdee.BOS.FileServer.Core.Object.Enum;

namespace Kingdee.BOS.FileServer.Core
{
    public class FileServiceResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.FileServer.Core.Object.Enum
{
    public enum DocumentType { Unknown, Word, Excel, PowerPoint, Text, Picture }
}

namespace Kingdee.BOS.FileServer.Core.Utils
{
    public static class DocumentTypeHelper
    {
        public static DocumentType GetDocumentType(string extension)
        {
            switch (extension.TrimStart('.').ToLowerInvariant())
            {
                case "doc": case "docx": case "rtf": case "odt": return DocumentType.Word;
                case "xls": case "xlsx": case "csv": case "ods": return DocumentType.Excel;
                case "ppt": case "pptx": case "odp": return DocumentType.PowerPoint;
                case "txt": return DocumentType.Text;
                case "png": case "jpg": case "jpeg": case "bmp": case "gif": case "tif": case "tiff": return DocumentType.Picture;
                default: return DocumentType.Unknown;
            }
        }
    }
}

namespace Kingdee.BOS.FileConvert.Core
{
    public interface IFileConverter
    {
        bool TryConvert(string sourceFilePath, string targetFilePath, out string message);
    }

    public static class DocumentConvertHelper
    {
        public static IFileConverter GetDocumentConverter(DocumentType type) => IsDocument(type) ? new SofficeConverter() : null;

        public static IFileConverter GetDocumentConverterForTxt(DocumentType type) => IsDocument(type) ? new SofficeConverter() : null;

        public static IFileConverter GetPictureConverter(DocumentType type) => type == DocumentType.Picture ? new SofficeConverter() : null;

        private static bool IsDocument(DocumentType type) => type != DocumentType.Unknown && type != DocumentType.Picture;
    }

    /// <summary>Converts to the target's extension with soffice in a folder of its own, then moves the file to the target.</summary>
    internal class SofficeConverter : IFileConverter
    {
        public bool TryConvert(string sourceFilePath, string targetFilePath, out string message)
        {
            string work = Path.Combine(Path.GetTempPath(), "soffice-" + Guid.NewGuid().ToString("N"));
            string outDir = Path.Combine(work, "out");
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("soffice",
                    $"\"-env:UserInstallation=file://{work}/profile\" --headless --convert-to {Path.GetExtension(targetFilePath).TrimStart('.')} --outdir \"{outDir}\" \"{sourceFilePath}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process process = Process.Start(info))
                {
                    message = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                }
                string produced = Path.Combine(outDir, Path.GetFileNameWithoutExtension(sourceFilePath) + Path.GetExtension(targetFilePath));
                if (!File.Exists(produced))
                {
                    return false;
                }
                File.Delete(targetFilePath);
                File.Move(produced, targetFilePath);
                return true;
            }
            finally
            {
                if (Directory.Exists(work))
                {
                    Directory.Delete(work, true);
                }
            }
        }
    }
}
