/*
 * Small List helpers: Swap exchanges two positions in place. InList reports whether any given
 * value is in the list using the list's own equality, and returns false for a null values array.
 */
using System.Collections.Generic;
using System.Linq;

namespace lorverel.util
{
    public static class ListUtils
    {
        public static void Swap<T>(List<T> list, int i, int j)
        {
            var temp = list[j];
            list[j] = list[i];
            list[i] = temp;
        }

        public static bool InList<T>(List<T> list, params T[] objs)
        {
            return objs != null && objs.Any(list.Contains);
        }
    }
}
