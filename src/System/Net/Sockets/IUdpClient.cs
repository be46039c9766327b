/*
 * Declares a UdpClient-like contract: connect, send to a given or the connected endpoint,
 * Begin/End receive returning the sender by ref, multicast join and close.
 */
using System;
using System.Net;

namespace System.Net.Sockets
{
    public interface IUdpClient : IDisposable
    {
        IPEndPoint Client_RemoteEndPoint { get; }
        void Connect(String host, int port);
        int Send(byte[] dgram, int bytes, IPEndPoint endPoint);
        int Send(byte[] dgram, int bytes);
        IAsyncResult BeginReceive(AsyncCallback requestCallback, object state);
        byte[] EndReceive(IAsyncResult asyncResult, ref IPEndPoint remoteEP);
        void JoinMulticastGroup(IPAddress addr);
        void Close();
    }
}
