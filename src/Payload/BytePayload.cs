/*
 * Wraps one JSON value as a live object, as a UTF-8 byte segment, or as both, and converts between
 * them only when needed. Factories build a payload from a string, a byte array, a pooled buffer or
 * an object. EnsureSerialized turns Data into bytes the first time bytes are needed, and
 * Deserialize parses the bytes back and caches the result in Data. Arrays rented from ArrayPool
 * are flagged with ReturnToPool and handed back on Dispose, which Unhook triggers when its
 * reference count reaches zero. After Dispose both the buffer and Data are cleared, so any later
 * access that needs bytes throws.
 */
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using V.DB.Streams;

namespace V.DB.Payload
{
    public class BytePayload : IDisposable, IPayload
    {
        /// <summary>
        /// Emits no byte-order mark and throws on invalid byte sequences instead of substituting
        /// characters, so bad text fails while encoding or decoding.
        /// </summary>
        public static UTF8Encoding UTF8 = new UTF8Encoding(false, true);
        static BytePayload()
        {
            JsonSerializer = new JsonSerializer();
        }
        static JsonSerializer JsonSerializer { get; set; }
        /// <summary>
        /// Replaces the serializer shared by every BytePayload and passes the same settings to
        /// FlexPayload, so both kinds of payload serialize alike from then on. Payloads already
        /// serialized keep their existing bytes.
        /// </summary>
        public static void SetJsonSerializerSettings(JsonSerializerSettings settings)
        {
            JsonSerializer = JsonSerializer.Create(settings);
            FlexPayload.SetJsonSerializerSettings(settings);
        }
        public static BytePayload FromJSON(string json)
        {
            // A rented array can be longer than requested, so the exact byte count bounds the
            // segment. For "abc", count is 3 even if the rented array holds 16 bytes.
            var count = UTF8.GetByteCount(json);
            var buffer = ArrayPool<byte>.Shared.Rent(count);
            UTF8.GetBytes(json, 0, json.Length, buffer, 0);
            var payload =  BytePayload.FromBytes(buffer, count);
            // Set after construction so that Dispose gives the rented array back to the shared
            // pool.
            payload.ReturnToPool = true;
            return payload;
        }
        public static BytePayload FromBytes(byte[] buffer, int length = 0)
        {
            // A length of 0 means the whole array is used. The caller keeps ownership of the array
            // because ReturnToPool stays false.
            if (length == 0)
            {
                length = buffer.Length;
            }
            return new BytePayload(new ArraySegment<byte>(buffer, 0, length));
        }
        public static BytePayload FromPool(int bufferLength)
        {
            return new BytePayload(bufferLength);
        }
        public static BytePayload FromObject(Object data, bool delaySerialization = false)
        {
            return new BytePayload(data, delaySerialization);
        }

        private BytePayload(ArraySegment<byte> buffer)
        {
            this.serializedBufferSegment = buffer;
        }
        private BytePayload(Object data, bool delaySerialization = false)
        {
            // A raw byte array is taken as already serialized and Data stays null, so
            // EnsureSerialized does nothing for it.
            if (data is byte[] bytes)
            {
                this.serializedBufferSegment = new ArraySegment<byte>(bytes);
            }
            else
            {
                this.Data = data;
            }
            // With delaySerialization, the JSON is produced on the first access to Buffer, Length
            // or anything else that needs bytes.
            if (!delaySerialization)
            {
                this.EnsureSerialized();
            }
        }
        private BytePayload(int length)
        {
            // Zero or negative sizes are refused. The segment covers exactly length bytes of a
            // possibly larger rented array, and any earlier contents of that array are left in
            // place.
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException($"length = {length}");
            }
            serializedBufferSegment = new ArraySegment<byte>(ArrayPool<byte>.Shared.Rent(length), 0, length);
            ReturnToPool = true;
        }

        public ArraySegment<byte> Buffer
        {
            get
            {
                this.EnsureSerialized();
                return this.serializedBufferSegment;
            }
        }

        public byte[] ToArray()
        {
            byte[] ret = new byte[this.Length];
            Array.Copy(this.Buffer.Array, this.Buffer.Offset, ret, 0, this.Length);
            return ret;
        }

        /// <summary>
        /// Serializes at most once, because a non-null segment array means the bytes already exist.
        /// The resulting array is flagged so that Dispose returns it to the pool.
        /// </summary>
        public void EnsureSerialized()
        {
            if (this.serializedBufferSegment.Array == null)
            {
                if (this.IsDiposed)
                {
                    throw new Exception("Payload was disposed and cannot be serialized");
                }
                using (var stream = new ArrayPoolStream())
                {
                    using (var writer = new StreamWriter(stream, UTF8))
                    {
                        JsonSerializer.Serialize(writer, this.Data);
                        writer.Flush();
                        // After Flush, Position is the count of bytes written. It bounds the
                        // segment within a buffer that may be larger.
                        this.serializedBufferSegment = new ArraySegment<byte>(stream.GetBuffer(), 0, (int)stream.Position);
                        ReturnToPool = true;
                    }
                }
            }
        }

        public T Deserialize<T>()
        {
            return this.Deserialize<T>(UTF8);
        }

        /// <summary>
        /// If Data is already a T, it is returned without parsing. Otherwise the bytes are parsed
        /// with the given encoding (a byte-order mark in the data overrides it), and the result
        /// replaces Data, so a second call for the same T is free.
        /// </summary>
        public T Deserialize<T>(Encoding encoding)
        {
            if (Data is T data)
            {
                return data;
            }
            try
            {
                T result;
                using (var stream = new MemoryStream(Buffer.Array, Buffer.Offset, Buffer.Count))
                using (var reader = new StreamReader(stream, encoding, true))
                using (var jsonReader = new JsonTextReader(reader))
                {
                    result = JsonSerializer.Deserialize<T>(jsonReader);
                    Data = result;
                }
                return result;
            }
            catch (Exception ex2) when (Length < 4096)
            {
                var json = System.Text.Encoding.UTF8.GetString(Buffer.Array, Buffer.Offset, Buffer.Count);
                throw new Exception($"Type => {json} cannot be {typeof(T).Name} ", ex2);
            }
            catch (Exception ex)
            {
                throw new Exception($"Type => {typeof(T).Name} - {Length} chars", ex);
            }
        }

        /// <summary>
        /// Sends a 4-byte length prefix in this machine's byte order, followed by the payload
        /// bytes, as one gathered Send call.
        /// </summary>
        internal void WriteTo(Socket socket)
        {
            socket.Send(new System.Collections.Generic.List<ArraySegment<byte>>()
            {
                new ArraySegment<byte>(BitConverter.GetBytes(Length)),
                new ArraySegment<byte>(Buffer.Array, Buffer.Offset, Buffer.Count)
            }, SocketFlags.None);
        }

        private ArraySegment<byte> serializedBufferSegment;
        private bool ReturnToPool = false;
        public int Length { get { this.EnsureSerialized(); return Buffer.Count; } }

        public object Data { get; private set; }
        public bool TryGetFlex(out IFlexObject flex)
        {
            flex = Data as IFlexObject;
            return flex != null;
        }
        public bool IsDiposed { get; private set; }

        int hookCount = 0;
        /// <summary>
        /// Adds to a reference count. Each Hook is balanced by one Unhook, and the Unhook that
        /// brings the count to zero disposes the payload.
        /// </summary>
        public void Hook(int times = 1)
        {
            Interlocked.Add(ref hookCount, times);
        }
        public void Unhook()
        {
            var value = Interlocked.Decrement(ref hookCount);
            if (value == 0)
            {
                Dispose();
            }
            // A negative count means Unhook was called more often than Hook. Dispose already ran
            // at zero and does nothing a second time.
            if (value < 0)
            {
                throw new Exception("Unhook was called in excess");
            }
        }
        public void Dispose()
        {
            if (!IsDiposed)
            {
                // The flag is set first, so repeated calls do nothing. The array goes back to the
                // pool only when this payload rented it.
                GC.SuppressFinalize(this);
                this.IsDiposed = true;
                if (this.serializedBufferSegment.Array != null && this.ReturnToPool)
                {
                    ArrayPool<byte>.Shared.Return(this.serializedBufferSegment.Array);
                }
                this.serializedBufferSegment = default(ArraySegment<byte>);
                this.Data = null;
            }
        }

        public override string ToString()
        {
            // Encoding.UTF8 replaces invalid bytes rather than throwing, unlike the UTF8 field.
            // Reading Buffer forces serialization first.
            return System.Text.Encoding.UTF8.GetString(this.Buffer.Array, this.Buffer.Offset, this.Buffer.Count);
        }
    }
}
