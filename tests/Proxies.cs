extern alias Lib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// Starts the real SOCKS5 servers on free loopback ports: danted (no login, CONNECT and UDP
/// ASSOCIATE) with the config file beside the tests, microsocks (username/password), and the
/// echo service's replacement, which Configuration.EchoServer is pointed at.
/// </summary>
public sealed class Proxies : IDisposable
{
    public const string Login = "tester";
    public const string Password = "secret";
    public readonly IPEndPoint Dante = new IPEndPoint(IPAddress.Loopback, SocketTests.FreePort());
    public readonly IPEndPoint Microsocks = new IPEndPoint(IPAddress.Loopback, SocketTests.FreePort());
    public readonly IPEndPoint Echo = new IPEndPoint(IPAddress.Loopback, SocketTests.FreePort());
    readonly string config = Path.GetTempFileName();
    readonly List<Process> started = new List<Process>();

    public Proxies()
    {
        var template = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "danted.conf"));
        File.WriteAllText(config, template.Replace("port = 1080", "port = " + Dante.Port));
        Start("/usr/sbin/danted", "-f " + config + " -N 1", Dante);
        Start("/usr/bin/microsocks", "-i 127.0.0.1 -p " + Microsocks.Port + " -u " + Login + " -P " + Password, Microsocks);
        // Socks5UdpClient asks it again each second, for as long as Mono takes to start it.
        Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EndPointEcho.exe") + " " + Echo.Port, null);
        Lib::System.Net.Sockets.Configuration.EchoServer = Echo;
    }

    void Start(string program, string arguments, IPEndPoint endPoint)
    {
        // Output is not redirected: Mono's asynchronous readers would each hold a pool thread.
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
        var process = Process.Start(info);
        started.Add(process);
        for (int attempt = 0; endPoint != null; attempt++)
        {
            try
            {
                using (var probe = new TcpClient())
                    probe.Connect(endPoint);
                return;
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// SIGTERM, by process id: danted's mother process then stops its children too.
    /// </summary>
    public void Dispose()
    {
        foreach (var process in started)
            Process.Start("kill", process.Id.ToString()).WaitForExit();
        File.Delete(config);
    }
}

[CollectionDefinition("proxies")]
public class ProxiesCollection : ICollectionFixture<Proxies>
{
}
