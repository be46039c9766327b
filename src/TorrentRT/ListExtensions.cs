/*
 * Adds ConvertAll and ForEach to List, building a new converted list or running an action on each
 * element in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorrentRT {
	static class ListExtensions {
		public static List<TDestination> ConvertAll<TSource, TDestination>(this List<TSource> source, Func<TSource, TDestination> converter)
		{
			return new List<TDestination>(source.Select(converter));
		}
		public static void ForEach<T>(this List<T> source, Action<T> action)
		{
			foreach(var o in source)
				action(o);
		}
	}
}
