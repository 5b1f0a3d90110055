/*
 * Compares string-array paths and hashes them consistently with that comparison. Equals needs the
 * same length and segment-by-segment string equality, and CanInflate additionally lets a "*"
 * segment in the second path match any segment. Both arrays must be non-null.
 */
using System.Collections.Generic;

namespace V.DB
{
    public class PathEqualityComparer : IEqualityComparer<string[]>
    {
        public static PathEqualityComparer Instance { get; } = new PathEqualityComparer();
        public bool Equals(string[] x, string[] y)
        {
            if (x.Length != y.Length)
            {
                return false;
            }

            for (int i = x.Length - 1; i >= 0; i--)
            {
                if (x[i] != y[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// ["a","b"] against ["*","b"] gives true, but the wildcard counts only in wildCardPath,
        /// and lengths must still match.
        /// </summary>
        internal bool CanInflate(string[] pathToInflate, string[] wildCardPath)
        {
            if (pathToInflate.Length != wildCardPath.Length)
            {
                return false;
            }

            for (int i = pathToInflate.Length - 1; i >= 0; i--)
            {
                if (pathToInflate[i] != wildCardPath[i] && wildCardPath[i] != FlexObject.Wildcard)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Arrays of length up to four use fixed formulas, and longer ones fold h = h * 23 +
        /// segment hash. Each formula depends only on the segment values, so equal arrays hash
        /// alike. Segments must be non-null.
        /// </summary>
        public int GetHashCode(string[] obj)
        {
            switch (obj.Length)
            {
                case 0:
                    return 17;
                case 1:
                    return 17 * obj[0].GetHashCode();
                case 2:
                    return (17 * obj[1].GetHashCode() * 23) + obj[0].GetHashCode();
                case 3:
                    return (17 * obj[2].GetHashCode() * 23) + (obj[1].GetHashCode() * 23) + obj[0].GetHashCode();
                case 4:
                    return (17 * obj[3].GetHashCode() * 23)
                        + (obj[2].GetHashCode() * 23) + (obj[1].GetHashCode() * 23) + obj[0].GetHashCode();
                default:
                    var h = 17;
                    for (int i = 0; i < obj.Length; i++)
                    {
                        h = h * 23 + obj[i].GetHashCode();
                    }

                    return h;
            }

        }
    }
}
