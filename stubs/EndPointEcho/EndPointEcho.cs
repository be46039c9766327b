// Replaces the public-address echo service that Socks5UdpClient.GetPublicEndPoint asks: each
// datagram is answered with its sender's address (4 or 16 bytes) and port (2 bytes, big-endian).
// Usage: EndPointEcho PORT (on loopback).
using System;
using System.Net;
using System.Net.Sockets;

static class EndPointEcho
{
    static int Main(string[] args)
    {
        int port;
        if (args.Length != 1 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: EndPointEcho PORT");
            return 2;
        }
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            while (true)
            {
                IPEndPoint sender = null;
                udp.Receive(ref sender);
                var address = sender.Address.GetAddressBytes();
                var reply = new byte[address.Length + 2];
                address.CopyTo(reply, 0);
                reply[address.Length] = (byte)(sender.Port >> 8);
                reply[address.Length + 1] = (byte)sender.Port;
                udp.Send(reply, reply.Length, sender);
            }
    }
}
