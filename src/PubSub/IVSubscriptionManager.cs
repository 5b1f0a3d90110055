/*
 * Creates subscriptions of a VTypes kind on a path, either raw, passing kind, token type, path
 * parts and payload to a callback, or typed, delivering Token<T> to a synchronous or asynchronous
 * handler. The Create methods take a factory for the route or value holder, and the options
 * overloads take SubscriptionOptions in place of kind and path. DataRequestMonitor uses ToValue
 * with Pulse to receive its response parts.
 */
using System;
using System.Threading.Tasks;
using V.DB.Payload;
using V.DB.Messages;

namespace V.DB.PubSub
{

    public interface IVSubscriptionManager : IDisposable
    {
        Task<IVSubscription> ToRaw(VTypes type, Action<VTypes, TokenTypes, string[], IPayload> updateHandler, params string[] path);
        Task<IVSubscription<T>> ToValue<T>(VTypes type, Action<Token<T>> updateHandler, params string[] path);

        Task<IVSubscription<T>> ToAsyncValue<T>(VTypes type, Func<Token<T>, Task> updateHandler, params string[] path);
        Task<IVSubscription<T>> ToAsyncValue<T>(SubscriptionOptions parameters, Func<Token<T>, Task> updateHandler);
        Task<IVSubscription<T>> CreateSubscription<T>(VTypes type, string[] path, Func<IValueHolder<T>> route) ;
        Task<IVSubscription<T>> CreateParamsSubscription<T>(SubscriptionOptions parameters, Func<IValueHolder<T>> route) ;
        Task<IVSubscription> CreateRawSubscription(VTypes type, string[] path, Func<ISubscriptionRoute> route);

        /// <summary>
        /// An object exposed for callers to lock on.
        /// </summary>
        object SubscriptionsLock { get; }

    }
}
