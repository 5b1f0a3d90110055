/*
 * Creates subscriptions through an IVSubscriber and routes incoming server messages to them. Each
 * Create method builds a subscription and its route and asks Subscriber to subscribe. In the
 * callback it registers the server-assigned id, so ReceiveAsync can find the route. ReceiveAsync
 * resolves path parts from OutputMapper and then calls OnData, OnDelete, OnPath or a completion
 * handler. Subscriptions and SubscriptionIds are immutable collections replaced under
 * SubscriptionsLock, so lookups can read them without locking, and StoredPathRequests is guarded
 * by StoredPathLock. Path messages must arrive before the data that refers to them: a published
 * path id or CurrentPath has to be set first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using V.DB.Logging;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.PubSub
{
    public class VSubscriptionManager : IVSubscriptionManager, IDisposable
    {
        /// <summary>
        /// Counts data and delete messages, across every manager in the process, whose id was never
        /// registered. It is updated atomically with Interlocked.
        /// </summary>
        public static int IgnoredCount = 0;

        public VSubscriptionManager(IVSubscriber subscriber, IVLogger logger)
        {
            Subscriber = subscriber;
            Logger = logger;
            // Keys are compared through PathEqualityComparer instead of the default reference
            // equality of string arrays.
            StoredPathRequests = ImmutableDictionary.Create<string[], StoredPath>(PathEqualityComparer.Instance);
            StoredPathLock = new Object();

            SubscriptionsLock = new Object();
            Subscriptions = ImmutableDictionary<int, ISubscriptionRoute>.Empty;
            // SubscriptionIds keeps every id ever registered, while Subscriptions loses an id on
            // unsubscribe. So late messages for a removed id are dropped without logging, and only
            // ids never seen are logged as ignored.
            SubscriptionIds = ImmutableHashSet<int>.Empty;
            OutputMapper = new PathMapper(false);
        }
        public Object SubscriptionsLock { get; }
        public ImmutableDictionary<int, ISubscriptionRoute> Subscriptions { get; private set; }

        public ImmutableHashSet<int> SubscriptionIds { get; private set; }

        private IVSubscriber Subscriber { get; }

        private IVLogger Logger { get; }

        /// <summary>
        /// Only signals SnapshotCanceled to each registered subscription. It neither unsubscribes
        /// on the server nor clears the collections.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in Subscriptions.Values)
            {
                item.Subscription.SnapshotCanceled();
            }
        }
        public async Task<IVSubscription> ToRaw(VTypes type, Action<VTypes, TokenTypes, string[], IPayload> updateHandler, params string[] path)
        {
            return await CreateRawSubscription(type, path, () =>
            {
                return new RawSubscriptionRoute(Subscriber.HubName, type, path, updateHandler, Logger);
            });
        }
        public async Task<IVSubscription<T>> ToValue<T>(VTypes type, Action<Token<T>> updateHandler, params string[] path)
        {
            return await CreateSubscription(type, path, () =>
            {
                return new SubscriptionRoute<T>(Subscriber.HubName, type, updateHandler, path, Logger);
            });
        }
        public async Task<IVSubscription<T>> ToAsyncValue<T>(VTypes type, Func<Token<T>, Task> updateHandler, params string[] path)
        {
            return await CreateSubscription(type, path, () =>
            {
                return new SubscriptionRoute<T>(Subscriber.HubName, type, path, updateHandler, Logger);
            });
        }

        public async Task<IVSubscription<T>> ToAsyncValue<T>(SubscriptionOptions parameters, Func<Token<T>, Task> updateHandler)
        {
            return await CreateParamsSubscription(parameters, () =>
            {
                return new SubscriptionRoute<T>(Subscriber.HubName, parameters.Type, parameters.Path, updateHandler, Logger);
            });
        }

        /// <summary>
        /// State and StateAsPulse are both subscribed as State, but only State sets KeepState on
        /// the route: for StateAsPulse, subscription.Type becomes State and KeepState is false.
        /// Repeat keeps originalType so a resubscription through the manager it receives repeats
        /// the same mapping. It reuses routeFactory to build a fresh route and copies the new
        /// subscription's unsubscribe action onto this object, so the caller's reference stays
        /// usable.
        /// </summary>
        public async Task<IVSubscription<T>> CreateSubscription<T>(VTypes type, string[] path, Func<IValueHolder<T>> routeFactory)
        {
            var originalType = type;
            var keepState = type == VTypes.State;
            if (type == VTypes.StateAsPulse)
            {
                type = VTypes.State;
            }
            var subscription = new VSubscription<T>();
            subscription.Type = type;
            subscription.Path = path;

            var route = routeFactory();
            route.KeepState = keepState;

            subscription.Route = route;

            subscription.Holder = route;
            subscription.Repeat = async (subscriber) =>
            {
                var newSub = await subscriber.CreateSubscription(originalType, path, routeFactory);
                subscription.CopyUnsubscribeFrom((VSubscription<T>)newSub);
            };
            route.Subscription = subscription;
            // The callback receives the server's id, and 0 means the subscription was refused,
            // which throws. Otherwise the route is registered before the unsubscribe action is
            // set, so data arriving right after the id can already be routed.
            await Subscriber.Subscribe(type, path, (subId) =>
            {
                if (subId == 0)
                {
                    throw new Exception($"Permissão negada => {Subscriber.HubName} - {type} - {JsonConvert.SerializeObject(path)}");
                }
                AddSubscription(subId, route);
                // Unsubscribing clears Holder and waits for the server call. It then removes the
                // id from Subscriptions but not from SubscriptionIds, and finally reports
                // completion. A later UnsubscribeComplete message for this id finds no route and
                // is dropped.
                subscription.SetUnsubscribeAction(async () =>
                {
                    subscription.Holder = null;
                    await Subscriber.Unsubscribe(type, subId, path);
                    lock (SubscriptionsLock)
                    {
                        Subscriptions = Subscriptions.Remove(subId);
                    }
                    subscription.UnsubscribeCompleted();
                });
            });
            return subscription;
        }

        /// <summary>
        /// Both collections are replaced inside one lock, so a lookup holding the lock never sees
        /// one updated without the other.
        /// </summary>
        private void AddSubscription(int subId, ISubscriptionRoute route)
        {
            lock (SubscriptionsLock)
            {
                Subscriptions = Subscriptions.Add(subId, route);
                SubscriptionIds = SubscriptionIds.Add(subId);
            }
        }

        /// <summary>
        /// Follows the same flow as CreateSubscription, with type and path taken from parameters.
        /// For StateAsPulse, parameters.Type is overwritten with State, so Repeat writes
        /// originalType back before handing the same parameters to the next manager.
        /// </summary>
        public async Task<IVSubscription<T>> CreateParamsSubscription<T>(SubscriptionOptions parameters, Func<IValueHolder<T>> routeFactory)
        {
            var originalType = parameters.Type;
            var keepState = parameters.Type == VTypes.State;
            if (parameters.Type == VTypes.StateAsPulse)
            {
                parameters.Type = VTypes.State;
            }
            var subscription = new VSubscription<T>();
            subscription.Type = parameters.Type;
            subscription.Path = parameters.Path;

            var route = routeFactory();
            route.KeepState = keepState;

            subscription.Route = route;

            subscription.Holder = route;
            subscription.Repeat = async (subscriber) =>
            {
                parameters.Type = originalType;
                var newSub = await subscriber.CreateParamsSubscription(parameters, routeFactory);
                subscription.CopyUnsubscribeFrom((VSubscription<T>)newSub);
            };
            route.Subscription = subscription;
            await Subscriber.Subscribe(parameters, (subId) =>
            {
                if (subId == 0)
                {
                    throw new Exception($"Permissão negada => {Subscriber.HubName} - {parameters.Type} - {JsonConvert.SerializeObject(parameters.Path)}");
                }
                AddSubscription(subId, route);
                subscription.SetUnsubscribeAction(async () =>
                {
                    subscription.Holder = null;
                    await Subscriber.Unsubscribe(parameters.Type, subId, parameters.Path);
                    lock (SubscriptionsLock)
                    {
                        Subscriptions = Subscriptions.Remove(subId);
                    }
                    subscription.UnsubscribeCompleted();
                });
            });
            return subscription;
        }

        /// <summary>
        /// The route here is a plain ISubscriptionRoute with no value holder. So no KeepState or
        /// Holder is set, and the unsubscribe action has no Holder to clear.
        /// </summary>
        public async Task<IVSubscription> CreateRawSubscription(VTypes type, string[] path, Func<ISubscriptionRoute> routeFactory)
        {
            var originalType = type;
            if (type == VTypes.StateAsPulse)
            {
                type = VTypes.State;
            }
            var subscription = new VSubscription();
            subscription.Type = type;
            subscription.Path = path;
            var route = routeFactory();

            subscription.Repeat = async (subscriber) =>
            {
                var newSub = await subscriber.CreateRawSubscription(originalType, path, routeFactory);
                subscription.CopyUnsubscribeFrom((VSubscription)newSub);
            };

            subscription.Route = route;
            route.Subscription = subscription;
            await Subscriber.Subscribe(type, path, (subId) =>
            {
                if (subId == 0)
                {
                    throw new Exception($"Permissão negada => {Subscriber.HubName} - {type} - {JsonConvert.SerializeObject(path)}");
                }
                AddSubscription(subId, route);
                subscription.SetUnsubscribeAction(async () =>
                {
                    await Subscriber.Unsubscribe(type, subId, path);
                    lock (SubscriptionsLock)
                    {
                        Subscriptions = Subscriptions.Remove(subId);
                    }
                    subscription.UnsubscribeCompleted();
                });
            });
            return subscription;
        }

        /// <summary>
        /// The lookup first reads the current dictionary without locking. On a miss it retries
        /// under SubscriptionsLock, which orders it after any AddSubscription in progress. For
        /// SubscriptionStored ids, the parts passed in are replaced by the path the route stored
        /// for pathId through an earlier PushPath. Failures are rethrown with the id, route type,
        /// both paths and the payload text.
        /// </summary>
        public async Task OnData(int subscriptionId, int pathId, string[] pathParts, IPayload payload)
        {
            ISubscriptionRoute route;
            if (!Subscriptions.TryGetValue(subscriptionId, out route))
            {
                lock (SubscriptionsLock)
                {
                    if (!Subscriptions.TryGetValue(subscriptionId, out route))
                    {
                        // Only ids never registered count as ignored. Ids removed by unsubscribe
                        // return silently.
                        if (!SubscriptionIds.Contains(subscriptionId))
                        {
                            Logger.Log($"{Subscriber.HubName} - SUB", "IGNORED", $"{subscriptionId} - {String.Join("/", pathParts)}", null);
                            Interlocked.Increment(ref VSubscriptionManager.IgnoredCount);
                        }
                        return;
                    }
                }
            }
            try
            {
                if (pathId.GetStoreProfile() == PathStoreProfiles.SubscriptionStored)
                {
                    pathParts = route.GetKnownPath(pathId);
                }
                await route.UpdateData(TokenTypes.Update, subscriptionId, pathParts, payload);
            }
            catch (Exception ex)
            {
                if (pathParts == null)
                {
                    throw new Exception($"OnData => Id: {subscriptionId}, Type: {route.Type}, RoutePath: \"{String.Join("/", route.Path)}\", DataPath: null, Data: {payload.ToString()}", ex);
                }
                else
                {
                    throw new Exception($"OnData => Id: {subscriptionId}, Type: {route.Type}, RoutePath: \"{String.Join("/", route.Path)}\", DataPath: \"{String.Join("/", pathParts)}\", Data: {payload.ToString()}", ex);
                }
            }
        }
        /// <summary>
        /// Mirrors OnData for deletions: the same two-step lookup, the same treatment of unknown
        /// ids and the same path resolution, followed by route.Delete.
        /// </summary>
        public async Task OnDelete(int subscriptionId, int pathId, string[] pathParts)
        {
            ISubscriptionRoute route;
            if (!Subscriptions.TryGetValue(subscriptionId, out route))
            {
                lock (SubscriptionsLock)
                {
                    if (!Subscriptions.TryGetValue(subscriptionId, out route))
                    {
                        if (!SubscriptionIds.Contains(subscriptionId))
                        {
                            Logger.Log($"{Subscriber.HubName} - SUB", "IGNORED", $"{subscriptionId} - {String.Join("/", pathParts)}", null);
                            Interlocked.Increment(ref VSubscriptionManager.IgnoredCount);
                        }
                        return;
                    }
                }
            }
            try
            {
                if (pathId.GetStoreProfile() == PathStoreProfiles.SubscriptionStored)
                {
                    pathParts = route.GetKnownPath(pathId);
                }
                await route.Delete(subscriptionId, pathParts);
            }
            catch (Exception ex)
            {
                if (pathParts == null)
                {
                    throw new Exception($"OnDelete => Id: {subscriptionId}, Type: {route.Type}, RoutePath: \"{String.Join("/", route.Path)}\", DeletePath: null", ex);
                }
                else
                {
                    throw new Exception($"OnDelete => Id: {subscriptionId}, Type: {route.Type}, RoutePath: \"{String.Join("/", route.Path)}\", DeletePath: \"{String.Join("/", pathParts)}\"", ex);
                }
            }
        }

        /// <summary>
        /// Maps publish-stored path ids to their parts and holds CurrentPath for messages whose id
        /// carries no stored profile.
        /// </summary>
        internal PathMapper OutputMapper { get; }
        public ImmutableDictionary<string[], StoredPath> StoredPathRequests { get; private set; }
        private Object StoredPathLock;

        /// <summary>
        /// Registers interest in the id the server assigns to a published path. The first request
        /// for given parts creates a StoredPath and, if OutputMapper already knows an id, stores it
        /// at once. Later requests for the same parts add their handler to that StoredPath. A
        /// PushPath with PublishStored later passes the id to it in ReceiveAsync.
        /// </summary>
        internal void GetStoredPath(VPath storedPath, Action<VPath> onStore)
        {
            if (storedPath.IsEmpty())
            {
                throw new Exception("Path must have parts");
            }
            if (!storedPath.ShouldUseCache())
            {
                throw new Exception($"Path must have at least a Temp Id => {storedPath.PathId}");
            }
            lock (StoredPathLock)
            {
                StoredPath stored;
                if (!StoredPathRequests.TryGetValue(storedPath.PathParts, out stored))
                {
                    stored = new StoredPath(storedPath, onStore);
                    int id;
                    if (OutputMapper.TryGetId(storedPath.PathParts, out id))
                    {
                        stored.Store(new VPath(id, storedPath.PathParts));
                    }
                    StoredPathRequests = StoredPathRequests.Add(storedPath.PathParts, stored);
                }
                else
                {
                    stored.AddHandler((x) =>
                    {
                        onStore(x);
                    });
                }
            }
        }
        public Task ReceiveAsync(IPayloadMessage message)
        {
            // Pattern-matches on the message's runtime type. Unmatched types fall through to the
            // exception at the end.
            switch (message)
            {
                case PushData data:
                    {
                        // PublishStored ids resolve through OutputMapper and must have been saved
                        // by an earlier PushPath. None uses the last CurrentPath.
                        // SubscriptionStored leaves the parts as received, for OnData to resolve
                        // on the route.
                        switch(data.PathId.GetStoreProfile())
                        {
                            case PathStoreProfiles.PublishStored:
                                {
                                    VPath path;
                                    if (!this.OutputMapper.TryUnpack(data.PathId, out path))
                                    {
                                        throw new Exception($"Path was not known - {data.PathId} - {data.SubscriptionId}");
                                    }
                                    data.PathParts = path.PathParts;
                                    break;
                                }
                            case PathStoreProfiles.None:
                                {
                                    data.PathParts = this.OutputMapper.CurrentPath.PathParts;
                                    break;
                                }
                        }
                        return OnData(data.SubscriptionId, data.PathId, data.PathParts, data.Payload);
                    }
                // SubscriptionStored paths belong to one route. PublishStored paths are saved in
                // OutputMapper and handed to any pending GetStoredPath request. None only sets
                // CurrentPath for the data or delete messages that follow. Only the
                // SubscriptionStored case runs asynchronously.
                case PushPath data:
                    switch (data.PathId.GetStoreProfile())
                    {
                        case PathStoreProfiles.SubscriptionStored:
                            {
                                return OnPath(data);
                            }
                        case PathStoreProfiles.PublishStored:
                            {
                                // Held so that saving the mapping and notifying the StoredPath
                                // cannot interleave with GetStoredPath, which checks OutputMapper
                                // under the same lock. Without it, a request could miss both the
                                // saved id and the notification.
                                lock (this.StoredPathLock)
                                {
                                    var path = new VPath(data.PathId, data.PathParts);
                                    this.OutputMapper.Save(path);
                                    StoredPath stored;
                                    if (this.StoredPathRequests.TryGetValue(path.PathParts, out stored))
                                    {
                                        // The entry is removed and re-added with the same
                                        // StoredPath before Store is called, which leaves the
                                        // dictionary keyed by the incoming parts array.
                                        this.StoredPathRequests = this.StoredPathRequests.Remove(path.PathParts);
                                        this.StoredPathRequests = this.StoredPathRequests.Add(path.PathParts, stored);
                                        stored.Store(path);
                                    }
                                }
                                break;
                            }
                        case PathStoreProfiles.None:
                            {
                                this.OutputMapper.CurrentPath = new VPath(data.PathId, data.PathParts);
                                break;
                            }
                    }
                    return Task.FromResult(0);
                case PushDelete data:
                    {
                        // Any other profile, including SubscriptionStored, first takes
                        // CurrentPath. OnDelete then replaces it with the route's stored path when
                        // the id is SubscriptionStored.
                        if (data.PathId.GetStoreProfile() == PathStoreProfiles.PublishStored)
                        {
                            VPath path;
                            if (!this.OutputMapper.TryUnpack(data.PathId, out path))
                            {
                                throw new Exception($"Path was not known - {data.PathId} - {data.SubscriptionId}");
                            }
                            data.PathParts = path.PathParts;
                        }
                        else
                        {
                            data.PathParts = OutputMapper.CurrentPath.PathParts;
                        }
                        return OnDelete(data.SubscriptionId, data.PathId, data.PathParts);
                    }
                // Snapshot and unsubscribe completions are handled synchronously and return an
                // already completed task.
                case SnapshotComplete data:
                    {
                        SnapshotComplete(data);
                        return Task.FromResult(0);
                    }
                case UnsubscribeComplete data:
                    {
                        UnsubscribeComplete(data);
                        return Task.FromResult(0);
                    }
                // Pings need no action but are matched so that they do not reach the
                // unknown-message exception.
                case Ping ping:
                    {
                        return Task.FromResult(0);
                    }
            }
            throw new Exception($"Message unknown ({message.GetMessageType()})");
        }

        /// <summary>
        /// Unknown ids are only written to the console. Unlike in OnData, they are neither checked
        /// against SubscriptionIds nor counted in IgnoredCount.
        /// </summary>
        private async Task OnPath(PushPath data)
        {
            ISubscriptionRoute route;
            if (!Subscriptions.TryGetValue(data.SubscriptionId, out route))
            {
                lock (SubscriptionsLock)
                {
                    if (!Subscriptions.TryGetValue(data.SubscriptionId, out route))
                    {
                        System.Console.WriteLine($"Path was ignored - {data.SubscriptionId} - {String.Join("/", data.PathParts)}");
                        return;
                    }
                }
            }
            try
            {
                await route.StorePath(data.PathId, data.PathParts);
            }
            catch (Exception ex)
            {
                throw new Exception($"OnPath => Id: {data.SubscriptionId}, Type: {route.Type}, RoutePath: \"{String.Join("/", route.Path)}\", DataPath: {data.Payload.ToString()}", ex);
            }
        }
        /// <summary>
        /// Tells the subscription that its initial snapshot has been delivered. An unknown id is
        /// written to the console and ignored.
        /// </summary>
        private void SnapshotComplete(SnapshotComplete data)
        {
            ISubscriptionRoute route;
            if (!Subscriptions.TryGetValue(data.SubscriptionId, out route))
            {
                lock (SubscriptionsLock)
                {
                    if (!Subscriptions.TryGetValue(data.SubscriptionId, out route))
                    {
                        System.Console.WriteLine($"SnapshotComplete was ignored - {data.SubscriptionId}");
                        return;
                    }
                }
            }
            try
            {
                route.Subscription.SnapshotCompleted();
            }
            catch (Exception ex)
            {
                throw new Exception($"SnapshotComplete => Id: {data.SubscriptionId}, Type: {route.Type}, RoutePath: \"{String.Join("/", route.Path)}\"", ex);
            }
        }

        /// <summary>
        /// An id already removed by the local unsubscribe action is dropped silently, since that
        /// action calls UnsubscribeCompleted itself.
        /// </summary>
        private void UnsubscribeComplete(UnsubscribeComplete data)
        {
            ISubscriptionRoute route;
            if (!Subscriptions.TryGetValue(data.SubscriptionId, out route))
            {
                lock (SubscriptionsLock)
                {
                    if (!Subscriptions.TryGetValue(data.SubscriptionId, out route))
                    {
                        return;
                    }
                }
            }
            try
            {
                route.Subscription.UnsubscribeCompleted();
            }
            catch (Exception ex)
            {
                throw new Exception($"UnsubscribeComplete => Id: {data.SubscriptionId}, Type: {route.Type}, RoutePath: \"{String.Join("/", route.Path)}\"", ex);
            }
        }
    }
}
