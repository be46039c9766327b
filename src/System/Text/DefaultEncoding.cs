/*
 * Shares one Windows-1252 encoding for proxy logins and datagram writers.
 */
using System.Text;
namespace System.Text
{
    class DefaultEncoding
    {
        public static readonly Encoding Instance = Encoding.GetEncoding("Windows-1252");
    }
}
