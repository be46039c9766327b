// Stands in for the Windows Runtime (Windows.Networking and Windows.Networking.Sockets): real TCP
// connections and listeners, real datagrams and real TLS over the framework's sockets and SslStream.
// Events are raised from a background thread, as the Windows Runtime does.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            CanonicalName = hostName;
        }

        public string CanonicalName { get; private set; }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        /// <summary>
        /// Only Ssl is declared in this stub; the Windows Runtime enum also has other levels, such
        /// as PlainSocket.
        /// </summary>
        Ssl = 1
    }

    public sealed class StreamSocketInformation
    {
        internal StreamSocketInformation(Socket socket)
        {
            var local = (IPEndPoint)socket.LocalEndPoint;
            var remote = (IPEndPoint)socket.RemoteEndPoint;
            LocalAddress = new HostName(local.Address.ToString());
            // RemoteHostName is always the peer's address in this stub, whereas the Windows
            // Runtime reports the host name the socket connected to.
            RemoteAddress = RemoteHostName = new HostName(remote.Address.ToString());
            RemotePort = remote.Port.ToString(CultureInfo.InvariantCulture);
        }

        public HostName LocalAddress { get; private set; }
        public HostName RemoteAddress { get; private set; }
        public HostName RemoteHostName { get; private set; }
        public string RemotePort { get; private set; }
    }

    public sealed class StreamSocket : IDisposable
    {
        TcpClient client;
        Stream stream;
        StreamAdapter adapter;

        public StreamSocket()
        {
            adapter = new StreamAdapter(() => stream);
        }

        internal StreamSocket(TcpClient client) : this()
        {
            Open(client);
        }

        void Open(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
            Information = new StreamSocketInformation(client.Client);
        }

        public StreamSocketInformation Information { get; private set; }
        public IInputStream InputStream { get { return adapter; } }
        public IOutputStream OutputStream { get { return adapter; } }

        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            return AsyncInfo.Run(() =>
            {
                var connecting = new TcpClient();
                // Only a numeric port works here, since int.Parse throws on anything else; the
                // Windows Runtime also accepts a service name.
                connecting.Connect(remoteHostName.CanonicalName, int.Parse(remoteServiceName, CultureInfo.InvariantCulture));
                Open(connecting);
            });
        }

        /// <summary>
        /// A client handshake with the framework's default certificate check.
        /// </summary>
        public IAsyncAction UpgradeToSslAsync(SocketProtectionLevel protectionLevel, HostName validationHostName)
        {
            return AsyncInfo.Run(() =>
            {
                var ssl = new SslStream(stream);
                ssl.AuthenticateAsClient(validationHostName.CanonicalName);
                stream = ssl;
            });
        }

        public void Dispose()
        {
            if (stream != null)
                stream.Dispose();
            if (client != null)
                client.Close();
        }
    }

    public sealed class StreamSocketListenerConnectionReceivedEventArgs
    {
        internal StreamSocketListenerConnectionReceivedEventArgs(StreamSocket socket)
        {
            Socket = socket;
        }

        public StreamSocket Socket { get; private set; }
    }

    public sealed class StreamSocketListener : IDisposable
    {
        TcpListener listener;

        public event TypedEventHandler<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs> ConnectionReceived;

        public IAsyncAction BindEndpointAsync(HostName localHostName, string localServiceName)
        {
            return AsyncInfo.Run(() =>
            {
                listener = new TcpListener(IPAddress.Parse(localHostName.CanonicalName), int.Parse(localServiceName, CultureInfo.InvariantCulture));
                listener.Start();
                new Thread(AcceptLoop) { IsBackground = true }.Start();
            });
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // the listener was disposed
                }
                var handler = ConnectionReceived;
                if (handler != null)
                    handler(this, new StreamSocketListenerConnectionReceivedEventArgs(new StreamSocket(client)));
            }
        }

        public void Dispose()
        {
            if (listener != null)
                listener.Stop();
        }
    }

    public sealed class DatagramSocketMessageReceivedEventArgs
    {
        byte[] data;

        internal DatagramSocketMessageReceivedEventArgs(IPEndPoint remote, byte[] data)
        {
            this.data = data;
            RemoteAddress = new HostName(remote.Address.ToString());
            RemotePort = remote.Port.ToString(CultureInfo.InvariantCulture);
        }

        public HostName RemoteAddress { get; private set; }
        public string RemotePort { get; private set; }

        public DataReader GetDataReader()
        {
            return new DataReader(data);
        }
    }

    public sealed class DatagramSocket : IDisposable
    {
        UdpClient client;

        public event TypedEventHandler<DatagramSocket, DatagramSocketMessageReceivedEventArgs> MessageReceived;

        public IAsyncAction BindEndpointAsync(HostName localHostName, string localServiceName)
        {
            return AsyncInfo.Run(() =>
            {
                client = new UdpClient(new IPEndPoint(IPAddress.Parse(localHostName.CanonicalName), int.Parse(localServiceName, CultureInfo.InvariantCulture)));
                new Thread(ReceiveLoop) { IsBackground = true }.Start();
            });
        }

        void ReceiveLoop()
        {
            var receiving = client;
            while (client != null)
            {
                IPEndPoint remote = null;
                byte[] data;
                try
                {
                    data = receiving.Receive(ref remote);
                }
                catch (Exception)
                {
                    continue; // the socket was disposed, or an ICMP error came back
                }
                var handler = MessageReceived;
                if (handler != null)
                    handler(this, new DatagramSocketMessageReceivedEventArgs(remote, data));
            }
        }

        /// <summary>
        /// Each write on the returned stream is one datagram to the given endpoint.
        /// </summary>
        public IAsyncOperation<IOutputStream> GetOutputStreamAsync(HostName remoteHostName, string remoteServiceName)
        {
            // IPAddress.Parse makes this stub accept only a literal IP address, where the Windows
            // Runtime also resolves host names.
            var remote = new IPEndPoint(IPAddress.Parse(remoteHostName.CanonicalName), int.Parse(remoteServiceName, CultureInfo.InvariantCulture));
            return new AsyncInfo<IOutputStream, uint>(Task.FromResult<IOutputStream>(new DatagramOutputStream(client.Client, remote)));
        }

        class DatagramOutputStream : IOutputStream
        {
            Socket socket;
            IPEndPoint remote;

            internal DatagramOutputStream(Socket socket, IPEndPoint remote)
            {
                this.socket = socket;
                this.remote = remote;
            }

            public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
            {
                var data = (ArrayBuffer)buffer;
                return AsyncInfo<uint, uint>.Run(() => (uint)socket.SendTo(data.Array, data.Offset, (int)data.Length, SocketFlags.None, remote));
            }

            public void Dispose()
            {
            }
        }

        public void Dispose()
        {
            var closing = client;
            client = null;
            if (closing != null)
                closing.Close();
        }
    }
}
