/*
 * Runs a TCP service on the loopback address that converts files on request. StartTask binds and
 * listens on the configured port, then a separate thread accepts connections one at a time; each
 * carries a UTF-8 JSON request with a conversion type and source and target paths, which Convert
 * turns into a FileServiceResult that is sent back as JSON. Dispose sets the stop flag and closes
 * the listening socket, which ends the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Kingdee.BOS.FileConvert.Core;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.FileServer.Core.Object.Enum;
using Kingdee.BOS.FileServer.Core.Utils;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Schedule.Core
{
    public class FileConvertServiceJob : IDisposable
    {
        /// <summary>
        /// 单例
        /// </summary>
        public static readonly FileConvertServiceJob Instance = new FileConvertServiceJob();
        /// <summary>
        /// Checked at the top of each accept iteration; StartTask resets it to false so a stopped
        /// instance can listen again.
        /// </summary>
        private bool _isStop = false;
        private Socket _socket = null;

        /// <summary>
        /// 启动作业
        /// </summary>
        public void StartTask()
        {
            try
            {
                JobLog("FileConvertServiceJob start Job.");
                this._isStop = false;
                FileConvertListen();
            }
            catch (Exception ex)
            {
                JobLog("FileConvertServiceJob error.", ex);
            }
        }

        /// <summary>
        /// 结束作业
        /// </summary>
        public void StopTask()
        {
            Instance.Dispose();
        }

        public void Dispose()
        {
            this._isStop = true;
            // Closing the listening socket makes a blocked Accept throw; that exception is logged
            // and the next iteration sees the flag and returns. The socket is null if listening
            // never started.
            this._socket?.Close();
        }

        private void FileConvertListen()
        {
            // Set up the TCP listener.
            this._socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var ip = IPAddress.Loopback;
            var ipEndPoint = new IPEndPoint(ip, KDConfiguration.Current.FileConvertServiceJobPort);
            this._socket.Bind(ipEndPoint);
            // Start listening...
            this._socket.Listen(KDConfiguration.Current.FileConvertServiceJobListenCount);
            //监听客户端子线程
            Thread threadListen = new Thread(ListenClientConnect);
            // Not a background thread, so it keeps the process alive until the stop flag ends the
            // loop.
            threadListen.Start();
        }

        private void ListenClientConnect()
        {
            while (true)
            {
                if (_isStop)
                {
                    return;
                }

                Socket socketSend = null;
                try
                {
                    //存储客户端Socket
                    socketSend = this._socket.Accept();

                    // The whole request must arrive in one Receive of at most 10240 bytes;
                    // recvLength bounds the decode so unused buffer bytes are ignored.
                    byte[] recvBytes = new byte[1024 * 10];
                    int recvLength = socketSend.Receive(recvBytes);
                    string param = Encoding.UTF8.GetString(recvBytes, 0, recvLength);
                    int convertType;
                    string sourceFilePath;
                    string targetFilePath;
                    try
                    {
                        var json = JSONObject.Parse(param);
                        // convertType is read through its string form, so both "4" and 4 in the
                        // JSON parse; a non-numeric value throws here.
                        convertType = int.Parse(ObjectUtils.GetString(json["convertType"]));
                        sourceFilePath = ObjectUtils.GetString(json["sourceFilePath"]);
                        targetFilePath = ObjectUtils.GetString(json["targetFilePath"]);
                    }
                    catch (Exception ex)
                    {
                        // Wraps any parse failure with the raw request text; the outer catch logs
                        // it and no reply is sent.
                        throw new KDException("ListenClientConnect", string.Format(ResManager.LoadKDString("参数传递有误，param:{0}", "00215223030036044", SubSystemType.WPF), param), ex);
                    }
                    var ret = Convert(convertType, sourceFilePath, targetFilePath);
                    var sendContent = Kingdee.BOS.Util.JsonUtil.Serialize(ret, true);
                    // The serialized result is the only reply; it is sent before the finally block
                    // shuts the connection down.
                    socketSend.Send(Encoding.UTF8.GetBytes(sendContent));
                }
                catch (Exception ex)
                {
                    JobLog("FileConvertServiceJob.ListenClientConnect error.", ex);
                }
                finally
                {
                    // Runs after success or failure, so each accepted connection is closed before
                    // the next Accept; Shutdown is called only while still connected.
                    if (socketSend != null)
                    {
                        if (socketSend.Connected)
                        {
                            socketSend.Shutdown(SocketShutdown.Both);
                        }
                        socketSend.Close();
                    }
                }
            }
        }
        /// <summary>
        /// 转换
        /// </summary>
        /// <param name="convertType">转换类型 0线型</param>
        /// <param name="sourceFilePath"></param>
        /// <param name="targetFilePath"></param>
        /// <returns></returns>
        public FileServiceResult Convert(int convertType, string sourceFilePath, string targetFilePath)
        {
            // Starts as success; only a missing converter or a failed TryConvert changes it.
            FileServiceResult result = new FileServiceResult();
            result.Success = true;
            var extension = Path.GetExtension(sourceFilePath);
            // Only the source path's extension decides the document type; the target path is
            // passed through unchanged.
            DocumentType documentType = DocumentTypeHelper.GetDocumentType(extension);
            IFileConverter converter;
            string message;
            // Types 0, 1 and 4 use different helper methods; any other value, such as 2, falls
            // back to the same converter as 1.
            switch(convertType)
            {
                case 0:
                    converter = DocumentConvertHelper.GetDocumentConverter(documentType);
                    break;
                case 1:
                    converter = DocumentConvertHelper.GetDocumentConverterForTxt(documentType);
                    break;
                case 4:
                    converter = DocumentConvertHelper.GetPictureConverter(documentType);
                    break;
                default:
                    converter = DocumentConvertHelper.GetDocumentConverterForTxt(documentType);
                    break;
            }
            // A null converter returns at once with the Office/DCOM message, and TryConvert is
            // never called.
            if (converter == null)
            {
                result.Success = false;
                result.Message = ResManager.LoadKDString("获取PDF转换器失败，请检查服务器是否安装有正版 Microsoft Office 办公软件并正确配置DCOM。", "00215223030039713", SubSystemType.WPF);
                return result;
            }

            if (!converter.TryConvert(sourceFilePath, targetFilePath, out message))
            {
                result.Success = false;
                result.Message = string.Format(ResManager.LoadKDString("PDF转换器转换失败，{0}", "0025332030034919", SubSystemType.WPF), message);
            }
            return result;
        }
        /// <summary>
        /// Builds one Info entry under source "FileConvertServiceJob": each string argument becomes
        /// a line ending in ';', each exception adds its message and stack trace, and other
        /// argument types are ignored, so errors are logged at Info level too.
        /// </summary>
        private void JobLog(params object[] args)
        {
            StringBuilder str = new StringBuilder();
            foreach (object p in args)
            {
                if (p is string)
                {
                    str.AppendLine(ObjectUtils.GetString(p) + ";");
                }
                if (p is Exception)
                {
                    str.AppendLine((p as Exception).Message);
                    str.AppendLine((p as Exception).StackTrace);
                }
            }
            Logger.Info("FileConvertServiceJob", str.ToString());
        }
    }
}
