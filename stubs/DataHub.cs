// Stand-in for the DataHub server and the caller's connection to it, which can't be had here.
// It is not the DataHub: it keeps states and subscriptions in memory and hands each write to the
// VSubscriptionManager it made, as the pushes would come over the wire.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using V.DB.Messages;
using V.DB.Payload;
using V.DB.PubSub;

namespace V.DB.Stubs
{
    public class DataHub : IVClient, IVSubscriber
    {
        class Subscription
        {
            public int Id;
            public VTypes Type;
            public string[] Path;
        }

        readonly object _lock = new object();
        readonly List<Subscription> _subscriptions = new List<Subscription>();
        readonly Dictionary<string[], byte[]> _states = new Dictionary<string[], byte[]>(PathEqualityComparer.Instance);
        readonly VSubscriptionManager _manager;
        int _lastId;

        public DataHub(string hubName = "hub", string user = "user")
        {
            HubName = hubName;
            User = user;
            _manager = new VSubscriptionManager(this, this);
        }

        public string HubName { get; }

        public string User { get; }

        public IVSubscriptionManager Subscribe => _manager;

        Task IVSubscriber.Subscribe(VTypes type, string[] path, Action<int> next) => AddSubscription(type, path, next);

        Task IVSubscriber.Subscribe(SubscriptionOptions parameters, Action<int> next) => AddSubscription(parameters.Type, parameters.Path, next);

        async Task AddSubscription(VTypes type, string[] path, Action<int> next)
        {
            var subscription = new Subscription { Type = type, Path = path };
            KeyValuePair<string[], byte[]>[] snapshot;
            lock (_lock)
            {
                subscription.Id = ++_lastId;
                _subscriptions.Add(subscription);
                snapshot = _states.Where(x => type == VTypes.State && PushPath.TryMatch(0, x.Key, path) == PushMatchTypes.ExactOrSmaller).ToArray();
            }

            next(subscription.Id);
            foreach (var state in snapshot)
            {
                await Push(subscription, state.Key, state.Value);
            }
            await _manager.ReceiveAsync(new SnapshotComplete { SubscriptionId = subscription.Id });
        }

        Task<IDictionary<int, string[]>> IVSubscriber.Unsubscribe(VTypes type, int id, string[] path)
        {
            lock (_lock)
            {
                _subscriptions.RemoveAll(x => x.Id == id);
            }
            return Task.FromResult<IDictionary<int, string[]>>(new Dictionary<int, string[]> { [id] = path });
        }

        public void State<T>(T data, params string[] path) => State(Messages.State.Create(data, path));

        public void Pulse<T>(T data, params string[] path) => Pulse(new Pulse(data, path));

        public void Request<T>(T data, params string[] path) => Request(new Request(data, path));

        public void DeleteState(params string[] path) => DeleteState(new Delete(path));

        public void State(State state)
        {
            var bytes = state.Payload.ToArray();
            lock (_lock)
            {
                _states[state.PathParts] = bytes;
            }
            Deliver(VTypes.State, state.PathParts, bytes);
        }

        public void Pulse(Pulse pulse) => Deliver(VTypes.Pulse, pulse.PathParts, pulse.Payload.ToArray());

        public void Request(Request request) => Deliver(VTypes.Request, request.PathParts, request.Payload.ToArray());

        public void DeleteState(Delete delete)
        {
            lock (_lock)
            {
                foreach (var path in _states.Keys.Where(x => PushPath.TryMatch(0, x, delete.PathParts) == PushMatchTypes.ExactOrSmaller).ToArray())
                {
                    _states.Remove(path);
                }
            }
            foreach (var subscription in Matching(VTypes.State, delete.PathParts, PushMatchTypes.ExactOrSmaller, PushMatchTypes.NeedsFilter))
            {
                Push(subscription, delete.PathParts, null).GetAwaiter().GetResult();
            }
        }

        void Deliver(VTypes type, string[] path, byte[] bytes)
        {
            foreach (var subscription in Matching(type, path, PushMatchTypes.ExactOrSmaller))
            {
                Push(subscription, path, bytes).GetAwaiter().GetResult();
            }
        }

        // A copy of the subscriptions of that type that the message path matches in one of those ways.
        Subscription[] Matching(VTypes type, string[] path, params PushMatchTypes[] matches)
        {
            lock (_lock)
            {
                return _subscriptions.Where(x => x.Type == type && matches.Contains(PushPath.TryMatch(0, path, x.Path))).ToArray();
            }
        }

        // A PushPath, then the data (or a delete where there are no bytes), as the wire brings them.
        async Task Push(Subscription subscription, string[] path, byte[] bytes)
        {
            await _manager.ReceiveAsync(new PushPath { PathId = VPath.NoCacheId, SubscriptionId = subscription.Id, PathParts = path });
            if (bytes == null)
            {
                await _manager.ReceiveAsync(new PushDelete { PathId = VPath.NoCacheId, SubscriptionId = subscription.Id });
            }
            else
            {
                await _manager.ReceiveAsync(new PushData { PathId = VPath.NoCacheId, SubscriptionId = subscription.Id, Payload = BytePayload.FromBytes(bytes) });
            }
        }

        public void Log(string loggerName, string logLevel, string message, Exception exception = null)
        {
            Console.WriteLine($"{loggerName} {logLevel}: {message}{(exception == null ? "" : " - " + exception.Message)}");
        }

        public Task<T[]> PeekRequest<T>(params string[] path) => throw new NotSupportedException();

        public Task<T> PeekState<T>(params string[] path) => throw new NotSupportedException();

        public void Dequeue(int count, params string[] path) => throw new NotSupportedException();

        public void Dispose() => _manager.Dispose();
    }
}
