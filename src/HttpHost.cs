using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using Kingdee.BOS.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using System.Runtime.InteropServices;

namespace Kingdee.BOS.Schedule.Core
{
    public class HttpHost
    {

        internal static void Start()
        {

            Console.WriteLine("HttpHost Start");
            Logger.Info(SubSystemType.SYSTEM.ToString(), "HttpHost Start");
            try
            {
                Action actWaitForRequest = () => WaitForRequest();
                // This try covers only the scheduling of the delegate. Exceptions thrown later
                // inside WaitForRequest, such as the listener failing to start, are not seen here
                // and are never rethrown, since EndInvoke is not called.
                actWaitForRequest.BeginInvoke(null, null);
            }
            catch (Exception exp)
            {
                Logger.Error(SubSystemType.SYSTEM.ToString(), "HttpHost Start Error", exp);
                throw;
            }
        }

        internal static void Stop()
        {
            try
            {
                // Does nothing to the listener if WaitForRequest hasn't created it yet. After
                // Stop, a pending GetContext throws and is logged, then the accept loop sees
                // IsListening false and breaks.
                if (listener!=null)
                {
                    listener.Stop();
                    listener.Close();
                }
               
                Console.WriteLine("HttpHost Stopped");
                Logger.Info(SubSystemType.SYSTEM.ToString(), "HttpHost Stopped");
            }
            catch (Exception exp)
            {
                Logger.Error(SubSystemType.SYSTEM.ToString(), "HttpHost Stopped Error", exp);
                throw;
            }

        }

        /// <summary>
        /// Created by WaitForRequest and shared with Stop; it is null until the accept thread has
        /// run.
        /// </summary>
        private static HttpListener listener;

        private static void WaitForRequest()
        {
            string scheme = KDConfiguration.Current.HttpServerScheme;
            int port = KDConfiguration.Current.FileConvertServiceJobPort;
            string[] prefixes = new string[] { string.Format("{0}://localhost:{1}/", scheme, port), string.Format("{0}://127.0.0.1:{1}/", scheme, port) };

            listener = new HttpListener();
            foreach (string prefix in prefixes)
            {
                listener.Prefixes.Add(prefix);
            }
            listener.Start();


            //添加cert
            string certName = "Kingdee.BOS.Schedule.Core.WinServiceCert.p12";

           string certPwd= ObjectUtils.GetString(EncryptDecryptUtil.Decode(KDConfiguration.Current.HttpServerCerpd));

            X509Store stMy = null;
            X509Store stRoot = null;
            // The certificate is read from a resource embedded in this assembly. MachineKeySet
            // with PersistKeySet keeps its private key in the machine store after this object is
            // gone, so the netsh binding below can use it.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(certName))
            {
                int length = (int)stream.Length;
                byte[] certBytes = new byte[length];
                length = stream.Read(certBytes, 0, length);
                if (certBytes == null)
                {
                    Logger.Info(SubSystemType.SYSTEM.ToString(), "Security certificate does not exist.");
                    return;
                }
                X509Certificate2 cert2 = new X509Certificate2(certBytes, certPwd, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                stMy = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                stMy.Open(OpenFlags.ReadWrite);
                // The certificate is removed and then re-added in the personal store, so a restart
                // does not leave duplicates. Its key ships with the program, so it is only removed
                // from the root store, never trusted there.
                stMy.Remove(cert2);
                stMy.Add(cert2);


                stRoot = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                stRoot.Open(OpenFlags.ReadWrite);
                stRoot.Remove(cert2);
            }
            //获取安装包AssemblyInfo.cs里的APPID
            var result = Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(GuidAttribute));
            // The assembly's GuidAttribute value becomes the appid of the SSL binding. The
            // assembly must carry that attribute, or the cast result is null and reading Value
            // throws.
            string guid = ((GuidAttribute)result).Value;
            //需要绑定的域名和ip
            string domain = "localhost";
            string ip = "0.0.0.0";

            X509Certificate2Collection cers = stMy.Certificates;
            // The SSL binding uses the first personal-store certificate whose subject contains
            // "CN=localhost". If there is none, no binding is made.
            X509Certificate2Collection col = cers.Find(X509FindType.FindBySubjectName, domain, false);
            foreach (X509Certificate2 cer in col)
            {
                if (cer.SubjectName.Name.Contains("CN=" + domain))
                {
                    string hash = cer.Thumbprint;
                    // The old binding on ip:port is deleted first so the add does not fail on an
                    // existing one. With a guid of abc, the appid argument formats as appid={abc},
                    // the tripled braces producing one literal pair.
                    RunProcess(string.Format("netsh http delete sslcert ipport={0}:{1}", ip, port));
                    RunProcess(string.Format("netsh http add sslcert ipport={0}:{1} certhash={2} appid={{{3}}}", ip, port, hash, guid));
                    break;
                }
            }
            
            Logger.Info(SubSystemType.SYSTEM.ToString(), string.Format("WebServer Start Successed with:{0}", string.Join(",", prefixes)));

            while (true)
            {
                try
                {
                    // Exceptions from GetContext are logged and the loop tries again; once Stop
                    // has run, IsListening turns false and the loop breaks.
                    if (listener != null && listener.IsListening)
                    {
                        var ctx = listener.GetContext();
                        // Counter used to label requests in the log; it is incremented only here,
                        // on the accept thread.
                        reqCount++;
                        Action<HttpListenerContext> action = cx =>
                        {
                            try
                            {
                                AcceptRequest(ctx);
                            }
                            catch (Exception exp)
                            {
                                Logger.Error(SubSystemType.SYSTEM.ToString(), "Fail to AcceptRequest", exp);
                            }
                        };
                        // Each request runs on a thread-pool thread, so the loop returns to
                        // GetContext at once. Errors inside the handler are logged by the lambda
                        // and don't reach the loop.
                        action.BeginInvoke(ctx, AcceptRequestCallback, null);
                    }
                    else
                        break;
                }
                catch (Exception exp)
                {
                    Logger.Error(SubSystemType.SYSTEM.ToString(), "Fail to create process task", exp);
                }
            }
        }

        /// <param name="fileName">File Name</param>
        /// <returns>bytes</returns>
        internal static byte[] ReadFile(string fileName)
        {
            // Reads the whole file into an array sized by the file length, using a single Read
            // call.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                int size = (int)fs.Length;
                byte[] pbArr = new byte[size];
                size = fs.Read(pbArr, 0, size);
                return pbArr;
            }
        }

        /// <summary>
        /// Runs a command through cmd.exe by writing it, followed by exit, to standard input. It
        /// then echoes non-empty standard output lines to the console and waits for the shell to
        /// exit. The exit code isn't read, so a failing netsh command doesn't stop the host from
        /// starting.
        /// </summary>
        public static void RunProcess(string command)
        {
            Process process = new Process();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.FileName = "cmd.exe";
            process.Start();
            process.StandardInput.WriteLine(command);
            process.StandardInput.AutoFlush = true;
            process.StandardInput.WriteLine("exit");
            StreamReader sr = process.StandardOutput;
            string strLine = sr.ReadLine();
            while (!sr.EndOfStream)
            {
                if (!string.IsNullOrEmpty(strLine))
                {
                    Console.WriteLine(strLine);
                }
                strLine = sr.ReadLine();
            }
            sr.Close();

            process.WaitForExit();
            process.Close();
        }

        private static long reqCount = 0;

        private static void AcceptRequest(System.Net.HttpListenerContext ctx)
        {


            // These start empty so the catch blocks can log whatever was read before a failure.
            string remoteIp = "";
            string httpMethod = "";
            string absolutePath = "";
            string remoteEndPoint = "";
            string reqSeq = string.Format("[Seq{0}]", reqCount);

            try
            {
                remoteIp = ctx.Request.UserHostAddress;
                httpMethod = ctx.Request.HttpMethod;
                absolutePath = ctx.Request.Url.AbsolutePath;
                remoteEndPoint = ctx.Request.RemoteEndPoint.ToString();

                Logger.Debug(SubSystemType.SYSTEM.ToString(), string.Format("Begin {0} {1} {2} {3} {4} {5} {6} {7} {8}", 
                    reqSeq, 
                    ctx.Request.UserHostAddress, 
                    ctx.Request.HttpMethod, 
                    ctx.Request.Url.AbsolutePath,
                    ctx.Request.RemoteEndPoint.ToString(), 
                    "-1",  //ret code 
                    "", //error msg 
                    "-1", // resPonseSize
                    "-1" //spentTimeSinceStart
                    ));

                HttpHandlerBase handler = HandlerFactory.CreateHandler(ctx);
                if (handler != null)
                {
                    handler.Process(ctx);
                    // The response is closed here after the handler returns. A path no handler
                    // matches gets 404 with an empty body.
                    ctx.Response.Close();
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            }
            catch (System.Net.HttpListenerException HttpListenerExp)
            {
                // A listener error marks the response 501, and only error code 995 is logged, at
                // Debug level; other codes leave no log entry.
                ctx.Response.StatusCode = 501;
                if (HttpListenerExp.ErrorCode == 995)
                {
                    Logger.Debug(SubSystemType.SYSTEM.ToString(), string.Format("{0} {1} {2} {3} {4} {5} {6}", reqSeq, remoteIp, httpMethod, absolutePath, remoteEndPoint, HttpListenerExp.ErrorCode, HttpListenerExp.Message));
                }
            }
            catch (Exception exp)
            {
                // Any other error sets 500, logs the request details with that status and the
                // message, and closes the response.
                ctx.Response.StatusCode = 500;
                Logger.Error(SubSystemType.SYSTEM.ToString(), string.Format("{0} {1} {2} {3} {4} {5} {6}", reqSeq, remoteIp, httpMethod, absolutePath, remoteEndPoint, ctx.Response.StatusCode, exp.Message), exp);
                ctx.Response.Close();
            }
        }


        /// <summary>
        /// Completion callback passed to BeginInvoke for each request. It does nothing, since the
        /// lambda around AcceptRequest already logs errors.
        /// </summary>
        private static void AcceptRequestCallback(IAsyncResult ar)
        {
        }
    }

}
