/*
 * Checks Socks5Socket against the real proxies started by the shared Proxies fixture. Through
 * danted it connects by address and by DnsEndPoint; through microsocks it logs in with a username
 * and password. It also checks the exceptions for a refused target, an unreachable proxy and wrong
 * or missing credentials, an accept that never yields, and a TLS upgrade. The TLS exchange also
 * runs over the library's plain Socket; the server uses a self-signed certificate made once with
 * openssl and trusted through cert-sync.
 */
extern alias Lib;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Lib::System.Net.Sockets;
using Xunit;
using Socket = Lib::System.Net.Sockets.Socket;

/// <summary>
/// Joining the "proxies" collection makes xUnit create one Proxies for all its classes and pass it
/// to the constructor, so the servers start once.
/// </summary>
[Collection("proxies")]
public class Socks5Tests
{
    readonly Proxies proxies;

    public Socks5Tests(Proxies proxies)
    {
        this.proxies = proxies;
    }

    static Socks5Socket NewSocket(EndPoint proxy, string login = null, string password = null)
    {
        var config = new Socks5Configuration { Proxy = proxy, Login = login, Password = password };
        return new Socks5Socket(config, AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    }

    [Fact]
    public void ConnectsThroughProxyWithoutLogin()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The same listener serves both proxy forms, one accepted connection per pass.
        foreach (var proxy in new EndPoint[] { proxies.Dante, new DnsEndPoint("localhost", proxies.Dante.Port) })
            using (var socket = NewSocket(proxy))
                SocketTests.AssertPingPong(socket, listener);
        listener.Stop();
    }

    [Fact]
    public void ConnectsWithLoginAndRefusesBadOrMissingLogin()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var target = SocketTests.EndPointOf(listener);
        using (var socket = NewSocket(proxies.Microsocks, Proxies.Login, Proxies.Password))
            SocketTests.AssertPingPong(socket, listener);
        // The proxy's own refusals pass through Connect as the helper throws them.
        using (var socket = NewSocket(proxies.Microsocks, Proxies.Login, "wrong"))
            Assert.Throws<UnauthorizedAccessException>(() => socket.EndConnect(socket.BeginConnect(target, null, null)));
        // Assert.Throws matches the exact type, so this pins a plain Exception carrying this
        // message, not a subclass.
        using (var socket = NewSocket(proxies.Microsocks))
            Assert.Equal("Login required", Assert.Throws<Exception>(() => socket.EndConnect(socket.BeginConnect(target, null, null))).Message);
        listener.Stop();
    }

    [Fact]
    public void RefusedTargetOrProxyThrows()
    {
        using (var socket = NewSocket(proxies.Dante))
        {
            var closed = new IPEndPoint(IPAddress.Loopback, SocketTests.FreePort());
            Assert.Throws<SocketException>(() => socket.EndConnect(socket.BeginConnect(closed, null, null)));
            // A refused CONNECT leaves the socket unconnected.
            Assert.False(socket.Connected);
        }
        // Nothing listens on the proxy's port, so the refusal comes from reaching the proxy itself
        // and carries ConnectionRefused.
        using (var socket = NewSocket(new IPEndPoint(IPAddress.Loopback, SocketTests.FreePort())))
        {
            var target = new IPEndPoint(IPAddress.Loopback, SocketTests.FreePort());
            var failure = Assert.Throws<SocketException>(() => socket.EndConnect(socket.BeginConnect(target, null, null)));
            Assert.Equal(SocketError.ConnectionRefused, failure.SocketErrorCode);
        }
    }

    [Fact]
    public void AcceptNeverYieldsAndEndsWhenClosed()
    {
        var socket = NewSocket(proxies.Dante);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        socket.Listen(1);
        var accepting = socket.BeginAccept(null, null);
        // No connection arrives within 300 ms; Close then ends the pending accept, whose End call
        // throws ObjectDisposedException.
        Assert.False(accepting.AsyncWaitHandle.WaitOne(300));
        socket.Close();
        Assert.Throws<ObjectDisposedException>(() => socket.EndAccept(accepting));
    }

    /// <summary>
    /// Lazy runs the openssl and cert-sync steps once, when a TLS test first needs the certificate.
    /// </summary>
    static readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(MakeTrustedCertificate);

    static void Run(string program, string arguments, string directory)
    {
        var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true });
        // Both outputs are redirected and read to the end before waiting for exit; a nonzero exit
        // code fails the test.
        process.StandardError.ReadToEnd();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// A self-signed certificate for localhost, in the PKCS#12 form Mono reads, and trusted by
    /// Mono's TLS client through cert-sync. Its subject is new each run, so that an earlier run's
    /// certificate in the store never stands in its place.
    /// </summary>
    static X509Certificate2 MakeTrustedCertificate()
    {
        var directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(directory);
        // The O= part of the subject is the random directory name, which makes it unique per run.
        // The subjectAltName localhost matches the name given to UpgradeToSSL, and the certificate
        // lasts one day.
        Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost/O=" + Path.GetFileName(directory) + " -addext subjectAltName=DNS:localhost -keyout key.pem -out cert.pem", directory);
        Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", directory);
        Run("cert-sync", "--user cert.pem", directory);
        var result = new X509Certificate2(File.ReadAllBytes(Path.Combine(directory, "cert.pfx")), "test");
        // The certificate was loaded from bytes first, so the directory with its key files can be
        // removed.
        Directory.Delete(directory, true);
        return result;
    }

    static void AssertPingPongOverTls(ISocket socket)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        socket.EndConnect(socket.BeginConnect(SocketTests.EndPointOf(listener), null, null));
        using (var peer = listener.AcceptTcpClient())
        using (var tls = new SslStream(peer.GetStream()))
        {
            // The server handshake is started without waiting, so it can answer the client
            // handshake that UpgradeToSSL runs on this thread.
            var handshake = tls.AuthenticateAsServerAsync(certificate.Value);
            socket.UpgradeToSSL("localhost");
            handshake.Wait();
            Assert.Equal("pong", SocketTests.PingPong(socket, tls));
        }
        listener.Stop();
    }

    [Fact]
    public void UpgradesToTlsDirectAndThroughProxy()
    {
        // The same TLS exchange, first over a direct socket, then through danted.
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            AssertPingPongOverTls(socket);
        using (var socket = NewSocket(proxies.Dante))
            AssertPingPongOverTls(socket);
    }
}
