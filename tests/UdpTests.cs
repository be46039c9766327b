/*
 * Tests a Socks5UdpClient that relays datagrams through the SOCKS5 proxy given by the "proxies"
 * collection fixture. Plain UdpClient peers on loopback receive one datagram and echo it back, and
 * the client reads the reply with BeginReceive and EndReceive. The tests change static
 * Filtering.Filter and Configuration.EchoServer, and each test restores them in a finally block so
 * later tests see the original values.
 */
extern alias Lib;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lib::System.Net.Sockets;
using Xunit;
using Configuration = Lib::System.Net.Sockets.Configuration;

[Collection("proxies")]
public class UdpTests
{
    readonly Socks5Configuration config;

    public UdpTests(Proxies proxies)
    {
        // Every test in this class sends through the same proxy.
        config = new Socks5Configuration { Proxy = proxies.Dante };
    }

    static readonly byte[] Ping = Encoding.ASCII.GetBytes("ping!!");

    /// <summary>
    /// Takes one datagram on the peer, checks it holds the first 4 bytes of Ping, and sends it back.
    /// </summary>
    static void EchoOnce(UdpClient peer)
    {
        IPEndPoint from = null;
        var got = peer.Receive(ref from);
        Assert.Equal("ping", Encoding.ASCII.GetString(got));
        peer.Send(got, got.Length, from);
    }

    static string Receive(Socks5UdpClient client, ref IPEndPoint from)
    {
        var receiving = client.BeginReceive(null, null);
        // If no datagram arrives within 5000 ms, WaitOne returns false and the test fails instead
        // of blocking.
        Assert.True(receiving.AsyncWaitHandle.WaitOne(5000));
        return Encoding.ASCII.GetString(client.EndReceive(receiving, ref from));
    }

    static UdpClient Peer(string address)
    {
        // Port 0 lets the OS choose a free port, and the 5000 ms receive timeout makes EchoOnce
        // fail rather than hang.
        return new UdpClient(new IPEndPoint(IPAddress.Parse(address), 0)) { Client = { ReceiveTimeout = 5000 } };
    }

    [Fact]
    public void SendsAndReceivesThroughRelay()
    {
        using (var peer = Peer("127.0.0.1"))
        {
            var peerEndPoint = (IPEndPoint)peer.Client.LocalEndPoint;
            // Bound at the first send, as nothing was bound at construction.
            var client = new Socks5UdpClient(config);
            // A count of 4 sends only "ping", the first 4 of Ping's 6 bytes, which is what
            // EchoOnce expects.
            Assert.Equal(4, client.Send(Ping, 4, peerEndPoint));
            EchoOnce(peer);
            IPEndPoint from = null;
            Assert.Equal("ping", Receive(client, ref from));
            Assert.Equal(peerEndPoint, from);
            client.Close();
            Assert.Throws<ObjectDisposedException>(() => client.Send(Ping, 4, peerEndPoint));
        }
    }

    [Fact]
    public void ConnectSendsToTheGivenHost()
    {
        using (var peer = Peer("127.0.0.1"))
        {
            var port = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
            using (var client = new Socks5UdpClient(config, "localhost", port))
            {
                client.Send(Ping, 4);
                EchoOnce(peer);
                IPEndPoint from = null;
                Assert.Equal("ping", Receive(client, ref from));
                // The reply is reported as coming from the loopback address with the peer's port.
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, port), from);
            }
        }
    }

    [Fact]
    public void DropsRefusedSendersAndDatagramsNotFromTheRelay()
    {
        var refused = IPAddress.Parse("127.0.0.2");
        Func<IPAddress, bool?> filter = a => a.Equals(refused) ? false : (bool?)null;
        Filtering.Filter += filter;
        try
        {
            int clientPort = SocketTests.FreePort();
            using (var blocked = Peer("127.0.0.2"))
            using (var allowed = Peer("127.0.0.1"))
            using (var client = new Socks5UdpClient(config, clientPort))
            {
                var blockedEndPoint = (IPEndPoint)blocked.Client.LocalEndPoint;
                var allowedEndPoint = (IPEndPoint)allowed.Client.LocalEndPoint;
                client.Send(Ping, 4, blockedEndPoint);
                EchoOnce(blocked);
                // A well-formed relay datagram naming the allowed peer, but sent straight to the client.
                var header = new byte[] { 0, 0, 0, 1, 127, 0, 0, 1, (byte)(allowedEndPoint.Port >> 8), (byte)allowedEndPoint.Port, (byte)'x' };
                allowed.Send(header, header.Length, new IPEndPoint(IPAddress.Loopback, clientPort));
                client.Send(Ping, 4, allowedEndPoint);
                EchoOnce(allowed);

                IPEndPoint from = null;
                // The first datagram the client returns must be the allowed peer's echo, so the
                // refused peer's echo and the direct datagram must both have been dropped.
                Assert.Equal("ping", Receive(client, ref from));
                Assert.Equal(allowedEndPoint, from);
                Assert.Throws<SocketException>(() => client.Connect("127.0.0.2", blockedEndPoint.Port));
            }
        }
        finally
        {
            Filtering.Filter -= filter;
        }
    }

    [Fact]
    public void FailsWhenTheEchoServiceDoesNotAnswer()
    {
        var echo = Configuration.EchoServer;
        // No service listens on a fresh free port, so constructing the client cannot learn its
        // public endpoint.
        Configuration.EchoServer = new IPEndPoint(IPAddress.Loopback, SocketTests.FreePort());
        try
        {
            // Assert.Throws requires exactly System.Exception, not a subclass.
            var failure = Assert.Throws<Exception>(() => new Socks5UdpClient(config, 0));
            Assert.Equal("Unable to determine public IP/Port", failure.Message);
        }
        finally
        {
            Configuration.EchoServer = echo;
        }
    }
}
