using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Kingdee.BOS;
using StubServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The stand-in server, hosted here on a free loopback port, and the settings pointed at it.</summary>
    internal static class Platform
    {
        public static readonly StandInServer Server = Start();

        private static StandInServer Start()
        {
            StandInServer server = new StandInServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "platform.json"));
            string url = $"http://127.0.0.1:{FreePort()}/";
            server.Start(url);
            KDConfiguration.Current.ManagementSiteUrl = KDConfiguration.Current.ComputeSiteUrl = KDConfiguration.Current.FlowStorageUsedUrl = url;
            KDConfiguration.Current.FileConvertServiceJobPort = FreePort();
            return server;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Waits up to the given seconds for the condition.</summary>
        public static bool Within(int seconds, Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public static string[] LinesWith(string text)
        {
            lock (Server.Data)
            {
                return Server.Lines.Where(line => line.Contains(text)).ToArray();
            }
        }
    }
}
