using System.Collections.Generic;
using System.Linq;

namespace Shared.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Comma-separated items; a null collection prints as "null".
        /// </summary>
        public static string ToArrayString<T>(this IEnumerable<T> items)
        {
            return items == null ? "null" : string.Join(", ", items);
        }

        /// <summary>
        /// Same items in the same order.
        /// </summary>
        public static bool ContentEquals(this IEnumerable<string> items, IEnumerable<string> other)
        {
            return items.SequenceEqual(other);
        }

        /// <summary>
        /// Same keys, each with an equal value.
        /// </summary>
        public static bool ContentEquals(this Dictionary<string, object> items, Dictionary<string, object> other)
        {
            return items.Count == other.Count &&
                   items.All(pair => other.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));
        }
    }
}
