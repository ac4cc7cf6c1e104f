/*
 * Adds an IsEmpty check that treats a null list as having no items; as an extension method it can
 * be called on a null reference.
 */
using System.Collections.Generic;
using lorverel.module.order.model;
using lorverel.module.shop.model;

namespace lorverel.util
{
    static class ListExtensions
    {
        public static bool IsEmpty<T>(this List<T> list)
        {
            return list == null || list.Count == 0;
        }
    }
}
