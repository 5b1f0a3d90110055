/*
 * Tracks a subscription's lifecycle through two TaskCompletionSource<TimeSpan> objects, one for
 * snapshot completion and one for unsubscribe completion, plus the action run on Unsubscribe,
 * which can be copied from another handler.
 */
using System;
using System.Threading.Tasks;

namespace V.DB.PubSub
{
    public interface IVSubscriptionHandler
    {
        TaskCompletionSource<TimeSpan> SnapshotSource { get; }
        TaskCompletionSource<TimeSpan> UnsubscribeSource { get; }
        void SetUnsubscribeAction(Func<Task> action);
        
        Task Unsubscribe();
        void CopyUnsubscribeFrom(IVSubscriptionHandler other);
        Func<IVSubscriptionManager, Task> Repeat { get; }
        void SnapshotCompleted();

        void SnapshotCanceled();

        void UnsubscribeCompleted();

        bool IsSnapshotComplete { get; }

        bool IsActive { get; }
    }
}
