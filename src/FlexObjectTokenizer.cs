/*
 * Creates FlexObjectTokens for a type T, pairing a path with typeof(T)'s hash.
 */
using V.DB.Messages;

namespace V.DB
{
    internal static class FlexObjectTokenizer
    {
        public static FlexObjectToken GetToken<T>(string[] path)
        {
            return FlexObjectTokenizer<T>.GetToken(new VPath(VPath.NoCacheId, path));
        }
    }

    internal static class FlexObjectTokenizer<T>
    {
        static int TypeHashCode { get; }
        static PathEqualityComparer PathComparer { get; }

        /// <summary>
        /// A generic static constructor runs once per closed T, so each type's hash is computed
        /// only once.
        /// </summary>
        static FlexObjectTokenizer()
        {

            TypeHashCode = typeof(T).GetHashCode();
        }
        public static FlexObjectToken GetToken(VPath path)
        {
            return new FlexObjectToken(path, TypeHashCode);
        }
    }
}
