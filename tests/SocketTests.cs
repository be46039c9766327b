/*
 * Exercises the library's plain Socket over loopback, both as a client and as a listening server,
 * including a connection that Filtering.Filter refuses. It also checks that AsyncResult wakes a
 * waiting thread. Its static helpers are reused by the SOCKS5 tests and the proxy fixture: they
 * pick free loopback ports and run one ping/pong exchange through any ISocket, with a framework
 * TCP stream as the peer.
 */
extern alias Lib;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Lib::System.Net.Sockets;
using Lib::TorrentRT;
using Xunit;
using Socket = Lib::System.Net.Sockets.Socket;

public class SocketTests
{
    internal static int FreePort()
    {
        // Port 0 lets the system pick an unused port. Stopping the listener frees it again, so a
        // caller can bind it, or, as in the refusal tests, rely on nothing listening there.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    internal static IPEndPoint EndPointOf(TcpListener listener)
    {
        return new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    /// <summary>
    /// Sends "ping" on the socket, checks that the peer got it, and returns what the peer answers.
    /// </summary>
    internal static string PingPong(ISocket socket, Stream peer)
    {
        var ping = Encoding.ASCII.GetBytes("ping");
        Assert.Equal(4, socket.EndSend(socket.BeginSend(ping, 0, 4, SocketFlags.None, null, null)));
        var got = new byte[4];
        Assert.Equal(4, peer.Read(got, 0, 4));
        Assert.Equal("ping", Encoding.ASCII.GetString(got));
        peer.Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
        var buffer = new byte[16];
        // Asks for at most 4 bytes, so only the first four of a longer answer would come back,
        // though the buffer holds 16.
        int n = socket.EndReceive(socket.BeginReceive(buffer, 0, 4, SocketFlags.None, null, null));
        return Encoding.ASCII.GetString(buffer, 0, n);
    }

    /// <summary>
    /// Connects the socket to the listener, then sends and receives through it.
    /// </summary>
    internal static void AssertPingPong(ISocket socket, TcpListener listener)
    {
        socket.EndConnect(socket.BeginConnect(EndPointOf(listener), null, null));
        Assert.True(socket.Connected);
        using (var peer = listener.AcceptTcpClient())
            Assert.Equal("pong", PingPong(socket, peer.GetStream()));
    }

    [Fact]
    public void ClientConnectsSendsAndReceives()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
        {
            // Receive on a socket that was never connected returns 0 rather than throwing.
            Assert.Equal(0, socket.Receive(new byte[4], 0, 4, SocketFlags.None));
            AssertPingPong(socket, listener);
        }
        listener.Stop();
    }

    [Fact]
    public void ClientErrors()
    {
        // Only stream sockets are built; asking for a datagram socket throws
        // NotImplementedException.
        Assert.Throws<NotImplementedException>(() => new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp));
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
        {
            var closed = new IPEndPoint(IPAddress.Loopback, FreePort());
            // FreePort leaves nothing listening there, so the connect is refused and EndConnect
            // surfaces it as SocketException.
            Assert.Throws<SocketException>(() => socket.EndConnect(socket.BeginConnect(closed, null, null)));
        }
    }

    [Fact]
    public void ServerAcceptsAndDropsRefusedAddresses()
    {
        var refused = IPAddress.Parse("127.0.0.2");
        Func<IPAddress, bool?> filter = a => a.Equals(refused) ? false : (bool?)null;
        Filtering.Filter += filter;
        var local = new IPEndPoint(IPAddress.Loopback, FreePort());
        try
        {
            using (var server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                server.Bind(local);
                server.Listen(4);
                Assert.Throws<InvalidOperationException>(() => server.Listen(4));

                using (var blocked = new TcpClient(new IPEndPoint(refused, 0)))
                {
                    blocked.Connect(local);
                    blocked.ReceiveTimeout = 5000;
                    Assert.Equal(0, blocked.GetStream().Read(new byte[1], 0, 1));
                }
                using (var client = new TcpClient())
                {
                    client.Connect(local);
                    // The refused connection never reaches BeginAccept, so the first accepted
                    // socket is this client's.
                    using (var accepted = server.EndAccept(server.BeginAccept(null, null)))
                    {
                        Assert.Equal(client.Client.LocalEndPoint, accepted.RemoteEndPoint);
                        Assert.Equal("pong", PingPong(accepted, client.GetStream()));
                    }
                }
                // Closing the server must complete the pending accept within 5 seconds, after
                // which ending it throws ObjectDisposedException.
                var accepting = server.BeginAccept(null, null);
                server.Close();
                Assert.True(accepting.AsyncWaitHandle.WaitOne(5000));
                Assert.Throws<ObjectDisposedException>(() => server.EndAccept(accepting));
            }
        }
        finally
        {
            Filtering.Filter -= filter;
        }
    }

    [Fact]
    public async Task AsyncResultWakesWaiterAfterSetResult()
    {
        var result = new AsyncResult<int>("state");
        // The waiter needs both the handle signalled and IsCompleted true. The 5000 ms bound makes
        // a missed wake-up fail the test instead of hanging.
        var waiter = Task.Run(() => result.AsyncWaitHandle.WaitOne(5000) && result.IsCompleted);
        result.SetResult(42, null);
        Assert.True(await waiter);
        Assert.Equal(42, result.result);
    }
}
