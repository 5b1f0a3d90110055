/*
 * Byte-coded data kinds passed when subscribing; value 4 has no member.
 */
namespace V.DB
{
    public enum VTypes : byte
    {
        None = 0,
        Pulse = 1,
        State = 2,
        Request = 3,
        StateAsPulse = 5,
        StateDelete = 6,
        Dequeue = 7
    }
}
