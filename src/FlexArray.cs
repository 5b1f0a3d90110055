/*
 * Wraps an object array as a flex value of the Array type, serialized by FlexConverter. Conversion
 * to other types goes through a JArray built from this instance, so Json.NET maps whatever the
 * converter writes onto the target. Counting descends into nested flex values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace V.DB
{
    [System.Diagnostics.DebuggerDisplay("{Type} - {GetDebugDisplay(),nq}")]
    [JsonConverter(typeof(FlexConverter))]
    public sealed class FlexArray : IFlexObject, IEnumerable
    {
        public FlexArray(params object[] value)
        {
            this.Value = value;
        }

        public object[] Value { get; }


        public string ToJSON(Formatting formatting = Formatting.None)
        {
            return JsonConvert.SerializeObject(this, formatting);
        }


        public T Convert<T>()
        {
            var jobj = JArray.FromObject(this);
            return jobj.ToObject<T>();
        }


        public object Convert(Type type)
        {
            var jobj = JArray.FromObject(this);
            return jobj.ToObject(type);
        }

        public IFlexObject SafeRef() => this;

        /// <summary>
        /// Only a null array counts as empty; a zero-length array does not.
        /// </summary>
        public bool IsEmpty => Value == null;

        public object GetValue()
        {
            return Value;
        }

        public FlexObjectTypes Type => FlexObjectTypes.Array;

        public int GetCount()
        {
            // Nested flex values add their own counts and other elements count as one, so {1,
            // FlexArray(2, 3)} gives 1 + 2 = 3.
            return this.Value.Sum(x => (x as IFlexObject)?.GetCount() ?? 1);
        }

        public IEnumerator GetEnumerator()
        {
            return this.Value.GetEnumerator();
        }
    }
}
