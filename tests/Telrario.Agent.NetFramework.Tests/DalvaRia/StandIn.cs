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
            string root = RepositoryRoot();
            string dll = Directory.GetFiles(Path.Combine(root, "stubs", "TeamServer", "bin"), "TeamServer.StandIn.dll", SearchOption.AllDirectories).First();
            File.WriteAllText(_settings, File.ReadAllText(Path.Combine(root, "stubs", "TeamServer", "settings.json")).Replace("\"archivedApplications\": []", "\"archivedApplications\": [\"archived\"]"));
            // Port 0: the stand-in binds a free port itself and prints it ("TeamServer stand-in on http://127.0.0.1:N, ..."),
            // so stand-ins started side by side by parallel tests never race for one port.
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port 0 --messages \"{Messages}\" --settings \"{_settings}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string line = _process.StandardOutput.ReadLine() ?? "";
            Port = int.Parse(line.Split(',')[0].Split(':').Last());
            _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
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
    }
}
