/*
 * Byte-sized match kinds None, ExactOrSmaller and NeedsFilter, numbered 0 to 2.
 */
namespace V.DB.Messages
{
    public enum PushMatchTypes : byte
    {
        None = 0,
        ExactOrSmaller = 1,
        NeedsFilter = 2
    }
}
