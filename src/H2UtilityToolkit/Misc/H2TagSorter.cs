/*
 * Non-generic IComparer that orders Tag objects by Path using the culture-sensitive
 * string.CompareTo; a non-Tag argument throws InvalidCastException.
 */
using System;
using System.Collections.Generic;
using H2UtilityToolkit.Essentials;
using System.Collections;

namespace H2UtilityToolkit.Misc
{
    public class H2TagSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            return ((Tag)x).Path.CompareTo(((Tag)y).Path);
        }
    }
}
