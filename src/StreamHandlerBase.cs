/*
 * Serves files from the application base directory, and from its parent when a file is not found
 * there, streaming them in 1 MB chunks. Subclasses supply the content type. HEAD requests get
 * headers and the length but no body, and a file that is missing or outside both directories gets
 * a 404 with an empty body.
 */
using System;
using System.Net;
using System.IO;

namespace Kingdee.BOS.Schedule.Core
{
    public class StreamHandlerBase : HttpHandlerBase
    {
        public override bool IsReusable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Has no default, so every subclass must override it; it is called only when a file was
        /// found.
        /// </summary>
        protected virtual string GetContentType()
        {
            throw new NotImplementedException("请设置ContentType");
        }

        protected virtual void OnAddHeader(HttpListenerContext ctx)
        {
            // Last-Modified and Date both use the current time in RFC 1123 format, not the file's
            // timestamp.
            ctx.Response.AddHeader("Last-Modified", DateTime.Now.ToString("r"));
            ctx.Response.AddHeader("Accept-Ranges", "bytes");
            ctx.Response.AddHeader("Date", DateTime.Now.ToString("r"));
            ctx.Response.AddHeader("X-Powered-By", "Jordan Lee");
        }

        protected override void OnProcess(HttpListenerContext ctx)
        {
            string rootDir = AppDomain.CurrentDomain.BaseDirectory;
            // The URL path is unescaped and made relative, for example "/a%20b/c.zip" becomes "a
            // b\c.zip".
            string requestFile = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).Replace("/", "\\").TrimStart('\\');
            FileInfo fi = GetFileInDirectory(rootDir, requestFile);
            if (fi == null || !fi.Exists)
            {
                // 索引的相区别，在父级目录找一下
                fi = GetFileInDirectory(new DirectoryInfo(rootDir).Parent.FullName, requestFile);
            }
            if (fi != null && fi.Exists)
            {
                long doneSize = 0;
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = GetContentType();
                OnAddHeader(ctx);
                ctx.Response.ContentLength64 = fi.Length;
                // HEAD requests stop after the headers, although Content-Length still reports the
                // file size.
                if (!ctx.Request.HttpMethod.Equals("head", StringComparison.CurrentCultureIgnoreCase))
                {
                    // FileShare.ReadWrite lets the file be read while another process holds it
                    // open for writing.
                    using (BinaryReader br = new BinaryReader(File.Open(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        // 1M缓冲
                        byte[] buff = new byte[1048576];
                        int i = 0;
                        // Each pass writes only the bytes actually read, so the last partial chunk
                        // is not padded.
                        while ((i = br.Read(buff, 0, buff.Length)) > 0)
                        {
                            ctx.Response.OutputStream.Write(buff, 0, i);
                            doneSize += i;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("head");
                }
            }
            else
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentLength64 = 0;
            }
        }

        private static FileInfo GetFileInDirectory(string baseDir, string requestFile)
        {
            // The root is normalized and given a trailing separator so the prefix test below
            // cannot match a sibling directory such as "app2" for "app".
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            FileInfo fi = new FileInfo(Path.Combine(root, requestFile));
            // Paths that resolve outside the root, such as "..\x" or a rooted request that
            // Path.Combine keeps as-is, return null and are treated as not found.
            return fi.FullName.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? fi : null;
        }
    }
}
