/*
 * A message that carries an IPayload as its body.
 */
using V.DB.Payload;

namespace V.DB.Messages
{
    public interface IPayloadMessage : IMessage
    {
        IPayload Payload { get; }
    }
}
