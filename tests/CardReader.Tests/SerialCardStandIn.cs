using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace CardReader.Tests
{
    /// <summary>
    /// Runs the serial card-reader stand-in (stubs/SerialCardReader) with one card on a
    /// pseudo-terminal linked at <see cref="Port"/>; the arguments after the port are the
    /// stand-in's options (--type, --uid, --blank, --layout, --field ...). Dispose stops it.
    /// </summary>
    internal sealed class SerialCardStandIn : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public string Port { get; }

        private SerialCardStandIn(string[] arguments)
        {
            Port = Path.Combine(Path.GetTempPath(), "cardreader-port-" + Guid.NewGuid().ToString("N"));
            string testbin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(testbin));
            string folder = Path.GetFullPath(Path.Combine(testbin, "..", "..", "..", "..", "..", "stubs", "SerialCardReader", "bin", configuration, "net10.0"));
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add("SerialCardReader.dll");
            start.ArgumentList.Add(Port);
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            // the stand-in names its card once the port link is there
            string banner;
            if (!_lines.TryTake(out banner, 10000) || !File.Exists(Port))
            {
                Dispose();
                throw new InvalidOperationException("The serial card-reader stand-in did not start.");
            }
        }

        public static SerialCardStandIn Start(params string[] arguments)
        {
            return new SerialCardStandIn(arguments);
        }

        /// <summary>
        /// Sends a command line ("out", "in", "uid HEX") and waits until the stand-in took it.
        /// </summary>
        public void Send(string command)
        {
            Answer(command);
        }

        /// <summary>
        /// The card's memory as the stand-in holds it: "segment &lt;stamp&gt;: &lt;data&gt;" or
        /// "block nn: &lt;data&gt;" lines, bytes as hex separated by spaces.
        /// </summary>
        public string Dump()
        {
            return Answer("dump");
        }

        private string Answer(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
            StringBuilder text = new StringBuilder();
            string line;
            string done = "ok " + command.Split(' ').First();
            while (_lines.TryTake(out line, 5000) && line != done)
            {
                text.AppendLine(line);
            }
            return text.ToString();
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
            _process.Dispose();
            File.Delete(Port);
        }
    }
}
