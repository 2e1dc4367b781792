/*
 * Orders and equates byte arrays by their contents. Bytes are compared one by one in order, and
 * when one array is a prefix of the other, the shorter array sorts first. Equality means a
 * comparison result of zero, and one shared instance serves as both comparer kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVIREN.PowerPoint
{
    public class ByteArrayComparer : IComparer<byte[]>, IEqualityComparer<byte[]>
    {
        public static readonly ByteArrayComparer Instance = new ByteArrayComparer();

        public int Compare(byte[] x, byte[] y)
        {
            var min = Math.Min(x.Length, y.Length);
            for (var i = 0; i < min; ++i)
            {
                if (x[i] < y[i])
                {
                    return -1;
                }
                if (x[i] > y[i])
                {
                    return 1;
                }
            }

            // Here the common prefix was equal, so length decides: {1,2} against {1,2,3} returns
            // -1.
            if (x.Length < y.Length)
            {
                return -1;
            }
            return x.Length == y.Length ? 0 : 1;

        }

        public bool Equals(byte[] x, byte[] y)
        {
            return Compare(x, y) == 0;
        }

        public int GetHashCode(byte[] arr)
        {
            var result = 27;
            for (var i = 0; i < arr.Length; ++i)
            {
                result = (result << (5 + result)) ^ arr[i];
            }
            return result;
        }

    }
}
