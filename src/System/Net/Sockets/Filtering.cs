/*
 * Lets subscribers allow or block remote IP addresses. Handlers are asked in subscription order,
 * the first non-null answer decides, and an address that no handler decides on is allowed.
 */
using System;
using System.Net;

namespace System.Net.Sockets
{
    public class Filtering
    {
        public static event Func<IPAddress, bool?> Filter;


        internal static bool CheckAddress(IPAddress address)
        {
            // Copying the event first means a concurrent unsubscribe cannot null it between the
            // check and the loop.
            var handler =Filter;
            if (handler != null)
                foreach (Func<IPAddress, bool?> func in handler.GetInvocationList())
                {
                    var r = func(address);
                    if (r != null)
                        return (bool)r;
                }

            return true;
        }

        internal static void ThrowIfBlockedAddress(IPAddress address)
        {
            if (!CheckAddress(address))
                throw new SocketException((int)SocketError.SocketError);
        }
    }
}
