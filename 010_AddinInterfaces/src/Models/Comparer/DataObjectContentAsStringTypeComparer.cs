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
        /// text, so a null list beside a non-empty one reaches SequenceEqual.
        /// </summary>
        public bool Equals(DataObjectList one, DataObjectList two)
        {
            if (one.IsNullOrEmpty() && two.IsNullOrEmpty())
            {
                return true;
            }

            return two.SequenceEqual(one, new ObjectContentAsStringTypeComparer());
        }

        /// <summary>
        /// Uses the reference hash, so lists that are equal under this comparer can still hash
        /// differently.
        /// </summary>
        public int GetHashCode(DataObjectList item)
        {
            return item.GetHashCode();
        }
    }
}
