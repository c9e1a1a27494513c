/*
 * Tests the DuplicateExtensionVersion task against the stub ExtensionVersionDuplicatorService.
 * Because xUnit builds a new instance for each test, every test gets its own store folder, its own
 * port and its own hosted service, and Dispose aborts that host afterwards. Publish runs the task
 * with a fixed code and version and returns what Execute returns. The stub writes what it receives
 * to <store>/<code>/<version>/package and runtimeCompatibility, so tests check by reading those
 * files back.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Melreza.Internal.Build.Stubs;
using Microsoft.Build.Utilities;
using Xunit;

namespace Melreza.Internal.Build.Tests
{
    public class DuplicateExtensionVersionTests : IDisposable
    {
        readonly string _store = BuildEngine.TempFolder();
        readonly string _address = FreeAddress();
        readonly ServiceHost _host;
        readonly BuildEngine _engine = new BuildEngine();

        public DuplicateExtensionVersionTests()
        {
            _host = ExtensionVersionDuplicatorService.Open(_address, _store);
        }

        public void Dispose() => _host.Abort();

        /// <summary>
        /// Binding port 0 lets the system choose an unused port; the listener is stopped before
        /// returning so the service host can bind that port.
        /// </summary>
        static string FreeAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/ExtensionVersionDuplicatorService";
        }

        bool Publish(string address, string extensionPath) =>
            new DuplicateExtensionVersion { BuildEngine = _engine, EndpointUri = address, Code = "melreza.client", Version = "1.2.3.4", ExtensionPath = new TaskItem(extensionPath) }.Execute();

        [Fact]
        public void PublishesThePackageWithItsRuntimeCompatibility()
        {
            var package = Path.Combine(BuildEngine.TempFolder(), "client.zip");
            // The seed 5 makes the bytes the same on each run; 100000 bytes is above
            // BasicHttpBinding's default 65536-byte message limit.
            var bytes = new byte[100000];
            new Random(5).NextBytes(bytes);
            File.WriteAllBytes(package, bytes);

            Assert.True(Publish(_address, package));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_store, "melreza.client", "1.2.3.4", "package")));
            Assert.Equal("[1.2,1.3)", File.ReadAllText(Path.Combine(_store, "melreza.client", "1.2.3.4", "runtimeCompatibility")));
        }

        [Fact]
        public void AMissingPackageWarnsAndSendsNothing()
        {
            // Execute returns false, and an empty store shows that no call reached the service.
            Assert.False(Publish(_address, Path.Combine(_store, "missing.zip")));
            Assert.Contains("doesn't exists", Assert.Single(_engine.Warnings));
            Assert.Empty(Directory.GetFileSystemEntries(_store));
        }

        [Fact]
        public void AnUnreachableServiceWarns()
        {
            var package = Path.Combine(BuildEngine.TempFolder(), "client.zip");
            File.WriteAllBytes(package, new byte[10]);

            // A fresh port with no host on it, so the call fails and is expected to end as a
            // single warning.
            Assert.False(Publish(FreeAddress(), package));
            Assert.Contains("error has occured while publishing", Assert.Single(_engine.Warnings));
        }
    }
}
