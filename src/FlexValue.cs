/*
 * Wraps one object as a single-count IFlexObject leaf that is empty when the wrapped value is
 * null. JSON output and typed conversion both go through Newtonsoft.Json with FlexConverter, so
 * Convert first serializes this struct and then deserializes that text.
 */
using System.Diagnostics;
using Newtonsoft.Json;

namespace V.DB
{
    [DebuggerDisplay("{Type} - {GetDebugDisplay(),nq}")]
    [JsonConverter(typeof(FlexConverter))]
    public struct FlexValue : IFlexObject
    {
        public FlexValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public object GetValue()
        {
            return Value;
        }

        public FlexObjectTypes Type => FlexObjectTypes.Value;

        public int GetCount()
        {
            return 1;
        }

        public bool IsEmpty => Value == null;

        public string ToJSON(Formatting formatting = Formatting.None) => JsonConvert.SerializeObject(this, formatting);

        /// <summary>
        /// The conversion round-trips through compact JSON text, so the result depends on how
        /// FlexConverter writes this value.
        /// </summary>
        public T Convert<T>() => JsonConvert.DeserializeObject<T>(this.ToJSON());

        public object Convert(System.Type type) => JsonConvert.DeserializeObject(this.ToJSON(), type);
        /// <summary>
        /// Because this is a struct, returning it as the interface hands back a boxed copy.
        /// </summary>
        public IFlexObject SafeRef()
        {
            return this;
        }
    }
}
