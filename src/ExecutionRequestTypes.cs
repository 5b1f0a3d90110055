/*
 * The three execution kinds, numbered 15 to 17 as in ClientRequests.
 */
namespace V.DB
{
    public enum ExecutionRequestTypes : byte
    {
        ExecutePut = 15,
        ExecutePatch = 16,
        ExecuteDelete = 17
    }
}
