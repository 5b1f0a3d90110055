/*
 * Assigns integer ids to paths and looks them up both ways through two immutable dictionaries that
 * are replaced under a lock, so reads outside the lock see a whole dictionary. StoredPath holds a
 * current path and a chain of handlers that receive it whenever it is stored.
 */
using System.Collections.Immutable;
using V.DB.Messages;

namespace V.DB
{
    public class PathMapper
    {
        public PathMapper(bool internKeys)
        {
            InternKeys = internKeys;
            IdToPath = ImmutableDictionary<int, VPath>.Empty;
            // Keyed by array content through PathEqualityComparer, so separate arrays with equal
            // segments find the same id.
            PathToId = ImmutableDictionary.Create<string[], int>(PathEqualityComparer.Instance);
            Lock = new object();
            NextId = 2;
        }

        public bool InternKeys { get; }
        public VPath CurrentPath { get; set; }

        ImmutableDictionary<int, VPath> IdToPath { get; set; }
        ImmutableDictionary<string[], int> PathToId { get; set; }

        object Lock { get; }
        int NextId { get; set; }

        internal bool TryUnpack(int pathId, out VPath path) {

            return IdToPath.TryGetValue(pathId, out path);
        }

        /// <summary>
        /// Interning rewrites the passed path's own PathParts array in place. An id or parts
        /// sequence already present is overwritten in its map.
        /// </summary>
        internal void Save(VPath path)
        {
            if (InternKeys)
            {
                for (int i = 0; i < path.PathParts.Length; i++)
                {
                    path.PathParts[i] = string.Intern(path.PathParts[i]);
                }
            }

            lock (Lock)
            {
                IdToPath = IdToPath.SetItem(path.PathId, path);
                PathToId = PathToId.SetItem(path.PathParts, path.PathId);
            }
        }

        /// <summary>
        /// An unknown id is ignored; otherwise both directions are removed together under the lock.
        /// </summary>
        internal void Remove(int pathId)
        {
            lock (Lock)
            {
                if (!IdToPath.TryGetValue(pathId, out var path))
                {
                    return;
                }

                PathToId = PathToId.Remove(path.PathParts);
                IdToPath = IdToPath.Remove(path.PathId);
            }
        }

        /// <summary>
        /// Double-checked: the unlocked lookup serves known paths, and the recheck inside the lock
        /// ensures each distinct parts sequence gets one id. Ids start at 2, so the first new path
        /// gets 2 and the next 3. Save takes the same lock again, which Monitor allows.
        /// </summary>
        internal VPath GetOrMap(string[] parts)
        {
            if (!PathToId.TryGetValue(parts, out int id))
            {
                lock (Lock)
                {
                    if (!PathToId.TryGetValue(parts, out id))
                    {
                        id = NextId++;
                        var path = new VPath(id, parts);
                        Save(path);
                    }
                }
            }

            return IdToPath[id];
        }

        internal bool TryGetId(string[] parts, out int pathId)
        {
            return PathToId.TryGetValue(parts, out pathId);
        }
    }

    public class StoredPath
    {
        /// <summary>
        /// The handler is set before Store, so the initial path is delivered to it at once.
        /// </summary>
        public StoredPath(VPath path, System.Action<VPath> handler)
        {
            Handler = handler;
            Store(path);
        }

        /// <summary>
        /// The new handler runs after the existing chain on every later Store, and also runs
        /// immediately with the current path unless that path's id is TempId.
        /// </summary>
        public void AddHandler(System.Action<VPath> handler)
        {
            lock (this)
            {
                var currentHandler = Handler;
                Handler = (x) =>
                {
                    currentHandler(x);
                    handler(x);
                };

                if (Path.PathId != VPath.TempId)
                {
                    handler(Path);
                }
            }
        }

        public VPath Path { get; private set; }
        public System.Action<VPath> Handler { get; private set; }

        /// <summary>
        /// Stores the path and runs the whole handler chain under the same lock, even when the
        /// path's id is TempId.
        /// </summary>
        public void Store(VPath path)
        {
            lock (this)
            {
                Path = path;
                Handler(path);
            }
        }
    }
}
