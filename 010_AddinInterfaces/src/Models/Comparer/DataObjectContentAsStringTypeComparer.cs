using System;
using System.Collections.Generic;
using System.Linq;
using DotNetUtils;

namespace AddinInterfaces.Models.Comparer
{
    public class DataObjectContentAsStringTypeComparer : IEqualityComparer<DataObjectList>
    {
        /// <summary>
        /// Two null or empty lists are equal. Otherwise the items are compared pairwise as loose
        /// text. A null list beside a non-empty one is not equal.
        /// </summary>
        public bool Equals(DataObjectList one, DataObjectList two)
        {
            if (one.IsNullOrEmpty() && two.IsNullOrEmpty())
            {
                return true;
            }

            if (one == null || two == null)
            {
                return false;
            }

            return two.SequenceEqual(one, new ObjectContentAsStringTypeComparer());
        }

        /// <summary>
        /// Uses the item count, so lists that are equal under this comparer hash alike.
        /// </summary>
        public int GetHashCode(DataObjectList item)
        {
            return item == null ? 0 : item.Count();
        }
    }
}
