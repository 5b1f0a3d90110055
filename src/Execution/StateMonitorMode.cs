/*
 * Byte-sized mode with the values NotifyAll and NotifyRequested.
 */
namespace V.DB.Execution
{
    public enum StateMonitorMode : byte
    {
        NotifyAll = 0,
        NotifyRequested = 1
    }
}
