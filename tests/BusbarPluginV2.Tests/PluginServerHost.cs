using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Services;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// The plug-in stand-in server (stubs/PluginServer) for the whole test run: a free loopback port is chosen
    /// and the add-in's URL settings (BUSBAR_* environment variables) point at it before any add-in type reads
    /// them, so no test reaches another host. The server starts on first use, over a copy of its data folder.
    /// </summary>
    public static class PluginServerHost
    {
        private static readonly Lazy<PluginServer.Server> _server = new Lazy<PluginServer.Server>(() =>
        {
            string data = Path.Combine(Path.GetTempPath(), "busbar-server-" + Guid.NewGuid().ToString("N"));
            CopyFolder(Path.Combine(AppContext.BaseDirectory, "PluginServerData"), data);
            return PluginServer.Server.Start(Port, data);
        });

        public static int Port { get; private set; }
        public static PluginServer.Server Server => _server.Value;

        [ModuleInitializer]
        internal static void PointSettingsAtServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            foreach (var setting in PluginServer.Server.SettingsFor("http://127.0.0.1:" + Port))
                Environment.SetEnvironmentVariable(setting.Key, setting.Value);
        }

        /// <summary>Server running and the start-up load done, as App.OnStartup leaves it.</summary>
        public static PluginServer.Server Loaded()
        {
            var server = Server;
            if (RevitContext.Revit_Version == null) RevitContext.Revit_Version = "2021";
            if (!PluginDataStore.IsDataLoaded) new ApiService().LoadAllDataToMemoryAsync().GetAwaiter().GetResult();
            return server;
        }

        /// <summary>The shipped data loaded again, over lists a test may have replaced in the store.</summary>
        public static PluginServer.Server Shipped()
        {
            PluginDataStore.IsDataLoaded = false;
            return Loaded();
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }

    [CollectionDefinition("PluginServer", DisableParallelization = true)]
    public class PluginServerCollection { }
}
