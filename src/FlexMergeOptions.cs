/*
 * Byte-sized options with values None and ConvertToArray, numbered 0 and 1.
 */
namespace V.DB
{
    public enum FlexMergeOptions : byte
    {
        None = 0,
        ConvertToArray = 1
    }
}
