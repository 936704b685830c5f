using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

// The tests share environment variables, settings and ZalraRia's static state.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs stubs/device_standin.py on a reply file in a temporary folder and stops it by its
    /// process id.
    /// </summary>
    sealed class DeviceStandIn : IDisposable
    {
        readonly Process _process;
        public string Folder { get; }
        public string Link { get; }
        public string ReplyFile { get; }

        public DeviceStandIn(string mode, string replies, int reportLength = 65, string link = null)
        {
            // A fresh folder per instance keeps the reply files and links of separate tests apart.
            Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Link = link ?? Path.Combine(Folder, "device");
            ReplyFile = Path.Combine(Folder, "replies.txt");
            // In ISO-8859-1 each character below 256 becomes exactly one byte in the file.
            File.WriteAllText(ReplyFile, replies, System.Text.Encoding.GetEncoding("iso-8859-1"));
            _process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Repo("stubs/device_standin.py")}\" {mode} \"{Link}\" \"{ReplyFile}\" {reportLength}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The constructor waits up to 100 × 50 ms = 5 s for the script to create the link.
            // After that it returns whether or not the link exists.
            for (var i = 0; i < 100 && !File.Exists(Link); i++)
                Thread.Sleep(50);
        }

        /// <summary>
        /// Repo walks up from the test assembly's folder to the first folder that holds
        /// stubs/device_standin.py.
        /// </summary>
        public static string Repo(string path)
        {
            var dir = Path.GetDirectoryName(typeof(DeviceStandIn).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "stubs", "device_standin.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, path);
        }

        public void Dispose()
        {
            // The script is ended with kill and given up to 5 s to exit before its folder is
            // deleted.
            Process.Start("kill", _process.Id.ToString()).WaitForExit();
            _process.WaitForExit(5000);
            Directory.Delete(Folder, true);
        }
    }
}
