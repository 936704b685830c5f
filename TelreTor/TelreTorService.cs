/*
 * A Windows service that keeps the ZalraRia program up to date. A timer fires 15 seconds after
 * OnStart and then every 24 hours. Each run reads the installed executable's file version,
 * compares it with the first line of a text file fetched over HTTP and, when the web version is
 * higher, runs DownloadUpdates and then UpdateService. DownloadUpdates records the temp paths in
 * downloadDirectory, zipTemp and _tempFolder, which UpdateService later reads, so the two must run
 * in that order. Temp leftovers are swept before and after each run, and errors go to the event
 * log.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Timers;

namespace TelreTor
{
    public class TelreTorService : ServiceBase
    {
        private static string _tempFolder = "";
        public static bool ShutDown = false;
        /// <summary>
        /// Placeholder only: Timer_Elapsed overwrites it with the installed file's version before
        /// any comparison.
        /// </summary>
        private static string zalraRiaVersion = "1.31";
        public static bool FirstTime = true;
        public static bool CommunicatingWithWfc = false;

        private System.ComponentModel.IContainer components;

        //Settings Directory
        public string zalraRiaDirectory = "..\\ZalraRia";
        /// <summary>
        /// The defaults on these lines are replaced in OnStart by the app settings of the same
        /// names; a missing setting key yields null.
        /// </summary>
        public string zalraRiaVersionUrl = "http://download.updates.example/connectversion.txt";
        public string zalraRiaZipFileUrl = "http://http://download.updates.example/files/";
        public string zalraRiaZipFilename = "PulseConnect.zip";
        public string zalraRiaAssembly = "..\\ZalraRia\\ZalraRia.exe";
        public string downloadDirectory = String.Empty;
        string zipTemp = "";
        /// <summary>
        /// Matched as a substring against lowercased temp paths in DeleteAllTemps, so any temp file
        /// or folder whose path contains "connect" is removed.
        /// </summary>
        string deleationKeyWord = "connect";

        /// <summary>
        /// Constructed with a 24-hour interval, but OnStart shortens the first wait to 15 seconds
        /// and Timer_Elapsed restores 24 hours after each run.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer(1000 * 60 * 60 * 24);//24 hours
        private static TelreTorService _service;

        static void Main(string[] args)
        {


            _service = new TelreTorService();
            if (args != null)
            {
                foreach (string a in args)
                {
                    var key = a.Substring(0, 2).ToUpper();
                }

            }




            // When run from a console there is no service control manager, so OnStart is called
            // directly and the main thread sleeps forever to keep the timer's thread pool work
            // alive.
            if (Environment.UserInteractive)
            {
                _service.OnStart(args);
                Console.WriteLine("Starting interactive _service...");
                while (true)
                {
                    Thread.Sleep(100000);
                }
            }

            ServiceBase.Run(_service);
        }
        public TelreTorService()
        {
            InitializeComponent();
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);

        }

        /// <summary>
        /// Finds the system temp folder and removes leftovers from earlier updates, swallowing
        /// every error so a sweep never stops an update check.
        /// </summary>
        private void DeleteAllTemps()
        {

            try
            {
                // A fresh unique directory is made only to learn the temp folder's path. For
                // "C:\Temp\tmp1A2B.tmp", the last segment "tmp1A2B.tmp" is split off and
                // "\tmp1A2B.tmp" is removed, giving "C:\Temp".
                var tempDirectory = GetTemporaryDirectory();
                Directory.Delete(tempDirectory);
                string[] directoryInfo = tempDirectory.Split(new char[] { '\\' });
                tempDirectory = tempDirectory.Replace(String.Format("\\{0}", directoryInfo[directoryInfo.Length - 1]), "");
                var tempFiles = Directory.GetFiles(tempDirectory).ToList();

                tempFiles.ForEach(f =>
               {
                  
                   if (f.ToLower().Contains(deleationKeyWord))
                   {
                       File.Delete(f);
                   }
                   // DownloadUpdates joins the zip name straight onto the temp directory path
                   // without a separator, producing files like "tmp1A2B.tmpPulseConnect.zip".
                   // Stripping the zip name gives back "tmp1A2B.tmp", the folder it was made
                   // beside.
                   if (Directory.Exists(f.Replace(this.zalraRiaZipFilename, "")))
                   {
                       Directory.Delete(f.Replace(this.zalraRiaZipFilename, ""), true);
                   }
               });



                var tempFolders = Directory.GetDirectories(tempDirectory).ToList();
                // Each folder is handled in its own try, so one locked folder does not stop the
                // rest from being checked.
                tempFolders.ForEach(d =>
                {
                    try
                    {
                        if (d.ToLower().Contains(deleationKeyWord))
                            {
                                Directory.Delete(d, true);
                            }
                        
                        else
                        {
                            var folderFiles = Directory.GetFiles(d).ToList();
                            folderFiles.ForEach(f =>
                            {
                            
                                // A folder whose own name lacks the keyword is still deleted whole
                                // if any file directly inside it has the keyword in its path. The
                                // Exists check stops a second delete after the first match has
                                // removed it.
                                if (f.ToLower().Contains(deleationKeyWord) && Directory.Exists(d))
                                {
                                    Directory.Delete(d, true);
                                }

                            });
                        }
                    }
                    catch { }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stopping the timer first keeps a slow download or service restart from overlapping with
        /// the next tick. The timer is restarted at the end whether the run succeeded or failed.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {

            timer.Stop();
            try
            {
                DeleteAllTemps();
                FileVersionInfo fileVersionInfo;

                try
                {
                    fileVersionInfo = FileVersionInfo.GetVersionInfo(zalraRiaAssembly);
                }
                catch
                {
                    zalraRiaDirectory = zalraRiaDirectory.Replace(" (x86)", "");
                    zalraRiaAssembly = zalraRiaAssembly.Replace(" (x86)", "");
                    fileVersionInfo = FileVersionInfo.GetVersionInfo(zalraRiaAssembly);
                }



                zalraRiaVersion = fileVersionInfo.FileVersion;
                if (NewVersionAvailable())
                {
                    DownloadUpdates();
                    UpdateService();
                }
                DeleteAllTemps();

            }
            catch (Exception ex)
            {
                try
                {
                    EventLog.WriteEntry("ZalraRia Updater", string.Format("{0} \n {1}", ex.Message, ex.StackTrace), EventLogEntryType.Error);
                }
                catch
                { }

            }
            timer.Interval = 1000 * 60 * 60 * 24;
            timer.Start();
        }

        /// <summary>
        /// Loads the paths and URLs from app settings, then schedules the first check 15 seconds
        /// after start.
        /// </summary>
        protected override void OnStart(string[] args)
        {

          
            this.zalraRiaDirectory = ConfigurationManager.AppSettings["zalraRiaDirectory"];
            this.zalraRiaVersionUrl = ConfigurationManager.AppSettings["zalraRiaVersionUrl"];
            this.zalraRiaZipFileUrl = ConfigurationManager.AppSettings["zalraRiaZipFileUrl"];
            this.zalraRiaZipFilename = ConfigurationManager.AppSettings["zalraRiaZipFilename"];
            this.zalraRiaAssembly = ConfigurationManager.AppSettings["zalraRiaAssembly"];
            timer.Interval = 15000;
            timer.Start();
        }

        protected override void OnStop()
        {
            timer.Stop();
        }

        private void CheckUpdates()
        {
            FirstTime = false;
        }

        public bool NewVersionAvailable()
        {
            var url = zalraRiaVersionUrl;
            try
            {
                if (FindWebFile(url))
                {
                    var newVersionResponse = GetFileViaHttp(url);
                    // Only the first non-empty CRLF-separated line is used as the version; a
                    // malformed value throws and ends up in the catch.
                    string[] response = Encoding.UTF8.GetString(newVersionResponse).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    var webVersion = new Version(response[0]);
                    var thisVersion = new Version(zalraRiaVersion);
                    return webVersion.CompareTo(thisVersion) > 0;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("ZalraRia Updater", string.Format("{0} \n {1}", ex.Message, ex.StackTrace), EventLogEntryType.Error);
                return false;
            }

        }

        /// <summary>
        /// Probes the URL up to three times, 10 seconds each and 5 seconds apart, and rethrows the
        /// third failure. A response without a positive Content-Length counts as absent.
        /// </summary>
        public bool FindWebFile(string url)
        {
            int tries = 0;
            while (tries < 3)
            {
                try
                {
                    var request = (HttpWebRequest)HttpWebRequest.Create(url);
                    request.Timeout = 10000;
                    var response = (HttpWebResponse)request.GetResponse();
                    response.Close();
                    // ContentLength is read from the response headers, so it stays available after
                    // Close; a missing header reads as -1.
                    if (response.ContentLength <= 0)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }

                }
                catch (Exception e)
                {
                    if (tries == 2)
                    {
                        throw e;
                    }
                    tries++;
                    Thread.Sleep(5000);
                }

            }
            return false;
        }
        /// <summary>
        /// Uses WebDownload so the 15-second timeout applies to the request itself.
        /// </summary>
        public byte[] GetFileViaHttp(string url)
        {

            using (var client = new WebDownload())
            {
                client.Timeout = 15000;
                return client.DownloadData(url);
            }
        }

        /// <summary>
        /// The zip URL is plain concatenation of the setting and the filename, so the setting must
        /// end with "/". The zip and the extracted "ZalraRia.tmp" folder sit beside the unique temp
        /// directory rather than inside it. Deleting _tempFolder afterwards therefore leaves them
        /// in place, and downloadDirectory points at the extracted files for UpdateService.
        /// </summary>
        public void DownloadUpdates()
        {
            var uri = zalraRiaZipFileUrl;
            var filename = zalraRiaZipFilename;
            string url = null;
            var client = new WebClient();
            url = uri + filename;
            _tempFolder = GetTemporaryDirectory();
            zipTemp = _tempFolder + filename;
            client.DownloadFile(url, _tempFolder + filename);
            ZipFile.ExtractToDirectory(_tempFolder + filename, _tempFolder + "ZalraRia.tmp");
            downloadDirectory = _tempFolder + "ZalraRia.tmp";
            try
            {
                Directory.Delete(_tempFolder, true);
            }
            catch
            { }

        }

        /// <summary>
        /// GetTempFileName creates a uniquely named empty file. Deleting it and creating a
        /// directory with the same name gives a unique directory. As a side effect,
        /// downloadDirectory is set to this path until DownloadUpdates replaces it.
        /// </summary>
        public string GetTemporaryDirectory()
        {

            string tempDirectory = Path.GetTempFileName();
            downloadDirectory = tempDirectory;
            File.Delete(tempDirectory);
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }

        /// <summary>
        /// Stops the ZalraRia service, copies the extracted files over its directory and starts the
        /// service again. Copy and cleanup failures are logged, and the service is still started.
        /// </summary>
        public void UpdateService()
        {
            var zalraRiaService = new ServiceController("ZalraRia");
            List<string> loggedInAdmins = new List<string>();
            bool isAdmin = false;

            try
            {
                try {
                    if (zalraRiaService.Status == ServiceControllerStatus.Running)
                    {
                        // Monitor processes are matched by the executable name in the "monitor"
                        // app setting. Their owners are looked up through WMI so that
                        // administrator-owned instances can be ended before files are replaced.
                        var monitorProcesses = Process.GetProcessesByName(ConfigurationManager.AppSettings["monitor"]).ToList();

                        monitorProcesses.ForEach(p =>
                        {
                            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + p.Id);

                            foreach (ManagementObject oReturn in searcher.Get())
                            {
                                string[] o = new String[] { string.Empty, string.Empty };

                                if (Convert.ToInt32(oReturn.InvokeMethod("GetOwner", o)) == 0)// it is zero when there was no error
                                {

                                    var username = o[1] + "\\"+ o[0];
                                    var up = UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Domain, o[1]), username);
                                    var user = new WindowsPrincipal(new WindowsIdentity(up.UserPrincipalName));
                                    try
                                    {


                                        // IsInRole(int) checks relative IDs. If any of these role
                                        // checks throws, the catch logs it and retries with only
                                        // the built-in Administrators check.
                                        if (user.IsInRole(WindowsBuiltInRole.Administrator) ||
                                            user.IsInRole(500) ||
                                            user.IsInRole(512)
                                            )
                                        {
                                            isAdmin = true;
                                        
                                            p.Kill();
                                            // Each killed owner is remembered so the finally block
                                            // can relaunch the monitor for them.
                                            loggedInAdmins.Add(username);

                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        EventLog.WriteEntry("ZalraRia Updater", string.Format("{0} \n {1}", e.Message, e.StackTrace), EventLogEntryType.Error);
                                        if (user.IsInRole(WindowsBuiltInRole.Administrator))
                                        {
                                            isAdmin = true;
                                            p.Kill();
                                            loggedInAdmins.Add(username);
                                        }

                                    }


                                }
                            }
                        });

                        zalraRiaService.Stop();
                        zalraRiaService.Refresh();
                    }
                } catch(Exception ex)
                {
                    EventLog.WriteEntry("ZalraRia Updater", string.Format("{0} \n {1}", ex.Message, ex.StackTrace), EventLogEntryType.Error);
                    zalraRiaService.Stop();
                    zalraRiaService.Refresh();
                }

     

                bool done = false;
                var i = 0;
                // Allows up to six attempts, each after a 5-second pause, giving the stopped
                // service time to release its files. A failure partway restarts the whole copy.
                // Only top-level files are copied, and existing ones are overwritten.
                while (!done && i <= 5)
                {
                    try
                    {
                        Thread.Sleep(5000);
                        var files = Directory.GetFiles(downloadDirectory).ToList();
                        files.ForEach(f =>
                        {
                            string[] fileInfo = f.Split(new char[] { '\\' });
                            File.Copy(f, string.Format("{0}\\{1}", zalraRiaDirectory, fileInfo[fileInfo.Length - 1]), true);
                        });
                        done = true;
                    }
                    catch (Exception ex)
                    {
                        i++;
                        EventLog.WriteEntry("ZalraRia Updater", string.Format("{0} \n {1}", ex.Message, ex.StackTrace), EventLogEntryType.Error);
                    }
                }

                try
                {
                    // zipTemp is the zip beside the temp directory, as noted in DownloadUpdates.
                    Directory.Delete(downloadDirectory, true);
                    File.Delete(zipTemp);
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("ZalraRia Updater", string.Format("{0} \n {1}", ex.Message, ex.StackTrace), EventLogEntryType.Error);

                }
                // Started unconditionally, so a service that was stopped before the update ends up
                // running.
                zalraRiaService.Start();
                zalraRiaService.Refresh();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("ZalraRia Updater", string.Format("{0} \n {1}", ex.Message, ex.StackTrace), EventLogEntryType.Error);
            }
            finally
            {
                zalraRiaService.Close();

                try
                {
                    if (isAdmin)
                    {
                        var monitorAssembly = ConfigurationManager.AppSettings["monitorAssembly"];
                        var monitorDirectory = ConfigurationManager.AppSettings["monitorDirectory"];
                        // When the ZalraRia assembly path has no "(x86)", the monitor paths are
                        // adjusted the same way so both point into the same program folder.
                        if (!zalraRiaAssembly.Contains("(x86)"))
                        {
                            monitorAssembly = monitorAssembly.Replace(" (x86)", "");
                            monitorDirectory = monitorDirectory.Replace(" (x86)", "");
                        }
                    
                  
                        loggedInAdmins.ForEach(u =>
                        {
                      
                            ProcessStartInfo i = new ProcessStartInfo();
                            i.FileName = monitorAssembly;
                            i.WorkingDirectory = monitorDirectory;
                            i.WindowStyle = ProcessWindowStyle.Normal;
                            i.UserName = u;
                            i.UseShellExecute = false;
                            Process.Start(i);

                        });

                    }
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("ZalraRia Updater", string.Format("{0} \n {1}", ex.Message, ex.StackTrace), EventLogEntryType.Error);

                }
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }
    /// <summary>
    /// Entry point that only runs the service under the service control manager, without the
    /// interactive console path.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new TelreTorService());
        }


    }
    /// <summary>
    /// WebClient whose timeout is applied to each request it creates; the parameterless constructor
    /// uses 60000 ms.
    /// </summary>
    public class WebDownload : WebClient
    {

        public int Timeout { get; set; }

        public WebDownload() : this(60000) { }

        public WebDownload(int timeout)
        {
            this.Timeout = timeout;
        }
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            // base.GetWebRequest may return null, so the timeout is set only on a real request.
            if (request != null)
            {
                request.Timeout = this.Timeout;
            }
            return request;
        }
    }
}
