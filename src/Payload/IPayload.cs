/*
 * A message body over a byte segment that can be deserialized to a type, read as a flex object or
 * copied to an array; Hook takes a repeat count and pairs with Unhook and Dispose.
 */
using V.DB;

namespace V.DB.Payload
{
    public interface IPayload
    {
        object Data { get; }
        System.ArraySegment<byte> Buffer { get; }

        bool IsDiposed { get; }

        int Length { get; }

        T Deserialize<T>();
        
        void Dispose();
        
        void Hook(int times = 1);
        
        string ToString();
   
        bool TryGetFlex(out IFlexObject flex);
        void Unhook();
        byte[] ToArray();

    }
}
