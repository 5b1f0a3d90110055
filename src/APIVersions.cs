/*
 * Holds string constants naming the API versions, V1 and beta.
 */
namespace V.DB
{
    public static class APIVersions
    {
        public const string V1 = "V1";
        public const string BETA = "beta";
    }
}
