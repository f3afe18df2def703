using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace SmartSuite.Tests
{
    /// <summary>A program of stubs/ (as built beside the tests) run under mono on a free 127.0.0.1 port; ended when disposed.</summary>
    public sealed class StandIn : IDisposable
    {
        public readonly int Port = FreePort();
        readonly Process process;
        /// <summary>The build configuration, as in tests/bin/&lt;Configuration&gt;/net48.</summary>
        public static readonly string Config = Path.GetFileName(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..")));

        public StandIn(string exe, string args, IDictionary<string, string> environment = null, string workingDirectory = null)
        {
            // tests/bin/<Configuration>/net48 -> stubs/<exe>/bin/<Configuration>/net48 (the original folder: xunit runs a shadow copy)
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(DatabaseFixture.Root, "stubs", exe, "bin", Config, "net48", exe + ".exe") + "\" " + Port + " " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            if (workingDirectory != null) psi.WorkingDirectory = workingDirectory;
            if (environment != null)
                foreach (var v in environment) psi.EnvironmentVariables[v.Key] = v.Value;
            process = Process.Start(psi);
            process.StandardOutput.ReadLine(); // "... listening on ..."
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>A value of HKLM\SOFTWARE\SeltaLia\SmartServices\, put back (or removed) when disposed.</summary>
    public sealed class Setting : IDisposable
    {
        readonly string name; readonly object old;
        static RegistryKey Key() => Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SeltaLia\SmartServices\");
        public Setting(string n, object v) { name = n; using (var k = Key()) { old = k.GetValue(n); k.SetValue(n, v); } }
        public void Dispose() { using (var k = Key()) if (old == null) k.DeleteValue(name, false); else k.SetValue(name, old); }
    }
}
