using System;
using System.Threading.Tasks;

namespace V.DB.PubSub
{

    // Handles all updates from the DataHub and forwards it to a client (like a Service, a user's application)
    public interface IVSubscription
    {
        VTypes Type { get;}
        string[] Path { get; }

        Task Unsubscribe();

        Task<TimeSpan> SnapshotComplete();

        Task<TimeSpan> UnsubscribeComplete();

        bool IsSnapshotComplete { get; }

        bool IsActive { get; }
        ISubscriptionRoute Route { get; }
    }
}
