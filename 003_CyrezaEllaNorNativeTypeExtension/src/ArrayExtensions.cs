using System;

namespace Cyreza.EllaNor.NativeTypeExtensions
{
    public static class ArrayExtensions
    {
        public static void CopySubset<T>(T[] source, T[] target, int sourceIndex, int targetIndex, int length) 
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");
            // An empty source array always fails here, so nothing can be copied from it.
            if (sourceIndex < 0 || sourceIndex >= source.Length)
                throw new ArgumentOutOfRangeException("sourceIndex");
            if (targetIndex < 0 || targetIndex >= target.Length)
                throw new ArgumentOutOfRangeException("targetIndex");
            // Throws an exception if any out of range conditions are triggered.
            if (targetIndex + length > target.Length || sourceIndex + length > source.Length)
                throw new ArgumentOutOfRangeException("length");

            // A zero length passes all checks and copies nothing; negative length also copies
            // nothing, but start indexes must still lie inside both arrays, even when empty.
            for (int i = 0; i < length; i++)
            {
                target[targetIndex + i] = source[sourceIndex + i];
            }
        }
    }
}
