/*
 * Byte-sized profiles: None, PublishRequest, PublishStored and SubscriptionStored.
 */
namespace V.DB.Messages
{
    public enum PathStoreProfiles : byte
    {
        None = 0,
        PublishRequest = 1,
        PublishStored = 2,
        SubscriptionStored = 3
    }
    
}
