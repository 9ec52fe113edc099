/*
 * Extension helpers for arrays: CopySubset validates both ranges, then copies a run of elements
 * between two arrays; SubsetsEqual compares the same index range in two arrays using the element
 * type's default equality.
 */
using System;
using System.Collections.Generic;

namespace Cyreza.EllaNor.NativeTypeExtensions
{
    public static class ArrayExtensions
    {
        public static void CopySubset<T>(this T[] source, T[] target, int sourceIndex, int targetIndex, int length) 
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");
            // Both start indices must name an existing element even when length is zero, so
            // copying to or from an empty array always throws.
            if (sourceIndex < 0 || sourceIndex >= source.Length)
                throw new ArgumentOutOfRangeException("sourceIndex");
            if (targetIndex < 0 || targetIndex >= target.Length)
                throw new ArgumentOutOfRangeException("targetIndex");
            // Throws an exception if any out of range conditions are triggered.
            if (targetIndex + length > target.Length || sourceIndex + length > source.Length)
                throw new ArgumentOutOfRangeException("length");

            // Copies in ascending order; for example, sourceIndex 1, targetIndex 0 and length 3
            // write target[0..2] from source[1..3].
            for (int i = 0; i < length; i++)
            {
                target[targetIndex + i] = source[sourceIndex + i];
            }
        }

        /// <summary>
        /// Whether both arrays hold equal items over the same range; false when either is too short.
        /// </summary>
        public static bool SubsetsEqual<T>(this T[] source, T[] target, int index, int length)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");
            // A bad range returns false instead of throwing, while index equal to both lengths
            // with length zero yields true.
            if (index < 0 || index + length > source.Length || index + length > target.Length)
                return false;

            for (int i = index; i < index + length; i++)
            {
                if (!EqualityComparer<T>.Default.Equals(source[i], target[i]))
                    return false;
            }
            return true;
        }
    }
}
