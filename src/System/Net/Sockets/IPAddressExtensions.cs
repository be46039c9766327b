using System;
using System.Net;
using Windows.Networking;

namespace System.Net.Sockets
{
    /// <summary>
    /// The Windows Runtime host name of an address, for the calls that take one.
    /// </summary>
    static class IPAddressExtensions
    {
        extension(IPAddress address)
        {
            public HostName HostName => new HostName(address.ToString());
        }
    }
}
