using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Common;
using Microsoft.Win32;
using TDCSLib;

namespace TDCS.Tests
{
    /// <summary>
    /// The server stand-in on a free loopback port, named by the TDCS registry settings (PrimaryTargetServer, UseSSL false).
    /// </summary>
    public sealed class TdServerOnLoopback : IDisposable
    {
        private readonly TdServer.StandInServer _server;
        private readonly object _primaryTargetServer = Setting(Consts.ValueNamePrimaryTargetServer);
        private readonly object _useSsl = Setting(Consts.ValueNameUseSsl);

        public TdServerOnLoopback()
        {
            var port = FreePort();
            Server = "127.0.0.1:" + port;
            _server = new TdServer.StandInServer(port);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNamePrimaryTargetServer, Server, RegistryValueKind.String);
            CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNameUseSsl, "False", RegistryValueKind.String);
        }

        public string Server { get; }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _server.Dispose();
            Restore(Consts.ValueNamePrimaryTargetServer, _primaryTargetServer);
            Restore(Consts.ValueNameUseSsl, _useSsl);
        }

        private static object Setting(string name) => CommonUtils.GetRegistryValue(Consts.RegSubKeyTdCs, name, null);

        private static void Restore(string name, object value)
        {
            if (value == null)
            {
                CommonUtils.DeleteRegistryValue(Consts.RegSubKeyTdCs, name);
            }
            else
            {
                CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, name, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Runs FCTool.exe as TDCSLib does, in the output folder; returns its exit code and what it printed.
        /// </summary>
        public static (int ExitCode, string Output) RunFcTool(string arguments)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FCTool.exe"), arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
