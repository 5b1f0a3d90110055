/*
 * Lays out byte fields end to end: each field starts at its predecessor's Tail, so building each
 * field from the previous one gives consecutive offsets.
 */
namespace V.DB
{
    public abstract class ProtocolField
    {
        protected ProtocolField(byte size, ProtocolField predecessor)
        {
            Size = size;
            // Without a predecessor, Head stays 0; the predecessor's Tail is read only once, at
            // construction.
            if (predecessor != null)
            {
                Head = predecessor.Tail;
            }
        }

        public int Head { get; protected set; }
        public byte Size { get; protected set; }

        /// <summary>
        /// Example: a ByteField spans 0 to 1, and a TwoByteField built from it gets Head 1 and Tail
        /// 3.
        /// </summary>
        public int Tail => Head + Size;

    }

    public class ByteField : ProtocolField
    {
        public ByteField(ProtocolField predecessor = null) : base(1, predecessor) { }
    }

    public class FourByteField : ProtocolField
    {
        public FourByteField(ProtocolField predecessor = null) : base(4, predecessor) { }
    }

    public class TwoByteField : ProtocolField
    {
        public TwoByteField(ProtocolField predecessor = null) : base(2, predecessor) { }
    }

    public class ThreeByteField : ProtocolField
    {
        public ThreeByteField(ProtocolField predecessor = null) : base(3, predecessor) { }
    }

    /// <summary>
    /// Size is a byte, so one field spans at most 255 bytes.
    /// </summary>
    class NByteField : ProtocolField
    {
        public NByteField(byte size, ProtocolField predecessor = null) : base(size, predecessor) { }
    }
}
