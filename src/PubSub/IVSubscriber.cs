using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using V.DB.Messages;

namespace V.DB.PubSub
{
    // Created by the SubscriptionManager to serve the pubsub mechanism for any connection 
    // over some presentation route.
    public interface IVSubscriber
    {

        string HubName { get; }
        Task Subscribe(VTypes type, string[] path, Action<int> next);
        Task Subscribe(SubscriptionOptions parameters, Action<int> next);
        Task<IDictionary<int,string[]>> Unsubscribe(VTypes type, int id, string[] path);
    }
}
