/*
 * Root message contract: each message reports its MessageTypes kind.
 */
namespace V.DB.Messages
{
    public interface IMessage
    {
        MessageTypes GetMessageType();
    }
}
