using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stubs;
using TallaLio.Android;
using Xunit;

namespace TallaLio.Android.Tests
{
    /// <summary>
    /// The app as the launcher starts it, against the stub servers, with the settings pointing at
    /// them. One host a test run: the activity is single task.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public readonly StubServers Servers;

        public AppFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Servers = new StubServers(port, Path.Combine(AppContext.BaseDirectory, "servers.json"));
            Environment.SetEnvironmentVariable("TALLALIO_PROVISIONING_URL", Servers.BaseUrl + "/ma/ca_provisioning.php");
            Environment.SetEnvironmentVariable("TALLALIO_SENTRY_DSN", "http://publickey@127.0.0.1:" + port + "/1");
            Launcher.Program.Start(Path.Combine(Path.GetTempPath(), "tallalio-tests-" + Guid.NewGuid().ToString("N")));
            Eventually(() => Activity.webviewloaded);
        }

        public WebviewActivity Activity
        {
            get { return Launcher.Program.Activity; }
        }

        public static void Eventually(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Servers.Dispose();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
