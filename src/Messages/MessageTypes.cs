/*
 * Byte codes for the message kinds, reported through IMessage.GetMessageType.
 */
namespace V.DB.Messages
{
    public enum MessageTypes : byte
    {

        Love = 0,
        Auth = 1,
        PeekState = 2,
        PeekQueue = 3,
        State = 4,
        Pipe = 5,
        Queue = 6,
        Log = 7,
        UnsubscribeComplete = 8,
        Delete = 10,
        Dequeue = 11,
        Subscribe = 12,
        Unsubscribe = 13,
        SnaphotComplete = 14,
        PushData = 15,
        PushDelete = 16,
        PushPath = 17,
        ExecuteRequest = 18,
        ExecuteResponse = 19,

        UserTelemetrySnapshot = 20,
        UserTelemetryIncrement = 21,
        /// <summary>
        /// LowerBound shares 21 with UserTelemetryIncrement and UpperBound shares 239 with Ping, so
        /// these names alias existing values and ToString on 21 or 239 may print either name; code
        /// 9 has no member.
        /// </summary>
        LowerBound = 21,
        
        UpperBound = 239,
        Ping = 239,
        Redirect = 240,
        NoLove = 241,

        Path = 242,
        TelemetrySnapshot = 243,
        TelemetryIncrement = 244,
        
        Logoff = 255,
    }
}
