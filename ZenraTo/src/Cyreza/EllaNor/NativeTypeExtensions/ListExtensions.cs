/*
 * Returns a new list with each distinct item once, in first-seen order; the input list is left
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyreza.EllaNor.NativeTypeExtensions
{
    public static class ListExtensions
    {
        public static List<T> Distinct<T>(List<T> list)
        {
            if (list == null) 
                throw new ArgumentNullException("list");
            var returnValue = new List<T>();
            foreach (var item in list)
            {
                // Contains rescans the result with default equality for every item, so the work
                // grows with the square of the count.
                if (!returnValue.Contains(item))
                    returnValue.Add(item);
            }
            return returnValue;
        }
    }
}
