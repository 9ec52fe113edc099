using System;


namespace Cyreza.EllaNor.NativeTypeExtensions
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Copies element by element, so overlapping ranges in the same array copy forward and may
        /// overwrite source items before they are read.
        /// </summary>
        public static void CopySubset<T>(T[] source, T[] target, int sourceIndex, int targetIndex, int length)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");

            // A start index equal to Length is rejected even when length is 0, so an empty array
            // always throws here.
            if (sourceIndex < 0 || sourceIndex >= source.Length)
                throw new ArgumentOutOfRangeException("sourceIndex");

            if (targetIndex < 0 || targetIndex >= target.Length)
                throw new ArgumentOutOfRangeException("targetIndex");

            // A negative length passes these checks and copies nothing.
            if ((targetIndex + length) > target.Length || (sourceIndex + length) > source.Length)
                throw new ArgumentOutOfRangeException("length");

            for (int i = 0; i < length; i++)
                target[targetIndex + i] = source[sourceIndex + i];
        }
    }
}
