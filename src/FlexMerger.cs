/*
 * Merges, removes, intersects, replaces and walks trees of FlexObject members, where each member
 * value is a plain value, a FlexArray, a nested FlexObject or a FlexLazy. Members that hold a
 * FlexLazy are read through GetValue before they are examined. Masks are FlexObjects whose shape
 * picks members: a nested FlexObject in a mask descends into the data, any other mask value
 * selects the whole data member, and the FlexObject.Wildcard key matches every member. Inflate
 * turns a mask match into a flat list of Traversed values, each paired with its key path, and
 * Condense uses Merge, Wrap and Inflate together to regroup values found at several paths. Diff
 * compares two values member by member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace V.DB
{
    public static class FlexMerger
    {
        /// <summary>
        /// Returns the SafeRef result when obj is an IFlexObject, and otherwise returns obj itself
        /// unchanged, including when obj is null.
        /// </summary>
        public static object TryCopyFrom(object obj)
        {
            return
                (obj as IFlexObject)?.SafeRef() ?? 
                    obj;
        }

        /// <summary>
        /// Deletes from target every member that mask names; a mask member holding a nested
        /// FlexObject removes only the matching sub-members, while any other mask value removes the
        /// whole target member.
        /// </summary>
        public static void Remove(FlexObject target, FlexObject mask)
        {
            foreach (var maskMember in mask.Members)
            {
                if (target.TryGetValue(maskMember.Key, out var _current))
                {
                    // The stored member may be a FlexLazy, so it is resolved first; without this
                    // the FlexObject check below would fail and the whole member would be removed
                    // instead of only the masked parts.
                    if (_current is FlexLazy lazy)
                        _current = lazy.GetValue();

                    if (_current is FlexObject obj)
                    {
                        if (maskMember.Value is FlexObject child)
                        {
                            Remove(obj, child);
                            // When the recursive removal leaves the child with no members, the
                            // now-empty child is dropped as well, so a mask of {a:{b:1}} applied
                            // to {a:{b:2}} leaves an empty target.
                            if (obj.Count == 0)
                                target.Remove(maskMember.Key);
                        }
                        else
                        {
                            target.Remove(maskMember.Key);
                        }
                    }
                    else
                    {
                        target.Remove(maskMember.Key);
                    }
                }
            }
        }


        /// <summary>
        /// Walks mask and intersection in parallel and awaits actionAsync once per matched leaf,
        /// one at a time in member order; returns true if at least one leaf was reported, false if
        /// nothing matched.
        /// </summary>
        public async static Task<bool> InflateAsync(FlexObject mask, FlexObject intersection, Func<Traversed<object>, Task> actionAsync, string[] currentPath = null)
        {
            string[] _nextPath = null;
            bool result = false;
            
            foreach (var maskMember in mask.Members)
            {
                // A wildcard mask member applies its value to every member of intersection, each
                // under that member's own key.
                if (maskMember.Key == FlexObject.Wildcard)
                {
                    EnsureNextPath(ref _nextPath, currentPath);
                    foreach (var brush in intersection.Members)
                    {
                        var success = await InflateMemberAsync(brush.Key, maskMember.Value, brush.Value, actionAsync, _nextPath);
                        result |= success;
                    }
                    continue;
                }

                // An exact key match is tried first; if the data has no such key but has a
                // wildcard member, that member's value is used under the mask's key.
                if (intersection.TryGetValue(maskMember.Key, out var dataMemberValue) || intersection.TryGetValue(FlexObject.Wildcard, out dataMemberValue))
                {
                    EnsureNextPath(ref _nextPath, currentPath);
                    var success = await InflateMemberAsync(maskMember.Key, maskMember.Value, dataMemberValue, actionAsync, _nextPath);
                    result |= success;
                }
            }
            return result;
        }

        /// <summary>
        /// Handles one matched member: recurses when both sides are FlexObjects, and otherwise
        /// reports the data value as a leaf.
        /// </summary>
        static async Task<bool> InflateMemberAsync(string key, object maskValueObj, object intersectionMemberObj, Func<Traversed<object>, Task> action, string[] nextPath)
        {
            // The last slot of the shared path buffer holds the current key; sibling members
            // overwrite it in turn, so the buffer only stays valid until the next sibling is
            // visited.
            nextPath[nextPath.Length - 1] = key;

            if (intersectionMemberObj is FlexLazy lazy)
                intersectionMemberObj = lazy.GetValue();

            if (maskValueObj is FlexObject maskObject && intersectionMemberObj is FlexObject dataObject)
                return await InflateAsync(maskObject, dataObject, action, nextPath);

            // The path is cloned because the buffer is reused for later siblings; handing out the
            // buffer itself would let later keys change paths already delivered to the action.
            await action(Traversed.Create(intersectionMemberObj, (string[])nextPath.Clone()));
            return true;
        }


        /// <summary>
        /// Builds the full result list at call time through InflateEnumerable, so the traversal and
        /// any FlexLazy resolution happen here, not when the sequence is enumerated.
        /// </summary>
        public static IEnumerable<Traversed<object>> Inflate(FlexObject mask, FlexObject intersection)
        {
            return new InflateEnumerable(mask, intersection);
        }

        /// <summary>
        /// Synchronous twin of InflateAsync with the same matching rules; the action is called
        /// directly for each leaf, and the return value is true once any leaf was reported.
        /// </summary>
        public static bool Inflate(FlexObject mask, FlexObject intersection, Action<Traversed<object>> actionAsync, string[] currentPath = null)
        {
            string[] _nextPath = null;
            bool result = false;

            foreach (var maskMember in mask.Members)
            {
                if (maskMember.Key == FlexObject.Wildcard)
                {
                    EnsureNextPath(ref _nextPath, currentPath);
                    foreach (var brush in intersection.Members)
                    {
                        var success = InflateMember(brush.Key, maskMember.Value, brush.Value, actionAsync, _nextPath);
                        result |= success;
                    }
                    continue;
                }


                if (intersection.TryGetValue(maskMember.Key, out var dataMemberValue) || intersection.TryGetValue(FlexObject.Wildcard, out dataMemberValue))
                {
                    EnsureNextPath(ref _nextPath, currentPath);
                    var success = InflateMember(maskMember.Key, maskMember.Value, dataMemberValue, actionAsync, _nextPath);
                    result |= success;
                }
            }
            return result;
        }


        /// <summary>
        /// Synchronous twin of InflateMemberAsync: writes key into the last path slot, unwraps a
        /// FlexLazy, recurses for object-to-object matches, and otherwise hands the action a cloned
        /// path with the leaf value.
        /// </summary>
        static bool InflateMember(string key, object maskValueObj, object intersectionMemberObj, Action<Traversed<object>> action, string[] nextPath)
        {
            nextPath[nextPath.Length - 1] = key;

            if (intersectionMemberObj is FlexLazy lazy)
                intersectionMemberObj = lazy.GetValue();

            if (maskValueObj is FlexObject maskObject && intersectionMemberObj is FlexObject dataObject)
                return Inflate(maskObject, dataObject, action, nextPath);

            action(Traversed.Create(intersectionMemberObj, (string[])nextPath.Clone()));
            return true;
        }

        /// <summary>
        /// Prepares a buffer one slot longer than currentPath with currentPath copied into its
        /// front; the last slot is left for the member key.
        /// </summary>
        static void EnsureNextPath(ref string[] nextPath, string[] currentPath)
        {
            // At the root there is no prefix, so a single-slot buffer is enough; for example, the
            // key "a" yields the path ["a"].
            if (currentPath == null)
            {
                nextPath = new string[1];
            }
            else if (nextPath == null || nextPath.Length <= currentPath.Length)
            {
                // For a prefix ["a","b"] this allocates a buffer of length 3 with "a" and "b"
                // copied in; each recursion level therefore gets its own buffer, and the caller's
                // buffer is left untouched.
                nextPath = new string[currentPath.Length + 1];
                Array.Copy(currentPath, nextPath, currentPath.Length);
            }
        }

        /// <summary>
        /// True when every position of target matches the same position of source, either exactly
        /// or because either side holds the wildcard; source may be longer. For example, source
        /// ["a","b","c"] with target ["a",Wildcard] is true, while an empty target or target
        /// ["a","b","c","d"] is false.
        /// </summary>
        public static bool IntersectPath(string[] source, string[] target)
        {
            if (target.Length == 0)
                return false;

            if (source.Length < target.Length)
                return false;

            for (int i = 0; i < target.Length; i++)
            {
                if(source[i] != target[i])
                {
                    if (source[i] != FlexObject.Wildcard)
                        if (target[i] != FlexObject.Wildcard)
                            return false;
                }
            }

            return true;
        }



        /// <summary>
        /// Produce a subset of the <see cref="FlexObject"/> data, where the mask members only include the intersecting brushes.
        /// </summary>
        public static bool Intersect(FlexObject mask, FlexObject data, out FlexObject result)
        {
            // A fresh result object is always returned, even when nothing intersects; added
            // reports whether it received any member.
            result = new FlexObject();
            bool added = false;

            // The loop runs over whichever side has fewer members and looks each key up in the
            // other side.
            if (mask.Count <= data.Count)
            {
                foreach (var maskMember in mask.Members)
                {
                    // A wildcard mask member pairs its value with every data member; an exact key
                    // handled later in the loop can overwrite what the wildcard wrote under the
                    // same name.
                    if (maskMember.Key == FlexObject.Wildcard)
                    {
                        added = IterateDataMembers(data, result, added, maskMember);
                        continue;
                    }

                    // Keys found only in the mask are skipped, so the result only ever contains
                    // keys that are present in data.
                    if (data.TryGetValue(maskMember.Key, out var dataMemberValue))
                        added = IntersectMember(result, maskMember.Key, maskMember.Value, dataMemberValue)
                            || added;
                }
            }
            else
            {
                added = IterateDataMembers(mask, data, result, added);
            }

            return added;
        }

        /// <summary>
        /// Used when data is the smaller side: each data member is paired with the mask member of
        /// the same key or, failing that, with the mask's wildcard member.
        /// </summary>
        private static bool IterateDataMembers(FlexObject mask, FlexObject data, FlexObject result, bool added)
        {
            foreach (var dataMember in data.Members)
            {
                var found = false;
                if (mask.TryGetValue(dataMember.Key, out var maskValue))
                    found = true;
                else if (mask.TryGetValue(FlexObject.Wildcard, out maskValue))
                    found = true;

                if (found)
                {
                    added = IntersectMember(result, dataMember.Key, maskValue, dataMember.Value)
                        || added;
                }
            }

            return added;
        }

        /// <summary>
        /// Pairs one wildcard mask member with every member of data, keeping each data key in the
        /// result.
        /// </summary>
        private static bool IterateDataMembers(FlexObject data, FlexObject result, bool added, KeyValuePair<string, object> maskMember)
        {
            foreach (var dataMember in data.Members)
            {
                added = IntersectMember(result, dataMember.Key, maskMember.Value, dataMember.Value) 
                       || added;
            }

            return added;
        }

        /// <summary>
        /// Writes one matched member into result and returns whether it did. When both sides are
        /// FlexObjects the value is their recursive intersection; otherwise the data value is
        /// copied as it stands.
        /// </summary>
        private static bool IntersectMember(FlexObject result, string maskKey, object maskValueObj, object dataPartObj)
        {
            if (dataPartObj is FlexLazy lazy)
                dataPartObj = lazy.GetValue();

            if (maskValueObj is FlexObject maskValueObject
                && dataPartObj is FlexObject dataPartObject)
            {
                // An empty nested intersection is not written, so a mask {a:{x:1}} against data
                // {a:{y:2}} leaves a absent from the result rather than set to an empty object.
                if (!Intersect(maskValueObject, dataPartObject, out var intersection))
                    return false;

                result.SetValue(maskKey, intersection);
            }
            else
            {
                result.SetValue(maskKey, dataPartObj);
            }

            return true;
        }

        /// <summary>
        /// Walks target along path and stores source at the final key, replacing whatever was
        /// there. Missing intermediate members, and intermediate members that are not FlexObjects,
        /// are replaced by new empty FlexObjects; an empty path changes nothing.
        /// </summary>
        public static void Replace(FlexObject target, string[] path, IFlexObject source, FlexMergeOptions options = FlexMergeOptions.None)
        {
            for (int i = 0; i < path.Length; i++)
            {
                var member = path[i];
                if (i == (path.Length - 1))
                {
                    // With ConvertToArray, a source that is not already an array is stored wrapped
                    // in a new FlexArray.
                    if (options == FlexMergeOptions.ConvertToArray)
                    {
                        if (source.Type != FlexObjectTypes.Array)
                        {
                            source = new FlexArray(source);
                        }
                    }
                    target.SetValue(member, source);
                    return;
                }

                FlexObject _next = null;
                if(target.TryGetValue(member, out var _current))
                {
                    if (_current is FlexLazy lazy)
                        _current = lazy.GetValue();

                    if(_current is FlexObject)
                    {
                        _next = _current as FlexObject;
                    }
                    else
                    {
                        // An existing scalar or array at an intermediate key is discarded here so
                        // the walk can continue through an object.
                        target.SetValue(member, _next = new FlexObject());
                    }
                }
                else
                {
                    target.SetValue(member, _next = new FlexObject());
                }
                target = _next;
            }
        }

        /// <summary>
        /// Same as the other Replace overload, except that hubName is resolved or created as an
        /// extra first level before path is walked; with an empty path the hub object is still
        /// created, but source is not stored.
        /// </summary>
        public static void Replace(FlexObject target, string hubName, string[] path, IFlexObject source, FlexMergeOptions options = FlexMergeOptions.None)
        {
            FlexObject _next = null;
            if (target.TryGetValue(hubName, out var _current))
            {
                if (_current is FlexLazy lazy)
                    _current = lazy.GetValue();

                if (_current is FlexObject)
                {
                    _next = _current as FlexObject;
                }
                else
                {
                    target.SetValue(hubName, _next = new FlexObject());
                }
            }
            else
            {
                target.SetValue(hubName, _next = new FlexObject());
            }

            target = _next;

            for (int i = 0; i < path.Length; i++)
            {
                var member = path[i];
                if (i == (path.Length - 1))
                {
                    if (options == FlexMergeOptions.ConvertToArray)
                    {
                        if (source.Type != FlexObjectTypes.Array)
                        {
                            source = new FlexArray(source);
                        }
                    }
                    target.SetValue(member, source);
                    return;
                }

                if (target.TryGetValue(member, out _current))
                {
                    if (_current is FlexLazy lazy)
                        _current = lazy.GetValue();

                    if (_current is FlexObject)
                    {
                        _next = _current as FlexObject;
                    }
                    else
                    {
                        target.SetValue(member, _next = new FlexObject());
                    }
                }
                else
                {
                    target.SetValue(member, _next = new FlexObject());
                }
                target = _next;
            }
        }

        /// <summary>
        /// Merges every item into one tree at its own path, then collects everything found at path
        /// from that tree. Because the mask leaf is the non-object value true, whatever sits at
        /// path is reported whole, and wildcard segments in path select every member at that level.
        /// </summary>
        internal static List<Traversed<object>> Condense(string[] path, List<Traversed<IFlexObject>> list)
        {
            
            var flexObject = new FlexObject();
            foreach (var item in list)
            {
                Merge(flexObject, Wrap(item.Value, item.Path));
            }

            var resultList = new List<Traversed<object>>();
            Inflate(Wrap((object)true, path), flexObject, item =>
            {
                resultList.Add(item);
            });

            return resultList;
        }


        /// <summary>
        /// Copies each member of source into target: nested objects are merged recursively, arrays
        /// go through MergeArray, and other values overwrite the target member. With
        /// ConvertToArray, plain values are also turned into or appended to arrays.
        /// </summary>
        public static void Merge(FlexObject target, FlexObject source, FlexMergeOptions options = FlexMergeOptions.None)
        {
            foreach (var member in source.Members)
            {
                if(member.Value is FlexObject vmember)
                {
                    MergeObject(target, vmember, member.Key, options);
                }
                else if(member.Value is FlexArray vmemberArr)
                {
                    MergeArray(target, vmemberArr, member.Key, options);
                }
                else if (options == FlexMergeOptions.ConvertToArray)
                {
                    MergeArray(target, member.Value, member.Key, options);
                }
                else
                {
                    MergeValue(target, member.Value, member.Key);
                }
            }
        }


        /// <summary>
        /// Normalizes value into an element list: the items of a FlexArray, the SafeRef result of
        /// any other IFlexObject as a single element, or the plain value as a single element.
        /// </summary>
        static void MergeArray(FlexObject target, object value, string name, FlexMergeOptions options = FlexMergeOptions.None)
        {
            object[] right;

            switch(value)
            {
                case FlexArray arr:
                    right = arr.Value;
                    break;
                case IFlexObject flex:
                    right = new object[] { flex.SafeRef() };
                    break;
                default:
                    right = new object[] { value };
                    break;
            }
            

            if (options == FlexMergeOptions.ConvertToArray)
            {
                // With ConvertToArray an existing array is extended, so merging [1] and then 2
                // into the same name yields [1,2]; any existing non-array value is replaced.
                if (target.TryGetValue(name, out object left))
                {
                    if (left is FlexLazy lazy)
                        left = lazy.GetValue();

                    if (left is FlexArray arr)
                    {
                        target.SetValue(name, new FlexArray(arr.Value.Concat(right).ToArray()));
                        return;
                    }
                    else
                    {
                        target.SetValue(name, new FlexArray(right));
                        return;
                    }
                }
                else
                {
                    target.SetValue(name, new FlexArray(right));
                    return;
                }
            }

            // Without ConvertToArray the target member is replaced by a new array holding only the
            // incoming elements.
            target.SetValue(name, new FlexArray(right));
        }

        /// <summary>
        /// Stores value under name, putting the SafeRef result in place of any IFlexObject.
        /// </summary>
        static void MergeValue(FlexObject target, object value, string name)
        {
            switch(value)
            {
                case IFlexObject flex:
                    target.SetValue(name, flex.SafeRef());
                    break;

                default:
                    target.SetValue(name, value);
                    break;
            }
        }

        /// <summary>
        /// Merges one nested object into target under name, creating the member if it is missing.
        /// </summary>
        static void MergeObject(FlexObject target, FlexObject source, string name, FlexMergeOptions options)
        {
            bool created = false;
            if (!target.TryGetValue(name, out var _left))
            {
                created = true;
                // With no options the source's SafeRef result is stored directly; with options the
                // object is rebuilt member by member so those options also apply to nested values.
                if (options == FlexMergeOptions.None)
                    target.SetValue(name, _left = source.SafeRef());
                else
                {
                    target.SetValue(name, _left = new FlexObject());
                    Merge((FlexObject)_left, source, options);
                }
            }

            if (created)
                return;

            if (_left is FlexLazy lazy)
                _left = lazy.GetValue();

            switch (_left)
            {
                case FlexObject left:
                    Merge(left, source, options);
                    break;
                // An existing non-object value at name cannot be merged into, so it is replaced in
                // the same way as a missing member.
                default:
                    if (options == FlexMergeOptions.None)
                    {
                        target.SetValue(name, source.SafeRef());
                    }
                    else
                    {
                        target.SetValue(name, _left = new FlexObject());
                        Merge((FlexObject)_left, source, options);
                    }
                    break;
            }
        }


        /// <summary>
        /// Returns true when target and source differ and false when they are equal, comparing
        /// FlexObjects, arrays and values recursively.
        /// </summary>
        public static bool Diff(object target, object source)
        {
            try
            {
                if (Object.Equals(target, source))
                    return false;

                var _target = target as IFlexObject;
                var _source = source as IFlexObject;
                // Unequal values are reported as different when either one is not an IFlexObject,
                // so two distinct plain objects count as different.
                if (_source == null || _target == null)
                    return true;

                if (_source.Type != _target.Type)
                    return true;

                var targetValue = _target.GetValue();
                var sourceValue = _source.GetValue();
                if (Object.Equals(targetValue, sourceValue))
                    return false;
                if (sourceValue == null || targetValue == null)
                    return true;

                switch (_source.Type)
                {
                    // Value types already failed the equality check above, so they differ.
                    case FlexObjectTypes.Value:
                        return true;

                    case FlexObjectTypes.Array:
                        {
                            var sourceArray = (Array)sourceValue;
                            var targetArray = (Array)targetValue;
                            // Arrays differ when their lengths differ, or when any element differs
                            // at the same index in a recursive check.
                            if (sourceArray.Length != targetArray.Length)
                                return true;


                            for (int i = 0; i < sourceArray.Length; i++)
                            {
                                if (Diff(targetArray.GetValue(i), sourceArray.GetValue(i)))
                                    return true;
                            }

                            return false;
                        }
                    case FlexObjectTypes.Object:
                        {
                            var sourceMembers = ((FlexObject)sourceValue).Members;
                            var targetMembers = ((FlexObject)targetValue).Members;
                            // Objects differ when their member counts differ, when a source key is
                            // missing from target, or when any shared member differs recursively.
                            if (sourceMembers.Count != targetMembers.Count)
                                return true;

                            foreach (var sourceMember in sourceMembers.Keys)
                            {
                                if (!targetMembers.TryGetValue(sourceMember, out var targetMemberValue))
                                    return true;

                                if (Diff(targetMemberValue, sourceMembers[sourceMember]))
                                    return true;
                            }

                            return false;
                        }
                }
            }
            catch{}            
            
            
            // Any case not settled above, including an exception thrown inside the try block,
            // returns true.
            return true;
        }


        /// <summary>
        /// Builds nested objects from the innermost key outward, then adds hubName as the outermost
        /// key; for example, the path ["a","b"] with target x gives {hub:{a:{b:x}}}. Throws when
        /// path is null or empty.
        /// </summary>
        public static FlexObject WrapWithHub(object target, string hubName, string[] path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (path.Length == 0)
                throw new ArgumentException("path had no elements");

            var initialMember = path[path.Length - 1];

            FlexObject final = new FlexObject(initialMember, target);

            for (int i = (path.Length - 2); i >= 0; i--)
            {
                final = new FlexObject(path[i], final);
            }


            final = new FlexObject(hubName, final);

            return final;
        }

        /// <summary>
        /// Builds nested objects from the last key outward, so Wrap(x, "a", "b") gives {a:{b:x}}.
        /// With a null or empty path, target is returned as it is and must itself be a FlexObject,
        /// since it is cast directly.
        /// </summary>
        public static FlexObject Wrap(object target, params string[] path)
        {
            if (path == null || path.Length == 0)
                return (FlexObject)target;

            var initialMember = path[path.Length - 1];

            FlexObject final = new FlexObject(initialMember, target);

            for (int i = (path.Length - 2); i >= 0; i--)
            {
                final = new FlexObject(path[i], final);
            }

            return final;
        }


        /// <summary>
        /// Collects all Inflate results into a list in its constructor; each enumeration then
        /// replays that same list, without traversing the data again.
        /// </summary>
        class InflateEnumerable : IEnumerable<Traversed<object>>
        {
            List<Traversed<object>> _list;
            public InflateEnumerable(FlexObject mask, FlexObject intersection)
            {
                _list = new List<Traversed<object>>();

                Inflate(mask, intersection, traversed =>
                {
                    _list.Add(traversed);
                });
            }

            public IEnumerator<Traversed<object>> GetEnumerator()
            {
                return _list.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return _list.GetEnumerator();
            }
        }
    }

    /// <summary>
    /// Pairs a value with the key path where it was found; Path is the array handed over at
    /// creation.
    /// </summary>
    public struct Traversed<T>
    {
        public string[] Path { get; set; }
        public T Value { get; set; }
    }

    /// <summary>
    /// Non-generic helper, so Create can infer T from the value argument.
    /// </summary>
    public static class Traversed
    {
        public static Traversed<T> Create<T>(T value, params string[] path)
        {
            return new Traversed<T>
            {
                Path = path,
                Value = value,
            };
        }
    }
}
