/*
 * Lets the example and the tests hold a direct or a proxied connection in one variable and drive
 * it through Begin/End pairs, with a synchronous Receive, Close and a TLS upgrade alongside.
 */
using System;
using System.Net;

namespace System.Net.Sockets
{
    /// <summary>
    /// The members Socket and Socks5Socket share, so a caller can use either.
    /// </summary>
    public interface ISocket : IDisposable
    {
        EndPoint RemoteEndPoint { get; }
        AddressFamily AddressFamily { get; }
        bool Connected { get; }
        IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state);
        void EndConnect(IAsyncResult asyncResult);
        IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);
        int EndSend(IAsyncResult asyncResult);
        int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags);
        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);
        int EndReceive(IAsyncResult asyncResult);
        void Bind(EndPoint localEP);
        void Listen(int backlog);
        IAsyncResult BeginAccept(AsyncCallback callback, object state);
        /// <summary>
        /// An accepted connection is handed back as another ISocket.
        /// </summary>
        ISocket EndAccept(IAsyncResult asyncResult);
        /// <summary>
        /// host is the name the peer's certificate is checked against; the TLS test passes
        /// "localhost".
        /// </summary>
        void UpgradeToSSL(string host);
        void Close();
    }
}
