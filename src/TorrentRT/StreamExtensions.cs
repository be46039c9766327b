/*
 * Adds BeginRead and EndRead to Stream by running the blocking Stream.Read through a static
 * delegate's BeginInvoke; EndRead takes the IAsyncResult that BeginRead returned and yields the
 * byte count.
 */
using System.IO;
using System;

namespace TorrentRT {
	static class StreamExtensions {
		static Func<Stream, byte[], int, int, int> _Read = Read;
		
		static int Read(this Stream stream, byte[] buffer, int offset, int count)
		{
			return stream.Read(buffer, offset, count);
		}
		public static IAsyncResult BeginRead(this Stream stream, byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return _Read.BeginInvoke(stream, buffer, offset, count, callback, state);
		}
		public static int EndRead(this Stream stream, IAsyncResult ar)
		{
			return _Read.EndInvoke(ar);
		}
	}
}
