// Stands in for the NModbus package, which no registry here serves: only the members that src/ calls.
using System.Net.Sockets;

namespace NModbus
{
    public interface IModbusMaster
    {
        IModbusTransport Transport { get; }
    }

    public interface IModbusTransport
    {
        /// <summary>
        /// Milliseconds a read on the connection may wait; -1 waits without limit.
        /// </summary>
        int ReadTimeout { get; set; }

        int WriteTimeout { get; set; }
    }

    public class ModbusFactory
    {
        public IModbusMaster CreateMaster(TcpClient tcpClient)
        {
            return new TcpMaster(tcpClient.GetStream());
        }

        private class TcpMaster : IModbusMaster, IModbusTransport
        {
            private readonly NetworkStream _stream;

            public TcpMaster(NetworkStream stream)
            {
                _stream = stream;
            }

            public IModbusTransport Transport => this;

            public int ReadTimeout
            {
                get => _stream.ReadTimeout;
                set => _stream.ReadTimeout = value;
            }

            public int WriteTimeout
            {
                get => _stream.WriteTimeout;
                set => _stream.WriteTimeout = value;
            }
        }
    }
}
