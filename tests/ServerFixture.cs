using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDFSignCSCL.Tests
{
    /// <summary>
    /// Запускает заглушку GFI-сервера (stubs/GfiServer, собранную командой из README) по адресу ServerUrl программы
    /// </summary>
    public class ServerFixture : IDisposable
    {
        private readonly Process server;

        public ServerFixture()
        {
            // Reading the exe's own config keeps the server and the program on one address. The
            // value has "version" appended directly, so it must end with a slash.
            string url = ConfigurationManager.OpenExeConfiguration(Runner.Exe).AppSettings.Settings["ServerUrl"].Value;
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder to the first ancestor that contains a stubs
            // folder.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string bin = Path.Combine(root, "stubs", "GfiServer", "bin", "Debug", "net10.0");
            server = Process.Start(new ProcessStartInfo("dotnet", "GfiServer.dll --urls " + url) { WorkingDirectory = bin, UseShellExecute = false });
            // Polls the version endpoint every 500 ms. The filter catches WebException only while
            // i is below 60, so failures 0 to 59 wait about 30 s in all, and the 61st failure
            // escapes and fails the fixture.
            for (int i = 0; ; i++)
            {
                try
                {
                    new WebClient().DownloadString(url + "version");
                    return;
                }
                catch (WebException) when (i < 60)
                {
                    Thread.Sleep(500);
                }
            }
        }

        public void Dispose()
        {
            // Waiting for exit after the kill lets the next class start its own server once the
            // port is free.
            server.Kill();
            server.WaitForExit();
        }
    }
}
