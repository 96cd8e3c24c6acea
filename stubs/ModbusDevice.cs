// Stand-in for a Modbus TCP device: listens on 127.0.0.1 at the port given, accepts connections, holds them open and prints each one; it answers no requests.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"Device stand-in listening on {listener.LocalEndpoint}");
var connections = new List<TcpClient>();
while (true)
{
    TcpClient connection = await listener.AcceptTcpClientAsync();
    connections.Add(connection);
    Console.WriteLine($"Connection from {connection.Client.RemoteEndPoint}");
}
