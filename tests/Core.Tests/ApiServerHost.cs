using System;
using System.Net;
using System.Net.Sockets;
using ApiServer;

namespace Core.Tests
{
    /// <summary>
    /// Starts the vendor web API stand-in (stubs/ApiServer) once for the whole test run, on a free loopback
    /// port, and points the web API clients at it (ApiService.API_HOST_SETTING). QueryService's ctor reads
    /// the stock list from the store ("StockInfos") when it is cached there, and appends to the static
    /// QueryService.iThinProducts.
    /// </summary>
    internal static class ApiServerHost
    {
        private static readonly object iLocker = new object();

        public static VendorApiServer iServer;

        public static VendorApiServer EnsureStarted()
        {
            lock (iLocker)
            {
                // Only the first call starts a server; the lock makes fixtures created in parallel
                // share that one server and its port.
                if (iServer == null)
                {
                    // Port 0 makes the OS pick a free loopback port; the probe is stopped only to
                    // read that number, which the server then binds.
                    TcpListener tProbe = new TcpListener(IPAddress.Loopback, 0);
                    tProbe.Start();
                    int tPort = ((IPEndPoint)tProbe.LocalEndpoint).Port;
                    tProbe.Stop();
                    iServer = new VendorApiServer(tPort);
                    // Set before the fixtures build their query services, because the web API
                    // clients read this setting for their host.
                    Environment.SetEnvironmentVariable(ApiService.API_HOST_SETTING, iServer.BaseAddress);
                }

                return iServer;
            }
        }
    }
}
