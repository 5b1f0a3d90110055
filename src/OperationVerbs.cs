/*
 * Defines the accepted operation verbs as strings equal to their own names and checks a verb
 * against them.
 */
namespace V.DB
{
    public static class OperationVerbs
    {
        public const string PUT = nameof(PUT);
        public const string PATCH = nameof(PATCH);
        public const string DELETE = nameof(DELETE);

        /// <summary>
        /// The string comparison is ordinal and case-sensitive, so "put" or null returns false.
        /// </summary>
        internal static bool Validate(string verb)
        {
            if (verb == PUT || verb == DELETE || verb == PATCH)
            {
                return true;
            }

            return false;
        }
    }
}
