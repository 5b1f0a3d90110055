/*
 * Byte result codes for a request; 1 and 3 have no member and Unknown is 255.
 */
namespace V.DB
{
    public enum RequestResultTypes : byte
    {
        Success = 0,
        NotAllowed = 2,
        NotProcessed = 4,
        Timeout = 5,
        BadMessage = 6,
        Rejected = 7,
        Unknown = 255
    }
}
