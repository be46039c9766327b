/*
 * Parses the command line, then takes one of two paths. With no --echo it opens a TCP connection,
 * sends TEXT and prints what a single receive returns; the connection is direct through the
 * library's Socket, or through a Socks5Socket when --proxy is given. With --echo it points the
 * shared Configuration.EchoServer at the given endpoint, sends TEXT as one datagram through a
 * Socks5UdpClient, and prints the first reply with its sender. Bad arguments print the usage and
 * exit with 2, any later exception prints its message and exits with 1, and success exits with 0.
 */
extern alias Lib;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lib::System.Net.Sockets;
using Configuration = Lib::System.Net.Sockets.Configuration;
using Socket = Lib::System.Net.Sockets.Socket;

/// <summary>
/// Plays the library's caller: sends TEXT over TCP (directly or through a SOCKS5 proxy) or over
/// UDP through a SOCKS5 proxy, and prints the reply.
/// </summary>
static class Example
{
    const string Usage = "usage: Example tcp HOST PORT TEXT [--proxy HOST:PORT [--login USER PASSWORD]]\n" +
                         "       Example udp HOST PORT TEXT --proxy HOST:PORT --echo HOST:PORT";

    static IPAddress Resolve(string host)
    {
        // Takes the first IPv4 address; a host with none makes First throw
        // InvalidOperationException, which Main reports with exit code 1.
        return Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
    }

    static IPEndPoint ParseEndPoint(string text)
    {
        // Exactly one colon is accepted, so "localhost:1080" splits in two. An IPv6 literal or a
        // missing port throws FormatException here, and int.Parse throws the same for a
        // non-numeric port.
        var parts = text.Split(':');
        if (parts.Length != 2)
            throw new FormatException(text);
        return new IPEndPoint(Resolve(parts[0]), int.Parse(parts[1]));
    }

    static int Main(string[] args)
    {
        string proxy = null, echo = null, login = null, password = null;
        int port = 0;
        try
        {
            // Options follow the four positional arguments. An option without its value makes
            // args[++i] run past the end, and an empty args fails at args[0]; both
            // IndexOutOfRangeExceptions are caught below as usage errors.
            for (int i = 4; i < args.Length; i++)
                switch (args[i])
                {
                    case "--proxy": proxy = args[++i]; break;
                    case "--echo": echo = args[++i]; break;
                    case "--login": login = args[++i]; password = args[++i]; break;
                    default: throw new FormatException(args[i]);
                }
            // tcp rejects --echo and allows --login only together with --proxy; udp needs both
            // --proxy and --echo and rejects --login. For example "tcp host 80 hi --login u p"
            // sets neither flag and prints the usage.
            bool tcp = args[0] == "tcp" && echo == null && (login == null || proxy != null);
            bool udp = args[0] == "udp" && echo != null && proxy != null && login == null;
            if (!(tcp || udp) || !int.TryParse(args[2], out port))
                throw new FormatException();
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        try
        {
            var config = new Socks5Configuration { Proxy = proxy == null ? null : ParseEndPoint(proxy), Login = login, Password = password };
            var text = Encoding.UTF8.GetBytes(args[3]);
            if (echo == null)
            {
                // The cast gives both branches of the conditional the common type ISocket, so the
                // rest of the block drives either socket the same way.
                using (ISocket socket = proxy == null ? new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                                                      : (ISocket)new Socks5Socket(config, AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // Each End call right after its Begin blocks until that operation finishes, so
                    // connect, send and receive run strictly in order.
                    socket.EndConnect(socket.BeginConnect(new IPEndPoint(Resolve(args[1]), port), null, null));
                    socket.EndSend(socket.BeginSend(text, 0, text.Length, SocketFlags.None, null, null));
                    var reply = new byte[4096];
                    // One receive of up to 4096 bytes. Only what this call returns is printed, and
                    // a peer that closes without answering gives count 0 and an empty line.
                    int count = socket.EndReceive(socket.BeginReceive(reply, 0, reply.Length, SocketFlags.Partial, null, null));
                    Console.WriteLine(Encoding.UTF8.GetString(reply, 0, count));
                }
            }
            else
            {
                // Replaces the shared static endpoint before the client is created.
                Configuration.EchoServer = ParseEndPoint(echo);
                using (var client = new Socks5UdpClient(config, args[1], port))
                {
                    client.Send(text, text.Length);
                    var receiving = client.BeginReceive(null, null);
                    // Waits at most 5000 ms on the handle instead of blocking in EndReceive, which
                    // is called only once the handle signals and fills from with the sender.
                    if (!receiving.AsyncWaitHandle.WaitOne(5000))
                        throw new TimeoutException("No reply in 5 seconds");
                    IPEndPoint from = null;
                    var reply = client.EndReceive(receiving, ref from);
                    Console.WriteLine(Encoding.UTF8.GetString(reply) + " (from " + from + ")");
                }
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
    }
}
