using System;
using System.Collections.Generic;

namespace Cyreza.FirmwareUpdater.Do
{
    /// <summary>
    /// Orders strings by length first, then alphabetically (ignoring case), so port names sort
    /// as COM2, COM10 rather than COM10, COM2.
    /// </summary>
    internal class StringComparerWithLength : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            if (x == null || y == null)
                return (x == null ? 0 : 1) - (y == null ? 0 : 1);

            if (x.Length != y.Length)
                return x.Length.CompareTo(y.Length);

            return StringComparer.OrdinalIgnoreCase.Compare(x, y);
        }
    }
}
