/*
 * A logging, disposable client that writes state, pulses and requests to a path, deletes state,
 * dequeues, and peeks state and requests asynchronously. Each write has a generic form taking data
 * plus a path and a form taking a prebuilt message, and Subscribe exposes the subscription
 * manager.
 */
using System;
using System.Threading.Tasks;
using V.DB.Logging;
using V.DB.PubSub;
using V.DB.Messages;

namespace V.DB
{
    public interface IVClient : IVLogger, IDisposable
    {

        string User { get; }

        void DeleteState(params string[] path);
        void Dequeue(int count, params string[] path);
        Task<T[]> PeekRequest<T>(params string[] path);
        Task<T> PeekState<T>(params string[] path);
        void Pulse<T>(T data, params string[] path);
        void Request<T>(T data, params string[] path);
        void State<T>(T data, params string[] path);
        void DeleteState(Delete delete);
        void Pulse(Pulse pipe);
        void Request(Request queue);
        void State(State state);

        IVSubscriptionManager Subscribe { get; }

    }

}
