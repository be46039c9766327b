/*
 * Sends and receives UDP through a SOCKS5 proxy. On first use, ProxyUdpBind opens a proxy session,
 * binds the DatagramSocket, learns its public endpoint from an echo service, and asks the proxy
 * for a relay. Send wraps each datagram in the SOCKS UDP header and sends it to the relay.
 * Datagrams arriving from the relay are unwrapped, filtered and queued, and Receive takes them off
 * the queue, waiting on the queue as a Monitor. The socket event goes through the MessageReceived
 * field, which GetPublicEndPoint swaps out while it waits for the echo reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using Windows.Networking.Sockets;
using System.Collections.Generic;
using Windows.Networking;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;

namespace System.Net.Sockets
{
    public class Socks5UdpClient : IUdpClient
    {
        /// <summary>
        /// One unwrapped datagram: the payload and the sender address that the relay put in the
        /// header.
        /// </summary>
        class ReceiveData
        {
            public byte[] data;
            public IPEndPoint remoteEP;
        }

        Socks5Configuration config;
        /// <summary>
        /// The TCP control session for the association, kept open until Dispose. It is set last in
        /// ProxyUdpBind, so a non-null value means the association is complete.
        /// </summary>
        internal StreamSocket connection;
        internal DatagramSocket socket;
        /// <summary>
        /// The relay endpoint from the proxy; both the destination for Send and the only source
        /// MessageReceivedHandler accepts.
        /// </summary>
        IPEndPoint serverEndPoint;

        private void Initialize(Socks5Configuration config)
        {
            this.config = config;

            MessageReceived = MessageReceivedHandler;

            socket = new DatagramSocket();
            // The lambda reads the field on each event, so replacing MessageReceived reroutes
            // datagrams without touching the socket's subscription.
            socket.MessageReceived += (s, a) => MessageReceived(s, a);
            _Receive = Receive;
        }


        private Action<DatagramSocket, DatagramSocketMessageReceivedEventArgs> MessageReceived;

        private Func<ReceiveData> _Receive;

        /// <summary>
        /// Also serves as the Monitor lock shared by the receive handler, Receive and Dispose.
        /// </summary>
        private Queue<ReceiveData> queue=new Queue<ReceiveData>();

        public Socks5UdpClient(Socks5Configuration config)
        {
            Initialize(config);
        }

        public Socks5UdpClient(Socks5Configuration config, string host, int port)
        {
            Initialize(config);
            Connect(host, port);
        }

        public Socks5UdpClient(Socks5Configuration config, IPEndPoint endPoint)
        {
            Initialize(config);
            // Only the port of endPoint is used.
            ProxyUdpBind(endPoint.Port);
        }

        public Socks5UdpClient(Socks5Configuration config, int port)
        {
            Initialize(config);
            ProxyUdpBind(port);
        }

        private void ProxyUdpBind(int port)
        {
            // Once connection is set, later calls reuse the existing association.
            if (connection == null)
            {

                var conn = Socks5Helper.ConnectProxy(config.Proxy, config.Login, config.Password);
                try
                {
                    // Binding to the local address of the TCP session to the proxy keeps the UDP
                    // traffic on the same interface.
                    socket.BindEndpointAsync(conn.Information.LocalAddress, port.ToString()).AsTask().GetAwaiter().GetResult();

                    
                    // The proxy is told the address seen from outside, as reported by the echo
                    // service, not the local bind address.
                    IPEndPoint publicEndPoint = GetPublicEndPoint(socket);

                    IPEndPoint relayEndPoint = Socks5Helper.Bind(conn, publicEndPoint, ProtocolType.Udp);
                    
                    using (var writer = socket.GetOutputStreamAsync(relayEndPoint.Address.HostName, relayEndPoint.Port.ToString()).AsTask().GetAwaiter().GetResult())
                    {
                        writer.WriteAsync(Configuration.ZeroBuffer).AsTask().GetAwaiter().GetResult();
                    }

                    // Both fields are set only after every step succeeds; on failure conn is
                    // disposed and connection stays null, so the next Send or Connect tries again.
                    serverEndPoint = relayEndPoint;
                    connection = conn;
                }
                catch
                {
                    conn.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Asks the echo service that Configuration.EchoServer names for this socket's public
        /// address: replies of 6 bytes are IPv4 plus port and 18 bytes IPv6 plus port, and anything
        /// else is ignored.
        /// </summary>
        private IPEndPoint GetPublicEndPoint(DatagramSocket inner)
        {
            IPEndPoint publicEP = null;

            ManualResetEvent evt = new ManualResetEvent(false);
            // The previous handler is restored in finally; until then every datagram goes to the
            // lambda below, and any that is not an echo reply is discarded.
            Action<DatagramSocket, DatagramSocketMessageReceivedEventArgs> old = MessageReceived;
            MessageReceived = (DatagramSocket sender, DatagramSocketMessageReceivedEventArgs args) =>
            {
                using (DataReader reader = args.GetDataReader())
                {
                    switch (reader.UnconsumedBufferLength)
                    {
                        case 6:
                        case 18:
                            {
                                // A 6-byte reply gives 4 address bytes and then 2 port bytes, read
                                // big-endian.
                                var addr = new byte[reader.UnconsumedBufferLength - 2];
                                reader.ReadBytes(addr);
                                var port = (reader.ReadByte() << 8 | reader.ReadByte());
                                publicEP = new IPEndPoint(new IPAddress(addr), port);
                                evt.Set();
                            }
                            break;
                    }
                }
                
            };
            try  
            {
                // Up to four attempts, each resending and then waiting 1 second, so about 4
                // seconds pass before the exception.
                for (int att = 4; att > 0; att--)
                {
                    using (var writer = inner.GetOutputStreamAsync(Configuration.EchoServer.Address.HostName, Configuration.EchoServer.Port.ToString()).AsTask().GetAwaiter().GetResult())
                    {
                        writer.WriteAsync(Configuration.ZeroBuffer).AsTask().GetAwaiter().GetResult();
                    }
                    // publicEP is written on the event thread before Set, so it is read here only
                    // after the wait succeeds.
                    if(evt.WaitOne(1000))
                        return publicEP;
                }
                throw new Exception("Unable to determine public IP/Port");        
            }
            finally 
            {
                evt.Dispose();
                MessageReceived = old;
            }
        }



        /// <summary>
        /// Unwraps a relayed datagram. The header holds 2 reserved bytes, a fragment byte, an
        /// address type, the address and a big-endian port; the payload follows.
        /// </summary>
        private void MessageReceivedHandler(DatagramSocket sender, DatagramSocketMessageReceivedEventArgs args)
        {
            IPAddress remote = IPAddress.Parse(args.RemoteAddress.CanonicalName);
            IPEndPoint clientEP = new IPEndPoint(remote, int.Parse(args.RemotePort));

            // Datagrams from any source other than the relay are dropped.
            if (!clientEP.Equals(serverEndPoint))
                return;//drop packet

            ReceiveData data = new ReceiveData();
            try
            {
                using (var reader = args.GetDataReader())
                {
                    reader.ReadInt16();
                    byte frag = reader.ReadByte();
                    byte atyp = reader.ReadByte();
                    byte[] addrBytes;
                    if (atyp == 0x01)
                        addrBytes = new byte[4];
                    else if (atyp == 0x04)//IPv6
                        addrBytes = new byte[16];
                    else
                        throw new Exception("Invalid address");
                    reader.ReadBytes(addrBytes);
                    var port = ((reader.ReadByte() << 8) | reader.ReadByte());
                    remote = new IPAddress(addrBytes);
                    // Filtering is applied to the original sender named in the header, not to the
                    // relay.
                    if (!Filtering.CheckAddress(remote))
                        return;//Drop packet
                    data.remoteEP = new IPEndPoint(remote, port);
                    data.data = new byte[reader.UnconsumedBufferLength];
                    reader.ReadBytes(data.data);
                }

            }
            catch(Exception)
            {
                return;//Drop packet
            }


            lock (queue)
            {
                queue.Enqueue(data);
                // Pulse wakes one Receive waiting on the queue.
                Monitor.Pulse(queue);
            }

        }

        private ReceiveData Receive()
        {
            EnsureNotDisposed();

            lock (queue)
            {
                // Receive blocks with no timeout until a datagram arrives; another waiter may take
                // it first, and Dispose wakes the waiters to throw.
                while (queue.Count == 0)
                {
                    Monitor.Wait(queue);
                    EnsureNotDisposed();
                }

                return queue.Dequeue();
            }
        }

        public IAsyncResult BeginReceive(AsyncCallback requestCallback, object state)
        {
            return _Receive.BeginInvoke(requestCallback, state);
        }

        public byte[] EndReceive(IAsyncResult asyncResult, ref IPEndPoint remoteEP)
        {
            var result = _Receive.EndInvoke(asyncResult);
            // remoteEP is filled with the sender taken from the relay header.
            remoteEP = result.remoteEP;
            return result.data;
        }


        public IPEndPoint Client_RemoteEndPoint
        {
            get;
            private set;
        }

        /// <summary>
        /// Sets the default destination for Send(dgram, bytes). The host resolves to its first DNS
        /// address, and a blocked address throws before it is stored.
        /// </summary>
        public void Connect(String host, int port)
        {
            EnsureNotDisposed();

            if (connection == null)
               ProxyUdpBind(0);

            var ip = Dns.GetHostEntry(host).AddressList.First();
            Filtering.ThrowIfBlockedAddress(ip);
            
            Client_RemoteEndPoint = new IPEndPoint(ip, port);
        }


        public int Send(byte[] dgram, int bytes, IPEndPoint endPoint)
        {
            EnsureNotDisposed();

            if (connection == null)
                ProxyUdpBind(0);

            // Header: 2 reserved bytes, fragment 0, address type, address, port; 10 bytes for
            // IPv4, so a 100-byte payload sends 110.
            using (var ms = new MemoryStream(256 + dgram.Length))
            using (var writer = new BinaryWriter(ms, DefaultEncoding.Instance))
            {
                writer.Write((short)0);
                writer.Write((byte)0);

                var addr = endPoint.Address.GetAddressBytes();
                if (addr.Length == 4)
                {
                    writer.Write((byte)0x01);
                    writer.Write(addr);
                }
                else if (addr.Length == 16)
                {
                    writer.Write((byte)0x04);
                    writer.Write(addr);
                }
                else
                    throw new ArgumentException("invalid endpoint address", "endPoint");

                var port = endPoint.Port;
                writer.Write((byte)(port >> 8));
                writer.Write((byte)port);

                // len is taken before the payload is written, so it counts only the header.
                int len = (int)ms.Length;
                writer.Write(dgram, 0, bytes);
                // A new output stream to the relay is opened for each datagram.
                using (var output = socket.GetOutputStreamAsync(serverEndPoint.Address.HostName, serverEndPoint.Port.ToString()).AsTask().GetAwaiter().GetResult())
                {
                    var sent = (int)output.WriteAsync(ms.GetWindowsRuntimeBuffer()).AsTask().GetAwaiter().GetResult();
                    return sent - len;
                }
            }
        }


        /// <summary>
        /// A null socket is the disposed marker, set by Dispose.
        /// </summary>
        private void EnsureNotDisposed()
        {
            if (socket == null)
                throw new ObjectDisposedException("Socket is null");
        }

        public int Send(byte[] dgram, int bytes)
        {
            // Client_RemoteEndPoint is set only by Connect, so this overload needs a prior
            // Connect.
            return Send(dgram, bytes, Client_RemoteEndPoint);
        }

        public void JoinMulticastGroup(IPAddress addr)
        {
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (socket != null)
            {
                socket.Dispose();
                socket = null;
                // PulseAll wakes every blocked Receive so each one rechecks and throws
                // ObjectDisposedException.
                lock (queue)
                    Monitor.PulseAll(queue);
            }
            if (connection != null)
            {

                connection.Dispose();
                connection = null;
            }

            GC.SuppressFinalize(this);

        }

        ~Socks5UdpClient()
        {
            // The finalizer runs the full Dispose, which releases both sockets.
            Dispose();
        }
    }
}
