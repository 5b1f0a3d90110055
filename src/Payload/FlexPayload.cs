/*
 * Wraps a flex object as a payload whose bytes are its JSON form. ToArray serializes the object as
 * UTF-8 through one shared static serializer into a pooled stream, then copies out the written
 * bytes. Deserialize and ToString pass through to the flex object. SetJsonSerializerSettings
 * replaces both that serializer and the flex object's settings, so it affects every instance.
 * Dispose only drops the reference, and Hook and Unhook do nothing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers;
using System.IO;
using System.Text;
using V.DB.Payload;
using V.DB.Streams;

namespace V.DB.Payload
{
	public class FlexPayload : IPayload
	{
		static private JsonSerializer JsonSerializer { get; set; }
		public static UTF8Encoding UTF8 { get; }
		public FlexPayload(IFlexObject flex) { Flex = flex; }

		static FlexPayload()
		{
			JsonSerializer = new JsonSerializer();
			// No byte-order mark, and invalid data throws instead of being replaced.
			UTF8 = new UTF8Encoding(false, true);
		}

		public ArraySegment<byte> Buffer => throw new NotSupportedException();

		public bool IsDiposed => Flex == null;

		public int Length => Flex.ToJSON(Formatting.None).Length;

		static public void SetJsonSerializerSettings(JsonSerializerSettings settings)
		{
			JsonSerializer = JsonSerializer.Create(settings);
			FlexObject.SetJsonSerializerSettings(settings);
		}

		public IFlexObject Flex { get; set; }
		public object Data { get { return Flex; } }

		public byte[] ToArray()
		{
			using (var stream = new ArrayPoolStream())
			using (StreamWriter writer = new StreamWriter(stream, UTF8))
			{
				{ JsonSerializer.Serialize(writer, Data); writer.Flush(); }
				// After the flush, Position equals the bytes written, so only that many buffer
				// bytes go into an exact-size array.
				int len = (int)stream.Position;
				{
					var bytes = stream.GetBuffer();
					var data = new byte[len];
					Array.Copy(bytes, data, len);
					return data;
				}
			}
		}

		public T Deserialize<T>()
		{
			return Flex.Convert<T>();
		}

		public void Dispose()
		{
			if (IsDiposed != true)
				GC.SuppressFinalize(this);
			Flex = null;
		}

		public void Hook(int times = 1)
		{ }

		public bool TryGetFlex(out IFlexObject flex)
		{
			flex = Flex;
			return Flex != null;
		}

		public void Unhook()
		{ }

		public override string ToString()
		{
			return Flex.ToJSON(Formatting.None);
		}
	}
}
