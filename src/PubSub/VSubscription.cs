/*
 * Tracks one pub/sub subscription's lifecycle. Two task completion sources report the time elapsed
 * from construction to snapshot completion and to unsubscribe completion, and boolean flags mirror
 * those states. CopyUnsubscribeFrom lets a subscription adopt another subscription's completion
 * sources and hand its unsubscribe to that other one. The generic subclass also merges its cached
 * tokens into the other's state, adopts the other's value holder, and sets the other's Parent to
 * this subscription's root, which is Parent if set, else itself.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using V.DB.Access;

namespace V.DB.PubSub
{
    internal class VSubscription : IVSubscriptionHandler, IVSubscription
    {
        public VSubscription()
        {
            CtorTime = DateTime.Now;
            SnapshotSource = new TaskCompletionSource<TimeSpan>();
            UnsubscribeSource = new TaskCompletionSource<TimeSpan>();
        }

        protected IVSubscriptionHandler Parent { get; set; }

        public VTypes Type { get; internal set; }

        public string[] Path { get; internal set; }

        public Task Unsubscribe()
        {
            // The stored action is cleared in finally, right after it is invoked. A second call
            // without a new SetUnsubscribeAction therefore returns an already completed task and
            // does not run the action again.
            try
            {
                if (UnsubscribeAction != null)
                {
                    return UnsubscribeAction();
                }
                return Task.FromResult((FlexObject)null);
            }
            finally
            {
                UnsubscribeAction = null;
            }
        }

        public void SetUnsubscribeAction(Func<Task> action)
        {
            UnsubscribeAction = action;
        }
        private Func<Task> UnsubscribeAction { get; set; }

        public Func<IVSubscriptionManager, Task> Repeat { get; internal set; }
        public ISubscriptionRoute Route { get; internal set; }

        public DateTime CtorTime { get; }
        public DateTime SubscriptionTime { get; private set; }
        public DateTime SnapshotTime { get; private set; }
        public bool IsSnapshotComplete { get; private set; }
        public bool IsUnsubscribeComplete { get; private set; }
        public bool IsActive => !IsUnsubscribeComplete;

        public void SnapshotCompleted()
        {
            IsSnapshotComplete = true;
            SnapshotTime = DateTime.Now;
            // TrySetResult keeps only the first result. For example, a snapshot 250 ms after
            // construction yields 0.25 s, and later calls only refresh the flag and SnapshotTime.
            SnapshotSource.TrySetResult(SnapshotTime.Subtract(CtorTime));
        }

        public void UnsubscribeCompleted()
        {
            IsUnsubscribeComplete = true;
            // SubscriptionTime holds the moment unsubscribing completed, not the moment of
            // subscribing.
            SubscriptionTime = DateTime.Now;
            UnsubscribeSource.TrySetResult(SubscriptionTime.Subtract(CtorTime));
        }

        public void SnapshotCanceled()
        {
            IsSnapshotComplete = true;
            // Only the call that actually cancels the snapshot task also marks the subscription as
            // unsubscribed. If the snapshot was already completed or canceled, nothing more
            // happens.
            if (SnapshotSource.TrySetCanceled())
            {
                UnsubscribeCompleted();
            }
        }

        public Task<TimeSpan> SnapshotComplete() => this.SnapshotSource.Task;

        public Task<TimeSpan> UnsubscribeComplete() => this.UnsubscribeSource.Task;

        public TaskCompletionSource<TimeSpan> SnapshotSource { get; protected set; }
        public TaskCompletionSource<TimeSpan> UnsubscribeSource { get; protected set; }

        /// <summary>
        /// Copies other metainfo except for Repeat and Route Func's
        /// </summary>
        public virtual void CopyUnsubscribeFrom(IVSubscriptionHandler other)
        {
            // Both the root and this instance take the other's sources, so awaiting either one
            // observes the other's completion.
            var me = (VSubscription)(Parent ?? this);
            SnapshotSource = me.SnapshotSource = other.SnapshotSource;
            UnsubscribeSource = me.UnsubscribeSource = other.UnsubscribeSource;
            SetUnsubscribeAction(async () =>
            {
                await other.Unsubscribe();
            });
        }
    }

    internal sealed class VSubscription<T> : VSubscription, IVSubscription<T>
    {
        public VSubscription()
            : base()
        {
        }

        public override void CopyUnsubscribeFrom(IVSubscriptionHandler other)
        {
            VSubscription<T> o = (VSubscription<T>)other;

            // Both dictionaries are locked, the other's first. Only keys the other lacks are
            // copied, so its existing tokens win.
            lock(o.CurrentState)
            lock (CurrentState)
            {
                foreach (var single in CurrentState)
                {
                    if (!o.CurrentState.ContainsKey(single.Key))
                    {
                        o.CurrentState[single.Key] = single.Value;
                    }
                }
            }

            // Chains the other to this root, so later copies through either one update the same
            // root.
            o.Parent = Parent ?? this;
            var me = (VSubscription<T>)(Parent ?? this);
            // This runs after the merge, so this subscription and its root now read the other's
            // merged state.
            Holder = me.Holder = o.Holder;
            SnapshotSource = me.SnapshotSource = o.SnapshotSource;
            UnsubscribeSource = me.UnsubscribeSource = o.UnsubscribeSource;
            SetUnsubscribeAction(async () =>
            {
                await other.Unsubscribe();
            });
        }

        // Getter/setters require special care, since this Holder denotes a full route ((route with Wildcards)) is can only be shared between multiple Subscriptions sharing the exact same route. 
        public System.Collections.Concurrent.ConcurrentDictionary<string[], Token<T>> CurrentState
        {
            get
            {
                // With no holder attached there is no state, and null is returned.
                if (Holder == null)
                {
                    return null;
                }
                return Holder.CurrentState;
            }
        }

        public void ClearState()
        {
            // The holder may be shared, so this clears the state for every subscription that uses
            // it.
            Holder.ClearState();
        }

        internal IValueHolder<T> Holder { get; set; }
    }
}
