/*
 * Extension helpers that wrap LINQ grouping, ordering and slicing, most of them checking the
 * source through Assert first. FwContains filters items by membership in a list and then orders
 * them by that list through FwSort, so callers get items in the list's order. FwTake slices an
 * inclusive range between two key values, and FwFormat renders a count-prefixed, comma-separated
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zaldalor.Utils;

namespace Zaldalor.LINQ
{
    public static class LinqUtils
    {
        public static List<TKey> FwGroupKey<TSource, TKey>(
            this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            Assert.NotNull(source, "FwGroupKey source null");
            // Keys come back in order of first appearance because GroupBy keeps first-seen order;
            // e.g. keys a,b,a,c give [a,b,c].
            return source.GroupBy(keySelector).Select(x => x.Key).ToList();
        }

        public static Dictionary<TKey, List<TSource>> FwGroupList<TSource, TKey>(
            this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            Assert.NotNull(source, "FwGroupList source null");

            // Each value list keeps the source order of the items under its key.
            return source.GroupBy(keySelector)
                  .ToDictionary(x => x.Key, x => x.ToList());
        }

        public static IEnumerable<TSource> FwEach<TSource>(
            this IEnumerable<TSource> source, Action<TSource> action)
        {
            Assert.NotNull(source, "FwEach source null");

            foreach (var item in source)
                action(item);

            // Runs eagerly: the action is applied to every item before returning. The same source
            // is returned for chaining, so a lazy source is enumerated again by the next caller.
            return source;
        }



        public static IEnumerable<TSource> FwContains<TSource, TComp>(
                   this IEnumerable<TSource> source, 
                   Func<TSource,TComp> selector, IEnumerable<TComp> comp)
        {
            Assert.NotNull(source, "FwContains source null");

            // comp is scanned once per source item here and enumerated again by FwSort.
            return source.Where(x => comp.Contains(selector(x)))
                         .FwSort(selector, comp);
        }

        public static IEnumerable<TSource> FwSort<TSource>(this IEnumerable<TSource> source)
        {
            Assert.NotNull(source, "FwSort source null");
            return source.OrderBy(x => x);
        }

        public static IEnumerable<TSource> FwSort<TSource, TComp>(
                this IEnumerable<TSource> source, Func<TSource, TComp> selector, IEnumerable<TComp> comp)
        {
            return source.FwSort(selector, comp.ToArray());
        }

        public static IEnumerable<TSource> FwSort<TSource, TComp>(
            this IEnumerable<TSource> source, Func<TSource, TComp> selector, params TComp[] comp)
        {
            Assert.NotNull(source, "FwSort source null");
            List<TComp> order = comp.ToList();
            // OrderBy is stable, so items at the same position keep their source order. E.g. comp
            // [B,A] with items A1,C,B,A2 gives B,A1,A2,C: C is not in comp, gets int.MaxValue and
            // sorts last.
            return source.OrderBy(x =>
            {
                int index = order.IndexOf(selector(x));
                if (index >= 0) return index;
                return int.MaxValue;
            });
        }

        public static IEnumerable<TSource> FwTake<TSource,T>(
            this IEnumerable<TSource> source, Func<TSource,T> selector, T from, T to)
        {
            // Count() enumerates the whole source, and ToList enumerates it again.
            Assert.IsTrue(source.Count() > 0, "FwTake source empty");
            List<TSource> list = source.ToList();

            int fromIndex = list.FindIndex(x => selector(x).Equals(from));
            Assert.IsTrue(fromIndex > -1, "FwTake from '{0}' not found", from);

            // The search for to starts at fromIndex, so to must occur at or after from. When from
            // equals to, the same element matches and one item is taken.
            int toIndex = list.FindIndex(fromIndex, x => selector(x).Equals(to));
            Assert.IsTrue(toIndex > -1, "FwTake to '{0}' not found Or after from", to);

            // Example: keys x,a,b,c with from a and to c give fromIndex 1 and toIndex 3, so
            // Take(3) yields a,b,c. The slice is taken from source, not from list, so a source
            // that changes between enumerations can yield other items.
            return source.Skip(fromIndex).Take(toIndex-fromIndex+1);
        }

        public static string FwFormat<TSource>(this IEnumerable<TSource> source, Func<TSource, object> selector)
        {
            int count = source.Count();
            var sb = new System.Text.StringBuilder(count * 10);
            // Example: three items selecting 1, 2 and 3 give "3,1,2,3,", with a trailing comma.
            sb.AppendFormat("{0},", count);
            source.Select(selector).FwEach(x => sb.AppendFormat("{0},", x));
            return sb.ToString();
        }

        public static bool FwNothing<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate)
        {
            // Returns true for an empty source, since Any is then false.
            return !source.Any(predicate);
        }

    }
}
