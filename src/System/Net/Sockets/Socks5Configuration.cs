using System;
using System.Net;

namespace System.Net.Sockets
{
    /// <summary>
    /// The SOCKS5 proxy (an IPEndPoint or a DnsEndPoint) and, when it asks for one, the login.
    /// </summary>
    public class Socks5Configuration
    {
        public EndPoint Proxy { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }
}
