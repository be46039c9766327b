/*
 * Provides a WriteLine taking a format and arguments that discards them.
 */
namespace TorrentRT {
	class Console {
		public static void WriteLine(string format, params object[] args)
		{
		}
	}
}
