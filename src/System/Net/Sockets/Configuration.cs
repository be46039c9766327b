using System;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace System.Net.Sockets
{
    public static class Configuration
    {
        /// <summary>
        /// The empty datagram sent to the echo service and to open the relay's NAT mapping.
        /// </summary>
        public static readonly IBuffer ZeroBuffer = new byte[0].AsBuffer();

        /// <summary>
        /// The public-address echo service that Socks5UdpClient asks for its public endpoint.
        /// </summary>
        public static IPEndPoint EchoServer = new IPEndPoint(IPAddress.Parse("203.0.113.10"), 36541);
    }
}
