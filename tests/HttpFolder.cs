using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Serves a temporary folder with `python3 -m http.server` on 127.0.0.1 and stops it by its
    /// process id; Log holds the requests that it logged.
    /// </summary>
    sealed class HttpFolder : IDisposable
    {
        readonly Process _process;
        readonly System.Text.StringBuilder _log = new System.Text.StringBuilder();
        public string Folder { get; }
        public string Url { get; }

        public HttpFolder()
        {
            Folder = Path.Combine(Path.GetTempPath(), "http-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Binding port 0 lets the OS pick a free port. The port is released at once so that
            // python can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _process = Process.Start(new ProcessStartInfo("python3", $"-m http.server --bind 127.0.0.1 {port}")
            {
                UseShellExecute = false,
                WorkingDirectory = Folder,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            // http.server logs its requests on stderr, which is why stderr is the stream collected
            // here.
            _process.ErrorDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.BeginErrorReadLine();
            // The constructor polls up to 100 × 50 ms = 5 s until a connection succeeds, then goes
            // on either way.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public string Log
        {
            // The lock matters because the handler appends on another thread while a test reads
            // Log.
            get { lock (_log) return _log.ToString(); }
        }

        public void Dispose()
        {
            // kill ends the server, which is given up to 5 s to exit before its folder is deleted.
            Process.Start("kill", _process.Id.ToString()).WaitForExit();
            _process.WaitForExit(5000);
            Directory.Delete(Folder, true);
        }
    }
}
