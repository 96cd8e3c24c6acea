/*
 * Tests the controller against a real loopback listener on a port the OS chooses, with options
 * bound from an in-memory configuration. The constructor starts the listener and defines two
 * device sections. "Plc" sets a port, a read timeout and a station table, and "Bare" sets only an
 * address. Dispose stops the listener. xUnit builds a new instance for each test, so no listener,
 * configuration or logger is shared between tests.
 */
using CalbeTia.ModbusTcp.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Testing;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace CalbeTia.ModbusTcp.Tests
{
    public class ModbusTcpClientCtrlTests : IDisposable
    {
        private class DevCtrl : ModbusTcpClientCtrl
        {
            public DevCtrl(string devName, IOptionsMonitor<ModbusTcpOptItem> optionsMonitor, FakeLogger<ModbusTcpClientCtrl> logger)
                : base(devName, optionsMonitor, logger)
            {
            }

            /// <summary>
            /// Exposes the protected client so tests can check which connection is current and
            /// whether an old one was disposed.
            /// </summary>
            public TcpClient TcpClient => _tcpClient;
        }

        /// <summary>
        /// Port 0 asks the OS for a free port, which is read back once Start has run.
        /// </summary>
        private readonly TcpListener _device = new TcpListener(IPAddress.Loopback, 0);
        private readonly IConfigurationRoot _config;
        private readonly IOptionsMonitor<ModbusTcpOptItem> _optionsMonitor;
        private readonly FakeLogger<ModbusTcpClientCtrl> _logger = new FakeLogger<ModbusTcpClientCtrl>();
        private readonly int _port;

        public ModbusTcpClientCtrlTests()
        {
            _device.Start();
            _port = ((IPEndPoint)_device.LocalEndpoint).Port;
            // "Bare" leaves out port, timeouts and stations, so tests can observe the unset
            // values.
            _config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ModbusTcps:Plc:IpAddr"] = "127.0.0.1",
                ["ModbusTcps:Plc:Port"] = _port.ToString(),
                ["ModbusTcps:Plc:ReadTimeout"] = "1500",
                ["ModbusTcps:Plc:Stations:Pump"] = "3",
                ["ModbusTcps:Bare:IpAddr"] = "127.0.0.1",
            }).Build();
            // The monitor is resolved from DI over this configuration, so a later Reload of
            // _config reaches Get.
            _optionsMonitor = new ServiceCollection()
                .AddModbusTcpDevices(_config.GetSection("ModbusTcps"))
                .BuildServiceProvider()
                .GetRequiredService<IOptionsMonitor<ModbusTcpOptItem>>();
        }

        public void Dispose()
        {
            _device.Stop();
        }

        private DevCtrl Create(string devName = "Plc")
        {
            return new DevCtrl(devName, _optionsMonitor, _logger);
        }

        [Fact]
        public void AddModbusTcpDevices_BindsEachSectionByName()
        {
            ModbusTcpOptItem plc = _optionsMonitor.Get("Plc");
            // WriteTimeout is not configured for "Plc", yet it binds to -1.
            Assert.Equal(("127.0.0.1", _port, 1500, -1), (plc.IpAddr, plc.Port, plc.ReadTimeout, plc.WriteTimeout));
            Assert.Equal(3, plc.Stations["Pump"]);
            Assert.Null(_optionsMonitor.Get("Bare").Stations);
        }

        [Fact]
        public void Constructor_TakesDeviceSettingsAndRefusesEmptyName()
        {
            DevCtrl ctrl = Create();
            Assert.Equal(("Plc", "127.0.0.1", _port, 1500, -1), (ctrl.DevName, ctrl.IpAddr, ctrl.Port, ctrl.ReadTimeout, ctrl.WriteTimeout));
            // An empty device name is rejected in the constructor.
            Assert.Throws<ArgumentException>(() => Create(""));
        }

        [Fact]
        public void GetRegisteredStationNo_ReadsTableOnEveryLookup()
        {
            DevCtrl ctrl = Create();
            Assert.Equal((byte)3, ctrl.GetRegisteredStationNo("Pump"));
            Assert.Null(ctrl.GetRegisteredStationNo("Fan"));
            Assert.Null(Create("Bare").GetRegisteredStationNo("Pump"));

            // After the table is changed and reloaded, the same controller returns 7, so the table
            // is not cached when the controller is built.
            _config["ModbusTcps:Plc:Stations:Pump"] = "7";
            _config.Reload();
            Assert.Equal((byte)7, ctrl.GetRegisteredStationNo("Pump"));
        }

        [Fact]
        public async Task EnsureConnectedAsync_ConnectsWithTimeoutsAndLogs()
        {
            DevCtrl ctrl = Create();
            await ctrl.EnsureConnectedAsync(1000);
            using TcpClient peer = await _device.AcceptTcpClientAsync();
            Assert.Equal((1500, -1), (ctrl.TcpClient.GetStream().ReadTimeout, ctrl.TcpClient.GetStream().WriteTimeout));
            Assert.Contains("设备名=Plc", _logger.LatestRecord.Message);
        }

        [Fact]
        public async Task EnsureConnectedAsync_ReconnectsOnlyAfterPeerClosed()
        {
            DevCtrl ctrl = Create();
            await ctrl.EnsureConnectedAsync(1000);
            TcpClient first = ctrl.TcpClient;
            await ctrl.EnsureConnectedAsync(1000);
            // A second call on a live connection keeps the same client.
            Assert.Same(first, ctrl.TcpClient);

            (await _device.AcceptTcpClientAsync()).Close();
            // Polling for up to one second (1,000,000 microseconds) waits until the peer's close
            // is readable locally, so the next call sees a dead connection.
            Assert.True(first.Client.Poll(1_000_000, SelectMode.SelectRead));
            await ctrl.EnsureConnectedAsync(1000);
            Assert.NotSame(first, ctrl.TcpClient);
            // Replacing the connection disposes the old client.
            Assert.Throws<ObjectDisposedException>(() => first.GetStream());
            using TcpClient second = await _device.AcceptTcpClientAsync();
        }

        [Fact]
        public async Task EnsureConnectedAsync_RefusedConnectReachesCaller()
        {
            DevCtrl ctrl = Create();
            // With the listener stopped, the connect is refused and the SocketException reaches
            // the caller rather than being swallowed.
            _device.Stop();
            await Assert.ThrowsAnyAsync<SocketException>(() => ctrl.EnsureConnectedAsync(1000));
            TcpClient failed = ctrl.TcpClient;
            await Assert.ThrowsAnyAsync<SocketException>(() => ctrl.EnsureConnectedAsync(1000));
            // The client from the failed attempt is disposed by the time the next attempt has
            // failed.
            Assert.Throws<ObjectDisposedException>(() => failed.GetStream());
        }
    }
}
