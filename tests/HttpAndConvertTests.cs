/*
 * Drives the file-conversion HTTP host and the TCP conversion job from outside, over HttpClient
 * and raw sockets, and checks both their answers and the files they write. The static fields start
 * one host for the whole class: StartHost takes the configured port, starts HttpHost and polls
 * until the port accepts a connection, and Client is then bound to that port. Conversions use
 * small text files in the temp folder and expect PDF output beside them. The archive tests write
 * into the program folder, which the host serves from. The TCP test changes the configured port
 * only while FileConvertServiceJob starts, so the job listens on a free port of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Schedule.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class HttpAndConvertTests
    {
        /// <summary>
        /// Files written here are fetched back by bare name in the archive test.
        /// </summary>
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Static initialisers run in text order, so Port is set and the host is started before
        /// Client reads Port below.
        /// </summary>
        private static readonly int Port = StartHost();
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };

        private static int StartHost()
        {
            int port = Platform.Server == null ? 0 : KDConfiguration.Current.FileConvertServiceJobPort;
            HttpHost.Start();
            // The result of the poll is not used. If the host never listens, the port is still
            // returned and the tests fail at their first request.
            Platform.Within(10, () =>
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            return port;
        }

        private static string TextFile(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), name + ".txt");
            File.WriteAllText(path, "Back end conversion test");
            return path;
        }

        private static string Answer(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        [Fact]
        public void ConvertKcapiByGetAndByPostFormWritesTheTarget()
        {
            string source = TextFile("http-convert");
            // ChangeExtension replaces .txt, giving http-convert.get.pdf beside the source, so
            // each route writes its own target.
            string byGet = Path.ChangeExtension(source, ".get.pdf");
            string byPost = Path.ChangeExtension(source, ".post.pdf");

            // Paths are escaped by hand for the query string. The form below passes them raw
            // because FormUrlEncodedContent encodes them itself.
            string got = Answer(Client.GetAsync($"Convert.kcapi?convertType=0&sourceFilePath={Uri.EscapeDataString(source)}&targetFilePath={Uri.EscapeDataString(byGet)}").Result);
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["convertType"] = "0", ["sourceFilePath"] = source, ["targetFilePath"] = byPost });
            string posted = Answer(Client.PostAsync("Convert.kcapi", form).Result);

            // This is an exact string match, so any extra field in a successful answer fails the
            // test.
            Assert.Equal("{\"Success\":true}", got);
            Assert.Equal("{\"Success\":true}", posted);
            Assert.StartsWith("%PDF", File.ReadAllText(byGet));
            Assert.StartsWith("%PDF", File.ReadAllText(byPost));
        }

        [Fact]
        public void AMissingParameterAnswersCode2AndAnUnknownPath404()
        {
            // sourceFilePath is left out. The answer is still JSON carrying Code 2 and a message,
            // not an HTTP error status.
            JObject answer = JObject.Parse(Answer(Client.GetAsync("Convert.kcapi?convertType=0&targetFilePath=/tmp/x.pdf").Result));

            Assert.Equal(2, (int)answer["Code"]);
            Assert.False(string.IsNullOrEmpty((string)answer["Message"]));
            Assert.Equal(HttpStatusCode.NotFound, Client.GetAsync("nothing.html").Result.StatusCode);
        }

        [Fact]
        public void AFailingConversionAnswersCode2AndAPostWithoutContentTypeIsReadAsAForm()
        {
            string source = TextFile("http-missing-folder");
            // The folder is never created, so the conversion fails at the target and the message
            // must name that folder.
            string target = Path.Combine(Path.GetTempPath(), "no-such-folder", "x.pdf");
            JObject failed = JObject.Parse(Answer(Client.GetAsync($"Convert.kcapi?convertType=0&sourceFilePath={Uri.EscapeDataString(source)}&targetFilePath={Uri.EscapeDataString(target)}").Result));
            // ByteArrayContent sets no Content-Type header, so the host has to read the bare body
            // as form fields. The .xyz source then gets the converter-lookup failure message.
            ByteArrayContent form = new ByteArrayContent(Encoding.UTF8.GetBytes("convertType=0&sourceFilePath=/tmp/x.xyz&targetFilePath=/tmp/x.pdf"));
            JObject posted = JObject.Parse(Answer(Client.PostAsync("Convert.kcapi", form).Result));

            Assert.Equal(2, (int)failed["Code"]);
            Assert.Contains("no-such-folder", (string)failed["Message"]);
            Assert.False((bool)posted["Success"]);
            Assert.Contains("获取PDF转换器失败", (string)posted["Message"]);
        }

        [Fact]
        public void TheHostsCertificateIsNotMadeATrustedRoot()
        {
            X509Certificate2 cert;
            // Loads the certificate that the host assembly embeds, so it can be looked up by
            // thumbprint in the machine's stores.
            using (Stream stream = typeof(HttpHost).Assembly.GetManifestResourceStream("Kingdee.BOS.Schedule.Core.WinServiceCert.p12"))
            {
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                cert = new X509Certificate2(bytes, "");
            }
            // Searches one LocalMachine store opened read-only. Because validOnly is false, the
            // certificate is counted even if its chain would not verify.
            Func<StoreName, bool> holds = name =>
            {
                X509Store store = new X509Store(name, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    return store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0;
                }
                finally
                {
                    store.Close();
                }
            };

            // The host may add the certificate after start-up, so its presence in My is polled.
            // The Root store must never hold it.
            Assert.True(Platform.Within(10, () => holds(StoreName.My)));
            Assert.False(holds(StoreName.Root));
        }

        [Fact]
        public void ArchivesBesideTheProgramComeBackWhole()
        {
            // These are 3000 bytes of i*7 wrapped to a byte (i = 37 gives 259, stored as 3), so a
            // dropped or reordered chunk changes the content.
            byte[] content = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            foreach (string name in new[] { "archive.zip", "archive.rar" })
            {
                File.WriteAllBytes(Path.Combine(Folder, name), content);
                HttpResponseMessage response = Client.GetAsync(name).Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("application/x-zip-compressed", response.Content.Headers.ContentType.MediaType);
                Assert.Equal(content, response.Content.ReadAsByteArrayAsync().Result);
            }
            // HEAD must report the full length of 3000 and still send no body.
            HttpResponseMessage head = Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, "archive.zip")).Result;
            Assert.Equal(content.Length, head.Content.Headers.ContentLength);
            Assert.Empty(head.Content.ReadAsByteArrayAsync().Result);
            Assert.Equal(HttpStatusCode.NotFound, Client.GetAsync("missing.zip").Result.StatusCode);
        }

        [Fact]
        public void APathThatClimbsOutOfTheFolderIsNotServed()
        {
            // The file sits two levels above the program folder and can be reached only by a path
            // with .. segments.
            string outside = Path.Combine(Path.GetFullPath(Path.Combine(Folder, "..", "..")), "outside.zip");
            File.WriteAllText(outside, "not to be served");
            // A raw socket is used because HttpClient would resolve the /../ segments before
            // sending, and the host would never see them.
            using (TcpClient client = new TcpClient("127.0.0.1", Port))
            {
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes("GET /../../outside.zip HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n");
                stream.Write(request, 0, request.Length);
                string status = new StreamReader(stream).ReadLine();
                // Only the status line is read. Any answer except 200 passes, including 400 or
                // 404.
                Assert.DoesNotContain("200", status);
            }
        }

        /// <summary>
        /// Speaks the job's own protocol: one JSON object written as UTF-8, then the reply read
        /// until the job closes the connection. A job that keeps the socket open makes this call
        /// hang.
        /// </summary>
        private static JObject SendOverTcp(int port, string source, string target)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.UTF8.GetBytes(new JObject { ["convertType"] = 0, ["sourceFilePath"] = source, ["targetFilePath"] = target }.ToString());
                stream.Write(request, 0, request.Length);
                return JObject.Parse(new StreamReader(stream, Encoding.UTF8).ReadToEnd());
            }
        }

        [Fact]
        public void FileConvertServiceJobAnswersATcpRequestWithItsResult()
        {
            // StartTask must read the port while it is switched. Restoring it straight after keeps
            // the host's port for the other tests.
            int port = Platform.FreePort();
            int hostPort = KDConfiguration.Current.FileConvertServiceJobPort;
            KDConfiguration.Current.FileConvertServiceJobPort = port;
            FileConvertServiceJob.Instance.StartTask();
            KDConfiguration.Current.FileConvertServiceJobPort = hostPort;
            string source = TextFile("tcp-convert");
            string target = Path.ChangeExtension(source, ".pdf");

            JObject converted = SendOverTcp(port, source, target);
            // The same name with an .xyz extension, which the job refuses with Success false and
            // the converter-lookup message.
            JObject refused = SendOverTcp(port, Path.ChangeExtension(source, ".xyz"), target + ".pdf");
            FileConvertServiceJob.Instance.StopTask();

            // After StopTask the port must refuse connections, which shows the listener was
            // closed.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port).Close());
            Assert.True((bool)converted["Success"]);
            Assert.StartsWith("%PDF", File.ReadAllText(target));
            Assert.False((bool)refused["Success"]);
            Assert.Contains("获取PDF转换器失败", (string)refused["Message"]);
        }
    }
}
