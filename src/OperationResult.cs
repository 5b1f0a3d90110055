/*
 * Byte outcome codes of an operation; Unknown takes the top value 255.
 */
namespace V.DB
{
    public enum OperationResult : byte
    {
        Success = 0,
        NoDiff = 1,
        NotAllowed = 2,
        InvalidMask = 3,
        Unknown = 255
    }
}
