/*
 * A data message that also carries the integer id of its client.
 */
using V.DB;
using V.DB.Payload;

namespace V.DB.Messages
{
    public interface IClientWriteMessage:IDataMessage
    {
        int ClientId { get; }
    }
   
}
