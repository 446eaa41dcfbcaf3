using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

// WinForms under Mono opens its X display once, on whichever test touches a form first; tests
// running side by side on other threads can catch it half open.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Snout.Tests
{
    /// <summary>
    /// The one LocalServer of the test process (LocalServer is static), started on first use on a
    /// free loopback port with a temporary data folder. Every class that touches it belongs to
    /// [Collection("server")], so no two of them run at once.
    /// </summary>
    internal static class TestServer
    {
        public static readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "snout-test-" + Guid.NewGuid().ToString("N"));
        public static readonly string Url = Start();

        private static string Start()
        {
            // Mono takes the application data folder from here, so the settings and the log of
            // the tests stay in the temporary folder too.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataDirectory);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string error;
            if (!LocalServer.TryStart(port, DataDirectory, false, out error))
            {
                throw new InvalidOperationException(error);
            }
            return "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Registers a fresh account (prefix of at most 14 letters) and returns its signed-in api.
        /// </summary>
        public static SnoutApi NewUser(string prefix)
        {
            SnoutApi api = new SnoutApi(Url);
            api.Token = api.Register(prefix + Guid.NewGuid().ToString("N").Substring(0, 10), prefix, "secret1").Token;
            return api;
        }
    }
}
