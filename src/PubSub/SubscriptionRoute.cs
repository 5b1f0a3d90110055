#define CHECK_INPUT_DATA

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using V.DB.Access;
using V.DB.Logging;
using V.DB.Payload;

namespace V.DB.PubSub
{
    internal class SubscriptionRoute<T> : IValueHolder<T>, ISubscriptionRoute
    {
        private SubscriptionRoute(string hubName, VTypes type, string[] path, IVLogger logger)
        {
            HubName = hubName;
            Path = path;
            Type = type;
            HasWildcard = Path.Contains(FlexObject.Wildcard);
            KnownPaths = new Dictionary<int, string[]>();
            Logger = logger;
        }

        public SubscriptionRoute(string hubName, VTypes type, Action<Token<T>> updateHandler, string[] path, IVLogger logger)
            : this(hubName, type, path, logger)
        {
            if (updateHandler.IsThisAsync<Token<T>>())
            {
                throw new ArgumentException("Use the Async overload when passing an async handler");
            }

            UpdateHandlerAsync = (Token<T> token) =>
            {
                updateHandler(token);
                return TaskComplete.Done;
            };

            CurrentState = new ConcurrentDictionary<string[], Token<T>>(PathEqualityComparer.Instance);
            StateTree = new FlexObject();
            Mask = FlexObject.Mask(path);
            JsonMergeOptions = new JsonMergeSettings()
            {
                MergeArrayHandling = MergeArrayHandling.Merge,
                MergeNullValueHandling = MergeNullValueHandling.Ignore
            };
        }

        public SubscriptionRoute(string hubName, VTypes type, string[] path, Func<Token<T>, Task> updateHandlerAsync, IVLogger logger)
            : this(hubName, type, path, logger)
        {
            UpdateHandlerAsync = updateHandlerAsync;
            CurrentState = new ConcurrentDictionary<string[], Token<T>>(PathEqualityComparer.Instance);
            StateTree = new FlexObject();
            Mask = FlexObject.Mask(path);
            JsonMergeOptions = new JsonMergeSettings()
            {
                MergeArrayHandling = MergeArrayHandling.Merge,
                MergeNullValueHandling = MergeNullValueHandling.Ignore
            };
        }

        protected Func<Token<T>, Task> UpdateHandlerAsync { get; }

        public FlexObject StateTree { get; private set; }

        private FlexObject Mask { get; }

        private JsonMergeSettings JsonMergeOptions { get; }
        public void ClearState()
        {
            if (!KeepState) return;

            lock (CurrentState)
            {
                CurrentState.Clear();
                StateTree = new FlexObject();
            }
        }

        public async Task UpdateData(TokenTypes type, int subscriptionId, string[] pathParts, IPayload payload)
        {
            try
            {
                if (!Subscription.IsSnapshotComplete)
                {
                    if (type == TokenTypes.Update)
                    {
                        type = TokenTypes.Snapshot;
                    }
                }

                string[] path = null;
                bool extendedPath = false;
                if (Path.Length < pathParts.Length)
                {
                    path = pathParts.Take(Path.Length).ToArray();
                    extendedPath = true;
                }
                else if (Path.Length == pathParts.Length)
                {
                    path = pathParts;
                }
                else // this Route Path is deeper than received update path
                {
                    var nulltest = payload.Deserialize<object>();
                    if (nulltest != null)
                    {
                        var deserTest = payload.Deserialize<T>();
                        if (!object.Equals(deserTest, default(T)))
                        {
                            throw new Exception($"Message path is incompatible {string.Join("/", Path)}/ deeper than {string.Join("/", pathParts)}");
                        }
                    }

                    await ForceDelete(subscriptionId, pathParts, Path.Length - pathParts.Length);
                    return;
                }

                payload.Hook(1);

                Token<T> t;
                if (extendedPath)
                {
                    var suffixPath = pathParts.Skip(Path.Length).ToArray();
                    FlexObject flexTarget = null;
                    if (!KeepState || !CurrentState.TryGetValue(path, out var obj))
                    {
                        flexTarget = FlexObject.Mask(suffixPath);
                    }
                    else
                    {
                        var fo = FlexObject.FromJSON(JsonConvert.SerializeObject(obj.Value));
                        if (fo.Type == FlexObjectTypes.Object)
                        {
                            flexTarget = (FlexObject)fo;
                        }
                        else
                        {
                            flexTarget = FlexObject.Mask(suffixPath);
                        }
                    }

                    t = new Token<T>(type, pathParts, () =>
                    {
                        var flexSource = payload.Deserialize<IFlexObject>();

                        // Bitwise free the incomming, synce no longer needed
                        payload.Unhook();

                        FlexMerger.Replace(flexTarget, suffixPath, flexSource);
                        payload = null;

                        try
                        {
                            // Convert final merge target to the expected C# Type "T"
                            return flexTarget.Convert<T>();
                        }
                        finally
                        {
                            flexTarget = null;
                            flexSource = null;
                            suffixPath = null;
                        }
                    });
                }
                else
                {
                    t = new Token<T>(type, pathParts, () =>
                    {
                        var result = payload.Deserialize<T>();

                        // Bitwise free the incomming, synce no longer needed
                        payload.Unhook();
                        payload = null;

                        return result;
                    });
                }

                if (KeepState)
                {
                    lock (CurrentState)
                    {
                        CurrentState[path] = t;
                    }
                    FlexMerger.Replace(StateTree, path, new FlexValue(t));
                }

                await UpdateHandlerAsync(t);
            }
            catch (Exception e)
            {
                string lWarning = "";
                if (pathParts == null)
                {
                    lWarning = $"Update => Id: {subscriptionId}, RoutePath: \"{string.Join("/", Path)}\", UpdatePath: null";
                }
                else
                {
                    lWarning = $"Update => Id: {subscriptionId}, RoutePath: \"{string.Join("/", Path)}\", UpdatePath: {string.Join("/", pathParts)}";
                }

                if (payload == null)
                {
#if CHECK_INPUT_DATA
                    lWarning += ", Payload: null";
#endif
                }
                else if (payload.Length > 1024)
                {
                    lWarning += ", Payload: <too big...>";
                }
                else
                {
#if CHECK_INPUT_DATA
                    lWarning += ", Payload: " + payload.ToString();
#endif
                }
                Logger.Log($"{HubName} - {Type}", "SubError", lWarning, e);
            }
        }

        private async Task ForceDelete(int subscriptionId, string[] path, int missingParts)
        {
            if (!KeepState)
            {
                // Bypass FlexObject completely
                await UpdateHandlerAsync(new Token<T>(TokenTypes.Delete, path, null));
                return;
            }

            var pathArray = path.Concat(Enumerable.Repeat(FlexObject.Wildcard, missingParts)).ToArray();

            // Find all matching paths in the full state, and call all Deletes individually
            var pathMask = FlexObject.Mask(pathArray);
            var calls = new List<string[]>();
            FlexMerger.Inflate(pathMask, StateTree, node =>
            {
                calls.Add(node.Path);
            });

            foreach (var single in calls)
            {
                await Delete(subscriptionId, single);
            }
        }

        public async Task Delete(int subscriptionId, string[] pathParts)
        {
            try
            {
                string[] path = null;
                bool extendedPath = false;
                if (Path.Length < pathParts.Length)
                {
                    path = pathParts.Take(Path.Length).ToArray();
                    extendedPath = true;
                }
                else if (Path.Length == pathParts.Length)
                {
                    path = pathParts;
                }
                else // this Route Path is deeper than received update path
                {
                    await ForceDelete(subscriptionId, pathParts, Path.Length - pathParts.Length);
                    return;
                }

                if (!KeepState)
                {
                    // Bypass FlexObject completely
                    await UpdateHandlerAsync(new Token<T>(TokenTypes.Delete, path, null));
                    return;
                }

                Token<T> t = default(Token<T>);
                if (extendedPath)
                {
                    if (CurrentState.TryGetValue(path, out var obj))
                    {
                        FlexObject flexObj = JObject.FromObject(obj.Value).ToObject<FlexObject>();
                        FlexMerger.Remove(flexObj, FlexObject.Mask(pathParts.Skip(Path.Length).ToArray()));
                        t = new Token<T>(TokenTypes.Delete, pathParts, () =>
                        {
                            var result = flexObj.Convert<T>();
                            flexObj = null;
                            return result;
                        });
                        CurrentState[path] = t;
                        FlexMerger.Replace(StateTree, path, new FlexValue(t));
                    }
                }
                else
                {
                    CurrentState.TryRemove(path, out var v);
                    FlexMerger.Remove(StateTree, FlexObject.Mask(path));
                }

                if (t.Path == null)
                {
                    t = new Token<T>(TokenTypes.Delete, pathParts, null);
                }

                await UpdateHandlerAsync(t);
            }
            catch (Exception e)
            {
                string lWarning = "";
                if (pathParts == null)
                {
                    lWarning = $"Delete => Id: {subscriptionId}, RoutePath: \"{string.Join("/", Path)}\", DeletePath: null";
                }
                else
                {
                    lWarning = $"Delete => Id: {subscriptionId}, RoutePath: \"{string.Join("/", Path)}\", DeletePath: {string.Join("/", pathParts)}";
                }
                Logger.Log($"{HubName} - {Type}", "SubError", lWarning, e);
            }
        }

        public string HubName { get; }

        public string[] Path { get; }

        public bool HasWildcard { get; }

        public bool KeepState { get; set; }

        public Task StorePath(int pathId, string[] path)
        {
            KnownPaths[pathId] = path;
            return TaskComplete.Done;
        }
        public ConcurrentDictionary<string[], Token<T>> CurrentState { get; set; }

        private Dictionary<int, string[]> KnownPaths { get; }

        public IVLogger Logger { get; }

        public string[] GetKnownPath(int id) => KnownPaths[id];

        public VTypes Type { get; }

        public IVSubscriptionHandler Subscription { get; set; }
    }
}
