/*
 * Runs the web site as a child process for xUnit tests, and shares one running instance across the
 * "Site" collection. The constructor copies the sample data into a new temporary directory, picks
 * free ports and launches start.sh with them in its environment. It then blocks until the login
 * page answers. Tests change the copied files through WriteData and ReadData, and Dispose stops
 * the process and deletes the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace WLEWebApp.Tests
{
    // Starts the site with the README's start command on a copy of the engine stand-in's sample data
    public sealed class SiteFixture : IDisposable
    {
        /// <summary>
        /// Walks up from the test binaries' directory to the first ancestor that holds start.sh.
        /// The sample data path is also built from it.
        /// </summary>
        public static readonly string Root = FindRoot();

        private readonly Process m_Process;

        public string DataDir { get; }
        public string BaseUrl { get; }

        public SiteFixture()
        {
            // A fresh name on each run, so test writes never touch the checked-in sample files.
            DataDir = Path.Combine(Path.GetTempPath(), "wle-data-" + Guid.NewGuid().ToString("N"));
            CopyDirectory(Path.Combine(Root, "stubs", "WLEReport", "data"), DataDir);
            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            ProcessStartInfo info = new ProcessStartInfo("bash", Path.Combine(Root, "start.sh"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.Environment["WLE_PORT"] = port.ToString();
            info.Environment["WLE_FASTCGI_PORT"] = FreePort().ToString();
            info.Environment["WLE_DATA"] = DataDir;
            // a server culture that writes decimal commas
            info.Environment["LANG"] = "fr_FR.UTF-8";
            m_Process = Process.Start(info);
            // Output is redirected, so it must be read. These empty handlers and the asynchronous
            // readers drain both pipes so the child never stalls on a full buffer.
            m_Process.OutputDataReceived += (s, e) => { };
            m_Process.ErrorDataReceived += (s, e) => { };
            m_Process.BeginOutputReadLine();
            m_Process.BeginErrorReadLine();
            WaitUntilServing();
        }

        public void Dispose()
        {
            // Sends SIGTERM through the kill command, then waits up to 20 seconds before deleting
            // the data copy.
            Process.Start("kill", "-TERM " + m_Process.Id).WaitForExit();
            m_Process.WaitForExit(20000);
            Directory.Delete(DataDir, true);
        }

        public void WriteData(string relativePath, string text)
        {
            File.WriteAllText(Path.Combine(DataDir, relativePath), text);
        }

        public string ReadData(string relativePath)
        {
            return File.ReadAllText(Path.Combine(DataDir, relativePath));
        }

        private void WaitUntilServing()
        {
            using HttpClient client = new HttpClient(new HttpClientHandler() { AllowAutoRedirect = false });
            // 120 tries, 500 ms apart, give the site about a minute. A refused connection surfaces
            // from .Result as AggregateException and is retried.
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    if (client.GetAsync(BaseUrl + "login.aspx").Result.StatusCode == HttpStatusCode.OK)
                        return;
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("the site did not start");
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port. The listener stops at once so
            // the site can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start.sh")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    /// <summary>
    /// xUnit creates one SiteFixture for every test class in this collection and disposes it after
    /// the last one.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
