using System.Collections.Concurrent;

namespace V.DB.PubSub
{
    // Handles all updates from the DataHub and forwards it to a client (like a Service, a user's application)
    public interface IVSubscription<T> : IVSubscription
    {
        /// <summary>
        /// Array keys match by reference unless the dictionary has a content comparer.
        /// </summary>
        ConcurrentDictionary<string[], Token<T>> CurrentState { get; }

        void ClearState();
    }
}
