/*
 * Identifies an item by a path paired with a CLR type's hash code, and provides the equality rules
 * for such tokens. The comparer treats a path id above VPath.TempId as enough on its own: equal
 * ids with equal type hashes match without comparing parts. Otherwise the ids and type hashes must
 * still match, and the parts are compared segment by segment.
 */
using System.Collections.Generic;
using V.DB.Messages;

namespace V.DB
{
    public readonly struct FlexObjectToken
    {
        public readonly VPath Path;
        public readonly int TypeHashCode;

        public FlexObjectToken(VPath path, int typeHashCode)
        {
            Path = path;
            TypeHashCode = typeHashCode;
        }
    }

    public class FlexObjectTokenComparer : IEqualityComparer<FlexObjectToken>
    {
        public static FlexObjectTokenComparer Instance { get; } = new FlexObjectTokenComparer();
        private static PathEqualityComparer PathComparer { get; }

        static FlexObjectTokenComparer()
        {
            PathComparer = PathEqualityComparer.Instance;
        }

        public bool Equals(FlexObjectToken x, FlexObjectToken y)
        {
            // A token with a null path equals only another null-path token that has the same type
            // hash.
            if (x.Path == null)
            {
                return y.Path == null && x.TypeHashCode == y.TypeHashCode;
            }

            if (y.Path == null)
            {
                return false;
            }

            if (x.Path.PathId > VPath.TempId && x.Path.PathId == y.Path.PathId && x.TypeHashCode == y.TypeHashCode)
            {
                return true;
            }

            if (x.Path.PathId != y.Path.PathId)
            {
                return false;
            }

            if (x.TypeHashCode != y.TypeHashCode)
            {
                return false;
            }

            return PathComparer.Equals(x.Path.PathParts, y.Path.PathParts);

        }

        /// <summary>
        /// Mirrors Equals: the hash is id-based above TempId and parts-based otherwise, and falls
        /// back to the type hash alone when the path or its parts are null.
        /// </summary>
        public int GetHashCode(FlexObjectToken obj)
        {
            if (obj.Path != null && obj.Path.PathId > VPath.TempId)
            {
                return obj.Path.PathId + obj.TypeHashCode;
            }

            if (obj.Path == null || obj.Path.PathParts == null)
            {
                return obj.TypeHashCode;
            }

            return PathComparer.GetHashCode(obj.Path.PathParts) + obj.TypeHashCode;
        }
    }
}
