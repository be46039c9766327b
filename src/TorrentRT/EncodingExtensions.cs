/*
 * Adds a GetString overload that decodes an entire byte array with an encoding.
 */
using System.Text;

namespace TorrentRT {
	static class EncodingExtensions {
		public static string GetString(this Encoding e, byte[] data)
		{
			return e.GetString(data, 0, data.Length);
		}		
	}
}
