/*
 * The three shapes a flex object reports through IFlexObject.Type.
 */
namespace V.DB
{
    public enum FlexObjectTypes : byte
    {
        Object = 0,
        Value = 1,
        Array = 2
    }
}
