/*
 * A value shaped as an object, a plain value or an array, serialized by Newtonsoft.Json through
 * FlexConverter and convertible to typed values.
 */
using Newtonsoft.Json;

namespace V.DB
{
    [JsonConverter(typeof(FlexConverter))]
    public interface IFlexObject
    {

        IFlexObject SafeRef();


        FlexObjectTypes Type { get; }

        object GetValue();

        int GetCount();

        bool IsEmpty { get; }

        string ToJSON(Formatting indented=Formatting.None);

        T Convert<T>();

        object Convert(System.Type type);
    }
}
