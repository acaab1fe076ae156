using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace BrameTia.Tests
{
    /// <summary>
    /// Starts the built service program, as the README does, in a copy of its output folder with
    /// its own port and configuration.
    /// </summary>
    public sealed class ServiceHost : IDisposable
    {
        private Process Service;
        private StringBuilder Log = new StringBuilder();

        public string Folder { get; private set; }

        public int Port { get; private set; }

        public string Output { get { lock (Log) { return Log.ToString(); } } }

        public ServiceHost(Action<XDocument> configure = null, string folder = null)
        {
            // A given folder is reused as it stands, so a second host can take over the first
            // host's configuration.
            Folder = folder ?? CopyService();
            Port = FreePort();
            string configfile = Path.Combine(Folder, "BrameTiaService.dll.config");
            XDocument config = XDocument.Load(configfile);
            // The configuration must already have an add element with key "serviceport"; First
            // throws otherwise.
            config.Descendants("add").First(e => (string)e.Attribute("key") == "serviceport").SetAttributeValue("value", Port);
            // Runs after the port is set, so a caller can change any setting, the port included.
            configure?.Invoke(config);
            config.Save(configfile);

            ProcessStartInfo start = new ProcessStartInfo("dotnet", "BrameTiaService.dll")
            {
                WorkingDirectory = Folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Service = Process.Start(start);
            // Output and error arrive on separate threads, so both append under the same lock that
            // Output reads with.
            Service.OutputDataReceived += (s, e) => { lock (Log) { Log.AppendLine(e.Data); } };
            Service.ErrorDataReceived += (s, e) => { lock (Log) { Log.AppendLine(e.Data); } };
            Service.BeginOutputReadLine();
            Service.BeginErrorReadLine();
            // Waits up to 300 × 100 ms = 30 s for the ready line. If it never comes, the
            // constructor returns anyway.
            for (int i = 0; i < 300 && !Output.Contains("Waiting4Clients"); i++)
            {
                // An early exit throws with everything the service wrote, so the reason appears in
                // the failure.
                if (Service.HasExited) { throw new InvalidOperationException(Output); }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The output folder of a project in the checkout, built in the tests' configuration.
        /// </summary>
        public static string OutputOf(string project)
        {
            // BaseDirectory ends in a separator. Without trimming, GetDirectoryName would return
            // the net10.0 folder itself instead of the configuration folder.
            string testbin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(testbin));
            // Five levels up lead from net10.0 through configuration, bin, the test project and
            // tests/ to the checkout root.
            return Path.GetFullPath(Path.Combine(testbin, "..", "..", "..", "..", "..", project, "bin", configuration, "net10.0"));
        }

        /// <summary>
        /// Starts a stand-in program of stubs/ and waits until it takes connections on its port.
        /// </summary>
        public static Process StartStandIn(string folder, string name, int port, string arguments = "")
        {
            Process standin = Process.Start(new ProcessStartInfo("dotnet", $"{name}.dll {port} {arguments}") { WorkingDirectory = OutputOf(Path.Combine("stubs", folder)), RedirectStandardOutput = true });
            standin.BeginOutputReadLine();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // A connection that succeeds proves the port is open. Up to 100 × 100 ms = 10
                    // s is allowed.
                    using (new TcpClient("127.0.0.1", port)) { return standin; }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException($"{name} did not start.");
        }

        private static string CopyService()
        {
            string source = OutputOf("Service");
            string target = Path.Combine(Path.GetTempPath(), "brametia-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick. The port is released again before the service binds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public Terminal Connect()
        {
            return new Terminal(Port);
        }

        /// <summary>
        /// Stops the service; the folder stays when the next host takes it over.
        /// </summary>
        public void Stop()
        {
            // Stop can run twice: once by a caller and again from Dispose.
            if (!Service.HasExited)
            {
                Service.Kill();
                Service.WaitForExit();
            }
        }

        public void Dispose()
        {
            Stop();
            // A folder that cannot be deleted stays behind rather than failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A terminal's connection: one JSON line a request, response or event.
    /// </summary>
    public sealed class Terminal : IDisposable
    {
        private TcpClient Client;
        private StreamReader Reader;
        private StreamWriter Writer;

        public Terminal(int port)
        {
            Client = new TcpClient("127.0.0.1", port);
            // A read that waits longer than 60 s throws instead of hanging the test.
            Client.ReceiveTimeout = 60000;
            Reader = new StreamReader(Client.GetStream(), Encoding.UTF8);
            // The encoding writes no byte-order mark and lines end in CRLF, so each request is
            // exactly one JSON line.
            Writer = new StreamWriter(Client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
        }

        public JObject Send(string request, string component, string terminalid, object parameters = null)
        {
            JObject line = new JObject { ["request"] = request, ["component"] = component, ["terminalid"] = terminalid };
            if (parameters != null) { line["parameters"] = JObject.FromObject(parameters); }
            Writer.WriteLine(line.ToString(Formatting.None));
            // Every request is answered by exactly one line. Events in between must be read with
            // ReadLine.
            return ReadLine();
        }

        public JObject ReadLine()
        {
            string line = Reader.ReadLine();
            return line == null ? null : JObject.Parse(line);
        }

        public void Dispose()
        {
            Client.Dispose();
        }
    }
}
