/*
 * Implements ISocket for TCP streams that run through a SOCKS5 proxy set in Socks5Configuration.
 * Each Connect opens a new proxy session through Socks5Helper, sends CONNECT for the target, and
 * only then stores the StreamSocket that Send, Receive and UpgradeToSSL use. The Begin and End
 * methods run the blocking methods through cached delegates with BeginInvoke. Because Dispose may
 * run on another thread during a blocking connect, the disposed flag is checked again after each
 * blocking step.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Networking;
using System.Threading.Tasks;

namespace System.Net.Sockets
{
    public class Socks5Socket: ISocket
    {

        Socks5Configuration config;
        StreamSocket streamSocket;

        /// <summary>
        /// One cached delegate per operation, so each End method calls EndInvoke on the same
        /// delegate its Begin method used.
        /// </summary>
        Action<EndPoint> _Connect;
        Func<byte[], int, int, SocketFlags, int> _Send;
        Func<byte[], int, int, SocketFlags, int> _Receive;
        bool disposed;
        Func<Socks5Socket> _Accept;
      

        Socks5Socket(Socks5Configuration config)
        {
            this.config = config;

            _Accept = Accept;
            _Connect = Connect;
            _Receive = Receive;
            _Send = Send;
        }

        /// <summary>
        /// Only InterNetwork or InterNetworkV6 with SocketType.Stream is accepted; any other
        /// combination throws NotImplementedException.
        /// </summary>
        public Socks5Socket(Socks5Configuration config, System.Net.Sockets.AddressFamily addressFamily, System.Net.Sockets.SocketType socketType, System.Net.Sockets.ProtocolType protocolType) : this(config)
        {
            switch (addressFamily)
            {
                case AddressFamily.InterNetwork:
                case AddressFamily.InterNetworkV6:
                    switch (socketType)
                    {
                        case SocketType.Stream:
                            AddressFamily = addressFamily;
                            return;
                        default:
                            throw new NotImplementedException("SocketType: " + socketType);
                    }
            }
            throw new NotImplementedException("AddressFamily: " + addressFamily);
        }

        public EndPoint RemoteEndPoint { get; private set; }

        public AddressFamily AddressFamily { get; private set; }

        public bool Connected { get; private set; }

        private void EnsureNotDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(this.GetType().ToString());
        }

        private void EnsureConnected()
        {
            if (!Connected)
                throw new SocketException((int)SocketError.NotConnected);
        }

        public void UpgradeToSSL(string hostName)
        {
            // Requires a completed Connect. The TLS handshake then runs over the tunnelled stream
            // to the target, and hostName is the name the server certificate is checked against.
            streamSocket.UpgradeToSslAsync(SocketProtectionLevel.Ssl, new HostName(hostName)).AsTask().GetAwaiter().GetResult();
        }

        public void Connect(EndPoint remoteEP)
        {
            // Only an IPEndPoint is accepted; any other EndPoint type makes the cast throw.
            IPEndPoint ep = (IPEndPoint)remoteEP;

            // Reconnecting drops the old stream and clears Connected before the new proxy session
            // starts.
            if (streamSocket != null)
            {
                streamSocket.Dispose();
                streamSocket = null;
                Connected = false;
            }

            StreamSocket conn = Socks5Helper.ConnectProxy(config.Proxy, config.Login, config.Password);

            if (disposed)
                throw new ObjectDisposedException(this.GetType().ToString());

            try
            {
                // RemoteEndPoint receives the address and port the proxy reports in its CONNECT
                // reply.
                RemoteEndPoint = Socks5Helper.Connect(conn, ep);
                if (disposed)
                    throw new ObjectDisposedException(this.GetType().ToString());
                streamSocket = conn;
            }
            catch (ObjectDisposedException)
            {
                conn.Dispose();
                throw;
            }
            catch (Exception e)
            {
                conn.Dispose();
                // Any other failure becomes a SocketException that carries the original HResult.
                throw new SocketException(e.HResult);
            }

            // Connected turns true only after streamSocket holds the new connection.
            Connected = true;
        }

        public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
        {
            EnsureNotDisposed();
            return _Connect.BeginInvoke(remoteEP, callback, state);
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            _Connect.EndInvoke(asyncResult);
        }

        public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            EnsureConnected();

            // Blocks until the write completes and returns the byte count from WriteAsync;
            // socketFlags is not used.
            return (int)streamSocket.OutputStream.WriteAsync(buffer.AsBuffer(offset, size)).AsTask().GetAwaiter().GetResult();
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            EnsureNotDisposed();
            return _Send.BeginInvoke(buffer, offset, size, socketFlags, callback, state);
        }

        public int EndSend(IAsyncResult asyncResult)
        {
            return _Send.EndInvoke(asyncResult);
        }

        public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            try
            {
                EnsureConnected();
                // SocketFlags.Partial lets the read return as soon as any data arrive; otherwise
                // it waits for size bytes or end of stream.
                InputStreamOptions options = ((socketFlags & SocketFlags.Partial) == SocketFlags.Partial) ? InputStreamOptions.Partial : InputStreamOptions.None;

                IBuffer ibuf = streamSocket.InputStream.ReadAsync(buffer.AsBuffer(offset, size), (uint)size, options).AsTask().GetAwaiter().GetResult();

                return (int)ibuf.Length;
            }
            catch (Exception)
            {
                // Any exception, including not being connected, yields 0, which callers cannot
                // tell apart from end of stream.
                return 0;
            }
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            EnsureNotDisposed();
            return _Receive.BeginInvoke(buffer, offset, size, socketFlags, callback, state);
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            return _Receive.EndInvoke(asyncResult);
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Bind(EndPoint localEP)
        {
            EnsureNotDisposed();
        }

        public void Listen(int backlog)
        {
            EnsureNotDisposed();
        }

        private Socks5Socket Accept()
        {
            while (true)
            {
                EnsureNotDisposed();
                Task.Delay(100).GetAwaiter().GetResult();
            }
        }

        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            EnsureNotDisposed();
            return _Accept.BeginInvoke(callback, state);
        }

        public ISocket EndAccept(IAsyncResult asyncResult)
        {
            return _Accept.EndInvoke(asyncResult);
        }

        /// <summary>
        /// The finalizer path, with disposing false, only sets the flag and leaves streamSocket
        /// alone; Dispose also marks the socket as not connected.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (streamSocket != null)
                {
                    streamSocket.Dispose();
                    streamSocket = null;
                }

                Connected = false;               
            }

            disposed = true;
        }

        ~Socks5Socket()
        {
            Dispose(false);
        }
    }
}
