/*
 * Provides a WriteLine with an empty body, so output is dropped.
 */
namespace TorrentRT {
	class Trace {
		public static void WriteLine(string data)
		{
		}
	}
}
