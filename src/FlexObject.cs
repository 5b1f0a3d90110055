/*
 * A mutable string-keyed node that keeps its members in an immutable dictionary, swaps in a new
 * dictionary on each change, and also exposes them through the non-generic IDictionary interface.
 * Scalars are stored unwrapped, nested FlexObject and FlexArray nodes are stored as nodes, and
 * JSON conversion goes through FlexConverter via the class attribute. Factory methods wrap a value
 * under a path by nesting one single-member object per segment, and ExtractPath reverses this by
 * walking down single-member chains. TryNavigate and TryInflate walk a path through nested objects
 * and resolve FlexLazy members on the way; TryInflate also falls back to the "*" key.
 */
using System.Collections.Immutable;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Linq;
using System;
using System.Collections;

namespace V.DB
{
    [DebuggerDisplay("{Type} - {GetDebugDisplay(),nq}")]
    [JsonConverter(typeof(FlexConverter))]
    public class FlexObject : IFlexObject, IDictionary
    {
        /// <summary>
        /// This key acts as the match-any segment in TryInflate and in
        /// PathEqualityComparer.CanInflate.
        /// </summary>
        public static string Wildcard { get; } = "*";
        private static JsonSerializer JsonSerializer { get; set; }
        private static JsonSerializerSettings JsonSettings { get; set; }

        /// <summary>
        /// Replaces the settings process-wide, so every instance's ToJSON and Convert calls use
        /// them from then on.
        /// </summary>
        public static void SetJsonSerializerSettings(JsonSerializerSettings settings)
        {
            JsonSerializer = JsonSerializer.Create(settings);
            JsonSettings = settings;
        }

        /// <summary>
        /// The defaults leave null and default-valued properties out when serializing.
        /// </summary>
        static FlexObject()
        {
            JsonSettings = new JsonSerializerSettings
            {
                DefaultValueHandling = DefaultValueHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore
            };

            SetJsonSerializerSettings(JsonSettings);
        }

        /// <summary>
        /// Every change replaces this reference rather than editing the dictionary, so a reader
        /// holding an earlier dictionary keeps seeing it unchanged; volatile makes the new
        /// reference visible to other threads.
        /// </summary>
        volatile ImmutableDictionary<string, object> _members;

        /// <summary>
        /// With no path, the parsed value is returned directly. FromJSON(json, "a", "b") yields
        /// {"a":{"b":parsed}}, and SetValue unwraps a parsed FlexValue to its raw value.
        /// </summary>
        public static IFlexObject FromJSON(string json, params string[] path)
        {
            if (path.Length == 0)
            {
                var obj = JsonConvert.DeserializeObject<IFlexObject>(json);
                return obj;
            }

            return new FlexObject(path[0], value: FromJSON(json, path.Skip(1).ToArray()));
        }

        public static IFlexObject FromJObject(JObject jObject, params string[] path)
        {
            if (path.Length == 0)
            {
                var obj = jObject.ToObject<IFlexObject>();
                return obj;
            }

            return new FlexObject(path[0], value: FromJObject(jObject, path.Skip(1).ToArray()));
        }

        /// <summary>
        /// Each element is converted to IFlexObject and the results are wrapped in a FlexArray
        /// before any path wrapping.
        /// </summary>
        public static IFlexObject FromJArray(JArray jArray, params string[] path)
        {
            if (path.Length == 0)
            {
                var obj = jArray.ToObject<IFlexObject[]>();
                return new FlexArray(obj);
            }

            return new FlexObject(path[0], value: FromJArray(jArray, path.Skip(1).ToArray()));
        }

        /// <summary>
        /// Returns {"Count": n, "Sample": {...}}, where Sample holds the first sampleCount keys in
        /// the dictionary's enumeration order. Nested objects are summarized recursively, arrays
        /// are cut to sampleCount elements, and scalars are copied. With 5 members and sampleCount
        /// 2, Count is 5 and Sample has 2 entries.
        /// </summary>
        public virtual FlexObject GetMetaData(int sampleCount)
        {
            var mdFo = new FlexObject();

            mdFo["Count"] = _members.Count;

            var subFo = new FlexObject();
            var keys = _members.Keys.ToList();

            for (var i = 0; i < Math.Min(sampleCount, keys.Count); i++)
            {
                var value = _members[keys[i]];

                switch (value)
                {
                    case FlexObject flxObj:
                        subFo.SetValue(keys[i], flxObj.GetMetaData(sampleCount));
                        break;
                    case FlexArray flxObj:
                        subFo.SetValue(keys[i], new FlexArray(flxObj.Value.Take(sampleCount).ToArray()));
                        break;
                    default:
                        subFo.SetValue(keys[i], value);
                        break;
                }
            }

            mdFo["Sample"] = subFo;

            return mdFo;
        }

        /// <summary>
        /// An empty or null path gives an empty object; otherwise the work is delegated to
        /// FlexMerger.WrapWithHub.
        /// </summary>
        public static FlexObject MaskWithHub(string hubName, params string[] path)
        {
            if (path == null || path.Length == 0)
            {
                return new FlexObject();
            }

            return FlexMerger.WrapWithHub(true, hubName, path);
        }

        public static FlexObject Mask(params string[] path)
        {
            if (path.Length == 0)
            {
                return new FlexObject();
            }

            return FlexMerger.Wrap(true, path);
        }

        /// <summary>
        /// The path needs at least one segment, and the last segment holds the items as a
        /// FlexArray: ("a", "b") gives {"a":{"b":[...]}}.
        /// </summary>
        public static FlexObject FromEnumerable<T>(System.Collections.Generic.IEnumerable<T> enumerable, params string[] path)
        {
            if (path.Length == 1)
            {
                return Create(path[0], enumerable: enumerable);
            }

            return new FlexObject(path[0], value: FromEnumerable(enumerable, path.Skip(1).ToArray()));
        }

        /// <summary>
        /// Same nesting as FromEnumerable, with the object itself stored under the last segment via
        /// SetValue.
        /// </summary>
        public static FlexObject FromObject<T>(T obj, params string[] path)
        {
            if (path.Length == 1)
            {
                return Create(path[0], (object)obj);
            }

            return new FlexObject(path[0], value: FromObject(obj, path.Skip(1).ToArray()));
        }

        public static FlexObject Create(string name, object obj)
        {
            return new FlexObject(name, obj);
        }

        public static FlexObject Create<T>(string name, System.Collections.Generic.IEnumerable<T> enumerable)
        {
            return Create(name, new FlexArray(enumerable.Cast<object>().ToArray()));
        }

        public FlexObject(string name, object value) : this() => this.SetValue(name, value);
        public FlexObject() : this(System.Collections.Immutable.ImmutableDictionary<string, object>.Empty) { }

        public FlexObject(ImmutableDictionary<string, object> members)
        {
            _members = members;
        }

        /// <summary>
        /// An object with no members is empty, and FlexConverter drops such objects when they are
        /// nested members.
        /// </summary>
        public bool IsEmpty => _members.Count == 0;

        public ImmutableDictionary<string, object> Members => _members;

        public bool HasMember(string name) => _members.ContainsKey(name);

        public FlexObjectTypes Type => FlexObjectTypes.Object;

        public int Count => _members.Count;

        public bool IsFixedSize => false;

        public bool IsReadOnly => false;

        public ICollection Keys => ((IDictionary)_members).Keys;

        public ICollection Values => ((IDictionary)_members).Values;

        public bool IsSynchronized => ((ICollection)_members).IsSynchronized;

        public object SyncRoot => ((ICollection)_members).SyncRoot;

        /// <summary>
        /// The getter returns the stored value without the unwrapping done by the string indexer.
        /// The setter casts the key to string, so a key that is not a string throws
        /// InvalidCastException.
        /// </summary>
        public object this[object key] { get => ((IDictionary)_members)[key]; set => SetValue((string)key, value); }

        /// <summary>
        /// Returns the object itself, which is why FlexConverter.WriteJson handles FlexObject
        /// separately.
        /// </summary>
        public object GetValue() => this;

        /// <summary>
        /// On {"a":{"b":5}}, the path ["a","b"] gives true and 5. A missing key, or a scalar
        /// reached before the last segment, gives false with result null. An empty path throws.
        /// </summary>
        public bool TryNavigate(string[] path, out object result)
        {

            result = null;
            var i = 0;
            if (path.Length == 0)
            {
                throw new Exception("Path was empty");
            }
            FlexObject prev = this;
            while (i < path.Length && prev.TryGetValue(path[i], out var valueObj))
            {
                if (valueObj is FlexLazy lazy)
                {
                    valueObj = lazy.GetValue();
                }
                i++;

                if (i == path.Length)
                {
                    result = valueObj;
                    return true;
                }
                if (valueObj is FlexObject flexObject)
                {
                    prev = flexObject;
                }
                else
                {
                    return false;
                }


            }

            return false;
        }

        /// <summary>
        /// An exact key is preferred over "*" at each level, so {"*":{"x":1}} with ["q","x"] gives
        /// true and 1. If a non-object is reached before the end, it returns false but leaves that
        /// value in result.
        /// </summary>
        public bool TryInflate(string[] path, out object result)
        {
            result = null;
            var i = 0;
            if (path.Length == 0)
            {
                throw new Exception("Path was empty");
            }
            FlexObject prev = this;
            object valueObj;
            while (i < path.Length && (prev.TryGetValue(path[i], out valueObj) || prev.TryGetValue(Wildcard, out valueObj)))
            {
                if (valueObj is FlexLazy lazy)
                {
                    valueObj = lazy.GetValue();
                }
                i++;

                if (i == path.Length)
                {
                    result = valueObj;
                    return true;
                }
                if (valueObj is FlexObject flexObject)
                {
                    prev = flexObject;
                }
                else
                {
                    result = valueObj;
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// A missing name gives null instead of throwing. An array member is returned as the node,
        /// and any other IFlexObject is replaced by its GetValue result, so a nested FlexObject
        /// comes back as itself.
        /// </summary>
        public object this[string name]
        {
            
            get
            {
                if (_members.TryGetValue(name, out var value))
                {
                    if (value is IFlexObject jo)
                    {
                        switch (jo.Type)
                        {
                            case FlexObjectTypes.Array: return value;
                            default: return jo.GetValue();
                        }
                    }
                    return value;
                }
                return null;
            }
            set
            {
                SetValue(name, value);
            }
        }

        /// <summary>
        /// A FlexValue is unwrapped to its payload, so values set through here are never stored as
        /// FlexValue. A null value is stored as a null entry rather than removing the key.
        /// </summary>
        public void SetValue(string name, object value)
        {
            if (value is FlexValue val)
            {
                SetValue(name, val.GetValue());
            }
            else
            {
                _members = _members.SetItem(name, value);
            }
        }

        /// <summary>
        /// Counts leaves: nested nodes add their own GetCount, non-null scalars add 1 and nulls add
        /// 0. For example, {"a":1,"b":null,"c":{"d":2,"e":3}} gives 1 + 0 + 2 = 3.
        /// </summary>
        public int GetCount()
        {
            return _members.Values.Sum(x =>
            {
                switch (x)
                {
                    case IFlexObject flexObj:
                        return flexObj.GetCount();
                    default:
                        return x == null ? 0 : 1;
                }
                
            });
        }

        public string ToJSON(Formatting formatting = Formatting.None) =>
            JsonConvert.SerializeObject(this, formatting, JsonSettings);

        /// <summary>
        /// Converts by round-tripping through JSON text with the shared settings.
        /// </summary>
        public T Convert<T>() => JsonConvert.DeserializeObject<T>(this.ToJSON(), JsonSettings);

        public object Convert(Type type) => JsonConvert.DeserializeObject(this.ToJSON(), type, JsonSettings);

        /// <summary>
        /// The copy shares the current dictionary, and later member changes on either object
        /// replace only that object's reference. Nested FlexObject instances are still shared, so
        /// changes inside them show through both.
        /// </summary>
        public IFlexObject SafeRef()
        {
            return new FlexObject(this._members);
        }

        /// <summary>
        /// {"a":{"b":5}} gives ["a","b"] with value 5. {"a":{"x":1,"y":2}} gives ["a"] with value
        /// set to the inner object, and an empty root gives an empty path with value set to the
        /// root.
        /// </summary>
        public string[] ExtractPath(out object value)
        {
            var path = new System.Collections.Generic.List<string>();
            ExtractPath(path, out value);
            return path.ToArray();
        }

        void ExtractPath(System.Collections.Generic.List<string> path, out object value)
        {
            value = null;
            if (_members.Count != 1)
            {
                value = this;
                return;
            }

            var member = _members.First();
            path.Add(member.Key);
            if (member.Value is FlexObject flexObj)
            {
                flexObj.ExtractPath(path, out value);
                return;
            }

            value = member.Value;
        }

        /// <summary>
        /// Removing a key that is not present leaves the members unchanged.
        /// </summary>
        public void Remove(string key)
        {
            _members = _members.Remove(key);
        }

        public bool TryGetValue(string key, out object value) {
            if (_members.TryGetValue(key, out value))
            {
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Unlike the usual IDictionary.Add, an existing key is overwritten instead of raising an
        /// error.
        /// </summary>
        public void Add(object key, object value)
        {
            SetValue((string)key, value);
        }

        public void Clear()
        {
            _members = _members.Clear();
        }

        public bool Contains(object key)
        {
            return ((IDictionary)_members).Contains(key);
        }

        public IDictionaryEnumerator GetEnumerator()
        {
            return ((IDictionary)_members).GetEnumerator();
        }

        /// <summary>
        /// The key is cast to string, so a key that is not a string throws InvalidCastException.
        /// </summary>
        public void Remove(object key)
        {
            Remove((string)key);
        }

        public void CopyTo(Array array, int index)
        {
            ((ICollection)_members).CopyTo(array, index);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IDictionary)_members).GetEnumerator();
        }
    }
}
