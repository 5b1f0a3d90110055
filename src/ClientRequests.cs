/*
 * Numbers the request kinds a client can send, one byte each.
 */
namespace V.DB
{
    /// <summary>
    /// Values 7 to 10 and 18 to 19 have no member; ExecutePut to ExecuteDelete share 15 to 17 with
    /// ExecutionRequestTypes.
    /// </summary>
    internal enum ClientRequests : byte
    {

        Love = 0,
        State = 1,
        Pipe = 2,
        Queue = 3,
        Peek = 4,
        Subscribe = 5,
        Unsubscribe = 6,
        Logon = 11,
        Logoff = 12,
        DeleteState = 13,
        Dequeue = 14,
        ExecutePut = 15,
        ExecutePatch = 16,
        ExecuteDelete = 17,
        Ping = 20,
    }
}
