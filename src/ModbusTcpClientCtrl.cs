/*
 * Keeps a Modbus TCP master for one named device. The address, port and timeouts are read once
 * from named options when the object is built, while station numbers are looked up from the
 * current options on each call. EnsureConnectedAsync checks the socket and, when it is down, calls
 * CreateConnectionAndInitializeAsync, which builds a new TcpClient and master while holding a
 * one-slot lock. Subclasses use the protected ModbusMaster after connecting.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NModbus;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeTia.ModbusTcp.Options
{
    public abstract class ModbusTcpClientCtrl
    {
        private readonly IOptionsMonitor<ModbusTcpOptItem> _optionsMonitor;
        private readonly ILogger<ModbusTcpClientCtrl> _logger;
        /// <summary>
        /// One slot, so only one caller at a time disposes and rebuilds the client and master.
        /// </summary>
        private readonly SemaphoreSlim _connSignal = new SemaphoreSlim(1, 1);

        protected TcpClient _tcpClient;

        protected IModbusMaster ModbusMaster { get; private set; }

        public string DevName { get; }

        public string IpAddr { get; }

        public int Port { get; }

        public int ReadTimeout { get; }

        public int WriteTimeout { get; }

        public ModbusTcpClientCtrl(string devName
            , IOptionsMonitor<ModbusTcpOptItem> optionsMonitor
            , ILogger<ModbusTcpClientCtrl> logger)
        {
            if (string.IsNullOrEmpty(devName))
                throw new ArgumentException($"'{nameof(devName)}' cannot be null or empty", nameof(devName));

            DevName = devName;
            _optionsMonitor = optionsMonitor;
            // These settings are copied once, so later option changes reach this instance only
            // through GetRegisteredStationNo.
            var options = _optionsMonitor.Get(DevName);
            IpAddr = options.IpAddr;
            Port = options.Port;
            ReadTimeout = options.ReadTimeout;
            WriteTimeout = options.WriteTimeout;
            _logger = logger;
        }

        /// <summary>
        /// Returns null both when no station map is configured and when the name is absent; with
        /// Stations {"A":1}, "A" gives 1 and "B" gives null.
        /// </summary>
        public virtual byte? GetRegisteredStationNo(string stationName)
        {
            var options = _optionsMonitor.Get(DevName);
            if (options.Stations is null)
            {
                return null;
            }

            if (!options.Stations.TryGetValue(stationName, out byte stationNo))
            {
                return null;
            }

            return stationNo;
        }

        protected virtual async Task CreateConnectionAndInitializeAsync(int timeout)
        {
            // The timeout is in milliseconds and bounds only the lock wait, not the connect.
            if (!await _connSignal.WaitAsync(timeout))
                throw new TimeoutException($"Modbus 设备名={DevName} 在创建连接前，获取锁超时！");
            try
            {
                // A fresh client is created on every call; the earlier one, with the master on its
                // stream, is disposed and replaced, not reused.
                _tcpClient?.Dispose();
                _tcpClient = new TcpClient();
                await _tcpClient.ConnectAsync(IpAddr, Port);

                ModbusFactory factory = new ModbusFactory();
                ModbusMaster = factory.CreateMaster(_tcpClient);

                // Values pass through unchanged, so the options' -1 default reaches the transport
                // as is.
                ModbusMaster.Transport.ReadTimeout = ReadTimeout;
                ModbusMaster.Transport.WriteTimeout = WriteTimeout;
                _logger.LogInformation($"ModbusMaster 初始化完成: 设备名={DevName}; addr={IpAddr}; port={Port}");
            }
            finally
            {
                // Released even when connecting throws, so a failed attempt does not block later
                // ones; the unconnected client it leaves reads as not connected, so the next call
                // retries.
                _connSignal.Release();
            }
        }

        public async Task EnsureConnectedAsync(int timeout)
        {
            if (Connected)
                return;

            await CreateConnectionAndInitializeAsync(timeout);
        }

        protected virtual bool Connected
        {
            get
            {
                Socket socket = _tcpClient?.Client;
                if (socket is null)
                    return false;
                if (!socket.Connected)
                    return false;

                // https://stackoverflow.com/questions/2661764/how-to-check-if-a-socket-is-connected-disconnected-in-c

                // This is how you can determine whether a socket is still connected.
                bool part1 = socket.Poll(1000, SelectMode.SelectRead);
                bool part2 = (socket.Available == 0);
                // Poll also reports a socket as readable when the peer has closed it, so readable
                // with zero bytes available means closed.
                if (part1 && part2)
                    return false;

                return true;
            }
        }

    }
}
