/*
 * A payload message addressed to a path by numeric id and by parts, which reports a subscription
 * id.
 */
using System;
using V.DB;
using V.DB.Payload;

namespace V.DB.Messages
{
    public interface IDataMessage : IPayloadMessage
    {
        int GetSubscriptionId();

        Int32 PathId { get; set; }
        string[] PathParts { get; set; }
    }
   
}
