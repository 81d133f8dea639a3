/*
 * Reports true when a collection is null, empty, or holds any null element.
 */
using System.Collections.Generic;
using System.Linq;

namespace CollectionExtensions
{
	internal static class NullCheckExtensions
	{
		public static bool ContainsNullOrEmpty<T>(this ICollection<T> collection)
		{
			return collection == null || collection.Count == 0 || collection.Any(item => item == null);
		}
	}
}
