/*
 * Starts the site once for the Site collection, waits until the page answers, and stops it on
 * disposal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace JSCustomPaging.Tests
{
    /// <summary>
    /// Runs ./start.sh as a user does (stand-in database, fastcgi-mono-server4, nginx) until the page
    /// answers, and stops it with SIGTERM.
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        public const string PageUrl = "http://127.0.0.1:8080/JSGrid.aspx";
        private readonly Process site;

        public SiteFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up parent directories from the test output folder until start.sh is found.
            while (!File.Exists(Path.Combine(root, "start.sh")))
                root = Path.GetDirectoryName(root);
            site = Process.Start(new ProcessStartInfo(Path.Combine(root, "start.sh")) { UseShellExecute = false });
            // Polls once a second, and after 120 attempts or once the process exits the
            // WebException escapes and the fixture fails.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    new WebClient().DownloadString(PageUrl);
                    return;
                }
                catch (WebException) when (attempt < 120 && !site.HasExited)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        public void Dispose()
        {
            // Sends SIGTERM through kill, then waits up to 30 seconds for start.sh to exit.
            Process.Start("kill", "-TERM " + site.Id).WaitForExit();
            site.WaitForExit(30000);
        }
    }

    /// <summary>
    /// xUnit gives all classes marked Collection("Site") one shared SiteFixture and runs them one
    /// at a time.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<SiteFixture> { }
}
