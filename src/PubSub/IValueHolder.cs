/*
 * Extends a subscription route with its current tokens, keyed by path.
 */
using System.Collections.Concurrent;

namespace V.DB.PubSub
{
    public interface IValueHolder<T> : ISubscriptionRoute
    {
        ConcurrentDictionary<string[], Token<T>> CurrentState { get; }
    }
}
