/*
 * Routes subscription traffic for one hub and path: it applies data updates and deletes by
 * subscription id and path parts, stores numeric path ids against their parts for later lookup by
 * GetKnownPath, and can clear or keep its state.
 */
using V.DB.Payload;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using V.DB.Messages;

namespace V.DB.PubSub
{
    public interface ISubscriptionRoute
    {
        string HubName { get; }
        string[] Path { get; }

        bool HasWildcard { get; }

        VTypes Type { get; }

        IVSubscriptionHandler Subscription { get; set; }

        string[] GetKnownPath(int id);
        Task StorePath(int pathId, string[] path);

        Task UpdateData(TokenTypes type, int subscriptionId, string[] pathParts, IPayload payload);

        Task Delete(int subscriptionId, string[] pathParts);


        void ClearState();
        bool KeepState { get; set; }
    }
}
