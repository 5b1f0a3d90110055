/*
 * A data message pushed under a given subscription id.
 */
using V.DB.Payload;

namespace V.DB.Messages
{
    public interface IPushMessage : IDataMessage
    {
        int SubscriptionId { get; }
    }
}
