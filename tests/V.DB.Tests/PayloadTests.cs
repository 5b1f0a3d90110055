/*
 * Tests BytePayload built from objects, JSON or bytes. The cases cover delayed serialization, a
 * payload larger than the first buffer, reference counting with Hook and Unhook, and refusal after
 * disposal. A final test covers FlexPayload, which writes a FlexObject as JSON.
 */
using System;
using System.Text;
using V.DB;
using V.DB.Payload;
using Xunit;

namespace V.DB.Tests
{
    public class Item
    {
        public string Name { get; set; }
        public int Count { get; set; }
    }

    public class PayloadTests
    {
        [Fact]
        public void FromObjectSerializesToJson()
        {
            var payload = BytePayload.FromObject(new Item { Name = "n", Count = 2 });

            // JSON follows property order, and Length equals the number of bytes ToArray returns.
            Assert.Equal("{\"Name\":\"n\",\"Count\":2}", payload.ToString());
            Assert.Equal(payload.Length, payload.ToArray().Length);
            var bytes = BytePayload.FromBytes(payload.ToArray()).Deserialize<Item>();
            Assert.Equal(2, bytes.Count);
        }

        [Fact]
        public void DelayedPayloadKeepsTheObjectUntilItsBytesAreRead()
        {
            var item = new Item { Name = "n" };
            // True delays serialization: Deserialize hands back the very same instance, and bytes
            // are only produced when read.
            var payload = BytePayload.FromObject(item, true);

            Assert.Same(item, payload.Deserialize<Item>());
            Assert.Equal("{\"Name\":\"n\",\"Count\":0}", Messages.State.Create(item, "p").Payload.ToString());
            Assert.Equal("{\"Name\":\"n\",\"Count\":0}", Encoding.UTF8.GetString(payload.ToArray()));
        }

        [Fact]
        public void JsonAndBytesDeserialize()
        {
            Assert.Equal("x", BytePayload.FromJSON("{\"Name\":\"x\"}").Deserialize<Item>().Name);
            var bytes = Encoding.UTF8.GetBytes("[1,2,3]XYZ");
            // Only the first 7 bytes are used, which is exactly "[1,2,3]", so the trailing XYZ is
            // ignored.
            Assert.Equal(new[] { 1, 2, 3 }, BytePayload.FromBytes(bytes, 7).Deserialize<int[]>());
            Assert.True(BytePayload.FromJSON("{\"a\":1}").Deserialize<IFlexObject>() is FlexObject);

            // A type mismatch surfaces as an error whose message contains "cannot be Item".
            var error = Assert.ThrowsAny<Exception>(() => BytePayload.FromJSON("{\"Count\":\"no\"}").Deserialize<Item>());
            Assert.Contains("cannot be Item", error.Message);
        }

        [Fact]
        public void PayloadLargerThanTheFirstBufferRoundTrips()
        {
            var name = new string('v', 100000);
            var payload = BytePayload.FromObject(new Item { Name = name, Count = 7 });

            // Traced: {"Name":" is 9 bytes and ",","Count":7} is 12, so the length is the 100000
            // name bytes plus 21.
            Assert.Equal(name.Length + 21, payload.Length);
            var back = BytePayload.FromBytes(payload.ToArray()).Deserialize<Item>();
            Assert.Equal(name, back.Name);
            Assert.Equal(7, back.Count);
            payload.Dispose();
        }

        [Fact]
        public void UnhookDisposesAtZeroAndThrowsInExcess()
        {
            var payload = BytePayload.FromObject(new Item());
            // Hook(2) raises the count to two uses. The second Unhook reaches zero and disposes
            // the payload, and a third Unhook throws.
            payload.Hook(2);
            payload.Unhook();
            Assert.False(payload.IsDiposed);
            payload.Unhook();
            Assert.True(payload.IsDiposed);
            Assert.Throws<Exception>(() => payload.Unhook());
        }

        [Fact]
        public void DisposedPayloadRefusesToSerialize()
        {
            var payload = BytePayload.FromObject(new Item(), true);
            payload.Dispose();

            // A delayed payload that is disposed before serializing cannot even report its Length.
            var error = Assert.Throws<Exception>(() => payload.Length);
            Assert.Equal("Payload was disposed and cannot be serialized", error.Message);
        }

        [Fact]
        public void FlexPayloadWritesItsDocument()
        {
            var payload = new FlexPayload(FlexObject.FromJSON("{\"Name\":\"f\",\"Count\":3}"));

            var json = Encoding.UTF8.GetString(payload.ToArray());
            // The string length equals the byte length here only because the JSON is plain ASCII.
            Assert.Equal(payload.Length, json.Length);
            Assert.Equal(3, BytePayload.FromJSON(json).Deserialize<Item>().Count);
            Assert.Equal("f", payload.Deserialize<Item>().Name);
            payload.Dispose();
            Assert.True(payload.IsDiposed);
        }
    }
}
