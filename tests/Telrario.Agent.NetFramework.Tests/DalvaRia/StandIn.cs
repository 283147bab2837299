using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Telrario.Agent.NetFramework.Tests.DalvaRia
{
    /// <summary>
    /// The TeamServer stand-in (stubs/TeamServer, built with the solution) run as its own process on
    /// a free port; it answers 409 to an application named "archived".
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly string _settings = Path.Combine(Path.GetTempPath(), "dalvaria-ts-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly Process _process;

        internal StandIn()
        {
            Messages = Path.Combine(Path.GetTempPath(), "dalvaria-ts-" + Guid.NewGuid().ToString("N"));
            Port = FreePort();
            string root = RepositoryRoot();
            string dll = Directory.GetFiles(Path.Combine(root, "stubs", "TeamServer", "bin"), "TeamServer.StandIn.dll", SearchOption.AllDirectories).First();
            File.WriteAllText(_settings, File.ReadAllText(Path.Combine(root, "stubs", "TeamServer", "settings.json")).Replace("\"archivedApplications\": []", "\"archivedApplications\": [\"archived\"]"));
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port} --messages \"{Messages}\" --settings \"{_settings}\"") { UseShellExecute = false });
            for (int i = 0; i < 100 && !Listening(); i++)
            {
                Thread.Sleep(200);
            }
        }

        internal int Port { get; }

        internal string Url => $"http://127.0.0.1:{Port}";

        internal string Messages { get; }

        internal string[] Received => Directory.GetFiles(Messages).OrderBy(f => f).Select(File.ReadAllText).ToArray();

        /// <summary>Waits up to 30 s for a received message that matches.</summary>
        internal bool WaitFor(Func<string, bool> match)
        {
            for (int i = 0; i < 150; i++)
            {
                if (Received.Any(match))
                {
                    return true;
                }
                Thread.Sleep(200);
            }
            return false;
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static string RepositoryRoot()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Security.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            return root;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Messages, true);
            File.Delete(_settings);
        }

        private bool Listening()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
