/*
 * Implements ISubscriptionRoute by passing each update or delete straight to the handler given at
 * construction, tagged with the route's VTypes. Update tokens are relabelled as Snapshot until the
 * owning Subscription reports IsSnapshotComplete. Exceptions from the handler are caught and
 * logged with the hub name, route path and update path, so a failing callback does not reach the
 * caller. StorePath records path ids in KnownPaths for later lookup by GetKnownPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using V.DB.Access;
using V.DB.Logging;
using V.DB.Payload;

namespace V.DB.PubSub
{
    // Hands each push to its handler as it comes, keeping no state.
    internal class RawSubscriptionRoute : ISubscriptionRoute
    {
        public RawSubscriptionRoute(string hubName, VTypes type, string[] path, Action<VTypes, TokenTypes, string[], IPayload> updateHandler, IVLogger logger)
        {
            HubName = hubName;
            Type = type;
            Path = path;
            // True when any segment of the route path equals FlexObject.Wildcard. Path must be
            // non-null here.
            HasWildcard = Path.Contains(FlexObject.Wildcard);
            KnownPaths = new Dictionary<int, string[]>();
            UpdateHandler = updateHandler;
            Logger = logger;
        }

        private Action<VTypes, TokenTypes, string[], IPayload> UpdateHandler { get; }

        private Dictionary<int, string[]> KnownPaths { get; }

        private IVLogger Logger { get; }

        public string HubName { get; }

        public string[] Path { get; }

        public bool HasWildcard { get; }

        public VTypes Type { get; }

        public bool KeepState { get; set; }

        public IVSubscriptionHandler Subscription { get; set; }

        /// <summary>
        /// There is nothing to clear, because the route keeps no values, only path ids.
        /// </summary>
        public void ClearState()
        {
        }

        /// <summary>
        /// Throws KeyNotFoundException for an id that was never passed to StorePath.
        /// </summary>
        public string[] GetKnownPath(int id) => KnownPaths[id];

        public Task StorePath(int pathId, string[] path)
        {
            // The indexer overwrites, so storing the same id twice keeps the later path.
            KnownPaths[pathId] = path;
            return TaskComplete.Done;
        }

        public Task UpdateData(TokenTypes type, int subscriptionId, string[] pathParts, IPayload payload)
        {
            // Subscription must be assigned before the first update arrives, because it is
            // dereferenced here.
            if (!Subscription.IsSnapshotComplete && type == TokenTypes.Update)
            {
                type = TokenTypes.Snapshot;
            }

            Handle(type, subscriptionId, pathParts, payload);
            return TaskComplete.Done;
        }

        public Task Delete(int subscriptionId, string[] pathParts)
        {
            // Deletes reach the handler with a null payload.
            Handle(TokenTypes.Delete, subscriptionId, pathParts, null);
            return TaskComplete.Done;
        }

        private void Handle(TokenTypes type, int subscriptionId, string[] pathParts, IPayload payload)
        {
            try
            {
                UpdateHandler(Type, type, pathParts, payload);
            }
            catch (Exception e)
            {
                // A null path is logged as the word null, so building the message cannot throw.
                var updatePath = pathParts == null ? "null" : string.Join("/", pathParts);
                Logger.Log($"{HubName} - {Type}", "SubError", $"{type} => Id: {subscriptionId}, RoutePath: \"{string.Join("/", Path)}\", UpdatePath: {updatePath}", e);
            }
        }
    }
}
