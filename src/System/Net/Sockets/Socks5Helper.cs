/*
 * Speaks the client side of SOCKS5 over a WinRT StreamSocket, blocking on each async operation.
 * ConnectProxy opens the TCP session to the proxy and settles authentication, either none or
 * username and password, then hands the caller an owned socket. That socket is then passed to
 * Connect or Bind, which write one request and parse the proxy's reply into the endpoint it
 * reports. A nonzero reply status goes through ThrowError, which maps it to a message from
 * ErrorMsgs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using Windows.Networking.Sockets;
using Windows.Networking;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
namespace System.Net.Sockets
{
    class Socks5Helper
    {

        /// <summary>
        /// Indexed by the reply status byte: code 5 gives "Connection refused.", and a code of 10
        /// or more, such as 12, gives "Proxy error code: 12".
        /// </summary>
        private static string[] ErrorMsgs = new string[] 
        {
            "Operation completed successfully.",
            "General SOCKS server failure.",
            "Connection not allowed by ruleset.",
            "Network unreachable.",
            "Host unreachable.",
            "Connection refused.",
            "TTL expired.",
            "Command not supported.",
            "Address type not supported.",
            "Unknown error."
        };

        /// <summary>
        /// Limits only the TCP connect to the proxy; the handshake reads that follow have no
        /// timeout.
        /// </summary>
        const int ConnectionTimeoutMsec = 5000;

        public static void ThrowError(int code)
        {
            throw new Exception(code < ErrorMsgs.Length ? ErrorMsgs[code] : "Proxy error code: " + code);
        }

        private static IPEndPoint ResolveDnsEndPoint(DnsEndPoint dnsEndPoint)
        {
            // Takes whichever address DNS lists first, IPv4 or IPv6.
            var ip = Dns.GetHostEntry(dnsEndPoint.Host).AddressList.First();
            return new IPEndPoint(ip, dnsEndPoint.Port);
        }



        private static int Send(StreamSocket socket, IBuffer buffer)
        {
            return (int)socket.OutputStream.WriteAsync(buffer).AsTask().GetAwaiter().GetResult();
        }

        private static int Receive(StreamSocket socket, IBuffer buffer,int count)
        {
            // With Partial the read returns as soon as any bytes arrive, so count is only a
            // maximum and the result is the number of bytes actually read.
            IBuffer ibuf=socket.InputStream.ReadAsync(buffer, (uint)count, InputStreamOptions.Partial).AsTask().GetAwaiter().GetResult();

            return (int)ibuf.Length;
        }


        public static StreamSocket ConnectProxy(EndPoint proxy, string login, string password)
        {
            if (proxy == null)
                throw new ArgumentNullException("proxy");

            IPEndPoint ipep;
            if (proxy is IPEndPoint)
                ipep = (IPEndPoint)proxy;
            else if (proxy is DnsEndPoint)
                ipep = ResolveDnsEndPoint((DnsEndPoint)proxy);
            else
                throw new ArgumentException("Unknown EndPoint type. Use IPEndPoint or DnsEndPoint", "proxy");

            // The socket belongs to this method until it is returned; the outer catch disposes it
            // on any failure.
            var conn = new StreamSocket();
            try
            {
                using (var cts = new CancellationTokenSource(ConnectionTimeoutMsec))
                {
                    try
                    {
                        // AsTask with the token makes the 5000 ms cancellation surface as
                        // TaskCanceledException, which is rethrown as a SocketException with
                        // TimedOut.
                        conn.ConnectAsync(ipep.Address.HostName, ipep.Port.ToString()).AsTask(cts.Token).GetAwaiter().GetResult();
                    }
                    catch (TaskCanceledException)
                    {
                        throw new SocketException((int)SocketError.TimedOut);
                    }
                }

                // One stream and writer serve both the greeting and the login message; buf holds
                // the replies and the encoded login and password.
                using (var ms = new MemoryStream(256))
                using (var writer = new BinaryWriter(ms))
                {
                    // Greeting: version 5, two methods offered, 0 (no authentication) and 2
                    // (username and password). Both are offered even when login is null; a null
                    // login fails only if the server picks method 2.
                    writer.Write((byte)5);
                    writer.Write((byte)2);
                    writer.Write((byte)0);
                    writer.Write((byte)2);
                    Send(conn, ms.GetWindowsRuntimeBuffer());

                    var buf = new byte[256];
                    // The server answers with two bytes, its version and the chosen method; 0xff
                    // means it accepts neither method.
                    if (Receive(conn, buf.AsBuffer(), 2) != 2)
                        throw new Exception("Bad response received");

                    if (buf[1] == 0xff)
                        throw new Exception("No applicable authentication method available");

                    switch (buf[1])
                    {
                        case 0://  No Auth
                            break;
                        case 2://  User/Password Auth [RFC1929]

                            if (login == null)
                                throw new System.Exception("Login required");

                            var enc = DefaultEncoding.Instance;

                            // Truncating to zero also moves the position back to 0, so the login
                            // message replaces the greeting instead of following it.
                            ms.SetLength(0);
                            // Login message: version 1, login length byte, login bytes, password
                            // length byte, password bytes. Windows-1252 is single-byte, so "user"
                            // encodes to 4 bytes and the length byte is 4.
                            writer.Write((byte)1);
                            int count = enc.GetBytes(login, 0, login.Length, buf, 0);
                            writer.Write((byte)(count));
                            writer.Write(buf, 0, count);
                            count = enc.GetBytes(password, 0, password.Length, buf, 0);
                            writer.Write((byte)(count));
                            writer.Write(buf, 0, count);
                            Send(conn, ms.GetWindowsRuntimeBuffer());

                            if (Receive(conn, buf.AsBuffer(), 2) != 2)
                                throw new Exception("Bad response received");

                            // The second reply byte is the status; 0 means the login was accepted.
                            if (buf[1] != 0)
                                throw new System.UnauthorizedAccessException("Bad login or password");
                            break;
                        default:
                            throw new Exception("Invalid authentication method proposed by server: #" + buf[1]);
                    }
                }
            }
            catch (Exception)
            {
                conn.Dispose();
                throw;
            }
            return conn;

        }

        /// <summary>
        /// Sends a command on an authenticated connection from ConnectProxy: 0x02 for Tcp and 0x03
        /// for any other protocol. The request carries localEP as the address, and the return value
        /// is the address and port the proxy reports.
        /// </summary>
        public static IPEndPoint Bind(StreamSocket connection, IPEndPoint localEP, System.Net.Sockets.ProtocolType protocolType)
        {
            using (MemoryStream ms = new MemoryStream(256))
            using (var reader = new BinaryReader(ms))
            using (var writer = new BinaryWriter(ms))
            {
                ms.SetLength(0);
                writer.Write((byte)5);
                writer.Write((protocolType == System.Net.Sockets.ProtocolType.Tcp) ? (byte)0x02 : (byte)0x03);
                writer.Write((byte)0);
                var addr = localEP.Address.GetAddressBytes();
                // Address type 1 marks a 4-byte IPv4 address and 4 marks a 16-byte IPv6 address.
                writer.Write((addr.Length == 4) ? (byte)1 : (byte)4);
                writer.Write(addr);
                // The port is written big-endian: 5000 (0x1388) becomes 0x13 then 0x88.
                writer.Write((byte)(localEP.Port >> 8));
                writer.Write((byte)localEP.Port);
                Send(connection, ms.GetWindowsRuntimeBuffer());

                // Stretching the length to the full 256-byte capacity gives the receive buffer
                // room for the whole reply. Trimming it to count afterwards makes a read past the
                // reply end of stream.
                ms.SetLength(ms.Capacity);
                int count = Receive(connection, ms.GetWindowsRuntimeBuffer(), ms.Capacity);
                ms.SetLength(count);
                // Skips the version byte at offset 0; the status comes next.
                ms.Seek(1, SeekOrigin.Begin);
                byte response = reader.ReadByte();
                if (response != 0)
                    ThrowError(response);
                reader.ReadByte();
                var type = reader.ReadByte();
                byte[] remoteAddr;
                switch (type)
                {
                    case 1:
                        remoteAddr = reader.ReadBytes(4);
                        break;
                    case 4:
                        remoteAddr = reader.ReadBytes(16);
                        break;
                    default:
                        throw new Exception("Unexpected relay address type. Expected IPv4 or IPv6");
                }
                // Rebuilds the big-endian port: 0x13 << 8 + 0x88 = 5000.
                var remotePort = (reader.ReadByte() << 8) + reader.ReadByte();
                return new IPEndPoint(new IPAddress(remoteAddr), remotePort);
            }
        }


        /// <summary>
        /// Same exchange as Bind but with command 1 (CONNECT) and the target endpoint as the
        /// address. It returns the endpoint the proxy reports in its reply, not remoteEndPoint.
        /// </summary>
        internal  static IPEndPoint Connect(StreamSocket connection, IPEndPoint remoteEndPoint)
        {
            using (MemoryStream ms = new MemoryStream(256))
            using (BinaryReader reader = new BinaryReader(ms))
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                ms.SetLength(0);
                writer.Write((byte)5);
                writer.Write((byte)1);
                writer.Write((byte)0);
                var addr = remoteEndPoint.Address.GetAddressBytes();
                writer.Write((addr.Length==4)? (byte)1 :(byte)4);
                writer.Write(addr);
                writer.Write((byte)(remoteEndPoint.Port >> 8));
                writer.Write((byte)remoteEndPoint.Port);
                Send(connection, ms.GetWindowsRuntimeBuffer());

                ms.SetLength(ms.Capacity);
                int count = Receive(connection, ms.GetWindowsRuntimeBuffer(), ms.Capacity);
                ms.SetLength(count);
                ms.Seek(1, SeekOrigin.Begin);
                byte response = reader.ReadByte();//response
                if (response != 0)
                    ThrowError(response);
                reader.ReadByte();//rsv
                var type = reader.ReadByte();
                byte[] remoteAddr;
                switch (type)
                {
                    case 1:
                        remoteAddr = reader.ReadBytes(4);
                        break;
                    case 4:
                        remoteAddr = reader.ReadBytes(16);
                        break;
                    default:
                        throw new System.Exception("Unexpected relay address type. Expected IPv4 or IPv6");
                }
                var remotePort = (reader.ReadByte() << 8) + reader.ReadByte();
                return new IPEndPoint(new IPAddress(remoteAddr), remotePort);
            }
        }

        
    }
}
