/*
 * Emulates a blocking stream socket on top of the Windows Runtime StreamSocket and
 * StreamSocketListener. Outgoing use is Connect, then Send and Receive, each blocking on an
 * awaited WinRT call. Listening use is Bind, Listen, then Accept. Incoming connections pass an
 * address filter and are queued as connected Socket instances, which Accept takes under a Monitor
 * lock. Each Begin/End pair runs the matching synchronous method through a delegate, and Dispose
 * wakes blocked Accept callers so they fail.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using System.Collections.Generic;
using System.Globalization;
using TorrentRT;

namespace System.Net.Sockets
{
	public class Socket : ISocket, IDisposable
	{
		global::Windows.Networking.Sockets.StreamSocket streamSocket;
		global::Windows.Networking.Sockets.StreamSocketListener streamSocketListener;
		ManualResetEvent socketQueueEvt;
		Queue<Socket> socketQueue;
		bool disposed;
		
		/// <summary>
		/// Binds each delegate field to its synchronous method; the Begin methods call BeginInvoke
		/// on these and the End methods call EndInvoke, so each asynchronous operation runs the
		/// blocking code on another thread.
		/// </summary>
		private Socket()
		{
			socketQueueEvt = new ManualResetEvent(false);
			_Accept = Accept;
			_Connect = Connect;
			_Receive = Receive;
			_Send = Send;

		}
		/// <summary>
		/// Accepts only SocketType.Stream on IPv4 or IPv6 and throws NotImplementedException
		/// otherwise; protocolType is not examined, and no WinRT socket exists until Connect.
		/// </summary>
		public Socket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType) : this()
		{
			switch(addressFamily) {
				case AddressFamily.InterNetwork:  // IP versione 4
				case AddressFamily.InterNetworkV6: // IP versione 6
					switch(socketType) {
						case SocketType.Stream:
							break;
						default:
							throw new NotImplementedException("SocketType: " + socketType);
					}
					this.AddressFamily = addressFamily;
					break;

				default:
					throw new NotImplementedException("AddressFamily: " + addressFamily);
			}
		}
		/// <summary>
		/// Wraps an already connected WinRT socket from the listener; RemoteEndPoint is built by
		/// parsing its remote address and its port string, e.g. "6881" becomes 6881 under the
		/// invariant culture.
		/// </summary>
		Socket(global::Windows.Networking.Sockets.StreamSocket streamSocket) : this()
		{
			this.streamSocket = streamSocket;
			IPAddress address = IPAddress.Parse(streamSocket.Information.RemoteAddress.CanonicalName);
			int port = int.Parse(streamSocket.Information.RemotePort, CultureInfo.InvariantCulture);
			RemoteEndPoint = new IPEndPoint(address, port);
		}
		/// <summary>
		/// Runs on the listener's event for each incoming connection; rejected addresses are
		/// disposed at once, while accepted ones are queued as connected and one Accept waiter is
		/// woken by Pulse.
		/// </summary>
		void streamSocketListener_ConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
		{
			if (args.Socket != null)
			{
				IPAddress address = IPAddress.Parse(args.Socket.Information.RemoteHostName.CanonicalName);
				if (!Filtering.CheckAddress(address))
				{
					args.Socket.Dispose();
					return;
				}
				lock (socketQueue)
				{
					socketQueue.Enqueue(new Socket(args.Socket) { Connected  = true});
					Monitor.Pulse(socketQueue);
				}
			}
		}
		public EndPoint RemoteEndPoint { get; private set; }
		public bool Connected { get; private set; }
		/// <summary>
		/// Creates the accept queue, with backlog used only as its initial capacity; a second call
		/// throws. It must run before any connection arrives or Accept is called, since both lock
		/// this queue.
		/// </summary>
		public void Listen(int backlog)
		{
			EnsureNotDisposed();
			if (socketQueue != null)
				throw new InvalidOperationException("Socket already listening");
			socketQueue = new Queue<Socket>(backlog);
		}
		void EnsureNotDisposed()
		{
			if (disposed)
				throw new ObjectDisposedException(GetType().ToString());
		}
		void EnsureConnected()
		{
			if (!Connected)
				throw new System.Net.Sockets.SocketException((int)SocketError.NotConnected);
		}


		
		Func<byte[], int, int, SocketFlags, int> _Send;
		
		int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			EnsureConnected();
			return (int)streamSocket.OutputStream.WriteAsync( buffer.AsBuffer(offset, size) ).GetAwaiter().GetResult();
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

		
		
		Func<byte[], int, int, SocketFlags, int> _Receive;
		
		/// <summary>
		/// Blocks on a read into buffer at offset. With SocketFlags.Partial the read may return
		/// once some data is there, e.g. 300 available of 1024 requested yields 300. Any failure,
		/// including not being connected, returns 0 instead of throwing.
		/// </summary>
		public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			int res;
			try {
				EnsureConnected();
				InputStreamOptions options = ((socketFlags & SocketFlags.Partial) == SocketFlags.Partial) ? InputStreamOptions.Partial : InputStreamOptions.None;
				var data = streamSocket.InputStream.ReadAsync(buffer.AsBuffer(offset, size), (uint)size, options).GetAwaiter().GetResult();
				res = (int)data.Length;
			} catch (Exception) {
				res = 0;
			}
			return res;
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

		Action<EndPoint> _Connect;
		/// <summary>
		/// Creates a fresh WinRT socket and blocks while connecting; cancellation surfaces as
		/// ObjectDisposedException and other failures as SocketException carrying the HResult, so
		/// Connected turns true only after success.
		/// </summary>
		void Connect(EndPoint remoteEP)
		{
			IPEndPoint ep = (IPEndPoint)remoteEP;
			streamSocket = new global::Windows.Networking.Sockets.StreamSocket();
			try {
				streamSocket.ConnectAsync(ep.Address.HostName, ep.Port.ToString()).GetAwaiter().GetResult();
			} catch(TaskCanceledException) {
				throw new ObjectDisposedException(GetType().ToString());
			} catch(Exception e) {
				throw new SocketException(e.HResult);
			}
			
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
			
		
		Func<Socket> _Accept;
		Socket Accept()
		{
			EnsureNotDisposed();
			Socket s;
			lock (socketQueue)
			{
				// Waits only while the queue is empty; a connection queued before the call is taken
				// at once, and Dispose wakes the waiters to throw.
				while (socketQueue.Count == 0)
				{
					Monitor.Wait(socketQueue);
					EnsureNotDisposed();
				}
				s = socketQueue.Dequeue();
			}
			return s;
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
		public void Bind(EndPoint localEP)
		{
			EnsureNotDisposed();
			IPEndPoint ep = (IPEndPoint)localEP;
			StreamSocketListener l = new StreamSocketListener();
			// Attaching the handler here routes connections that arrive once bound into the accept
			// queue.
			l.ConnectionReceived += streamSocketListener_ConnectionReceived;
			// The listener is stored only after binding succeeds, and disposed if it fails.
			try {
				l.BindEndpointAsync(ep.Address.HostName, ep.Port.ToString()).GetAwaiter().GetResult();
			} catch {
				l.Dispose();
				throw;
			}
			streamSocketListener = l;
		}
		public AddressFamily AddressFamily { get; private set; }
		public void Close()
		{
			Dispose();
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// With disposing false, as from the finalizer, only the disposed flag is set and managed
		/// members are left alone. PulseAll wakes every Accept waiter, which rechecks disposed and
		/// throws ObjectDisposedException.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (streamSocket != null)
					streamSocket.Dispose();
				streamSocket = null;
				if (streamSocketListener != null)
					streamSocketListener.Dispose();
				streamSocketListener = null;
				if (socketQueueEvt != null)
					socketQueueEvt.Dispose();
				socketQueueEvt = null;
				Connected = false;

			}
			disposed = true;
			if (disposing && socketQueue != null)
				lock (socketQueue)
					Monitor.PulseAll(socketQueue);
		}
		~Socket()
		{
			Dispose(false);
		}

		/// <summary>
		/// Blocks while the connected stream is upgraded to SSL, with host as the name used for
		/// validation.
		/// </summary>
		public void UpgradeToSSL(string host)
		{
			streamSocket.UpgradeToSslAsync( SocketProtectionLevel.Ssl, new HostName(host) ).GetAwaiter().GetResult();
		}

	}
}
