using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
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
            // As the program does at start, before a request decodes a URL: on Mono, System.Web's
            // decoder puts its own configuration system in place, which lacks the program's section.
            RuntimeHelpers.RunClassConstructor(typeof(Kingdee.BOS.Schedule.Core.ConfigManager).TypeHandle);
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

        /// <summary>Calls a member the job keeps to itself, as the job's own code does.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            MethodInfo info = null;
            for (Type type = target.GetType(); info == null; type = type.BaseType)
            {
                info = type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
            }
            try
            {
                return info.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);

        public static string[] LinesWith(string text)
        {
            lock (Server.Data)
            {
                return Server.Lines.Where(line => line.Contains(text)).ToArray();
            }
        }
    }
}
