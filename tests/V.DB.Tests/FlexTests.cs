/*
 * Covers FlexObject parsing, builders, conversion, navigation, the dictionary interface, the token
 * comparer, metadata and server-mode number shrinking, and defines the Json.Same helper that the
 * other test files use. The assembly attribute above turns off parallel test runs. That matters
 * because ServerModeShrinksWholeNumbers sets the static FlexConverter.ServerMode, and any test
 * parsing JSON at the same moment would otherwise see shrunk numbers.
 */
using System.Collections;
using Newtonsoft.Json.Linq;
using V.DB;
using V.DB.Messages;
using V.DB.Payload;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace V.DB.Tests
{
    internal static class Json
    {
        // Compares JSON by content: a FlexObject's member order follows string hashes.
        public static void Same(string expected, IFlexObject actual)
        {
            // The actual JSON is passed as the assertion message, so a failure prints what was
            // produced.
            Assert.True(JToken.DeepEquals(JToken.Parse(expected), JToken.Parse(actual.ToJSON())), actual.ToJSON());
        }
    }

    public class FlexTests
    {
        public class Item
        {
            public string Name { get; set; }
            public int[] Values { get; set; }
        }

        [Fact]
        public void FromJsonParsesAndWritesBackTheSameDocument()
        {
            var json = "{\"a\":{\"b\":1,\"c\":\"x\"},\"l\":[1,{\"d\":true}]}";
            var flex = FlexObject.FromJSON(json);

            Assert.Equal(FlexObjectTypes.Object, flex.Type);
            Json.Same(json, flex);
            // Trailing path arguments wrap the parsed document, giving {"p":{"q":[1,2]}} for the
            // array.
            Json.Same("{\"p\":{\"q\":[1,2]}}", FlexObject.FromJSON("[1,2]", "p", "q"));
            // A null member is not kept; the document comes out empty.
            Json.Same("{}", FlexObject.FromJSON("{\"n\":null}"));
        }

        [Fact]
        public void FromJObjectAndFromJArrayWrapUnderTheirPath()
        {
            Json.Same("{\"p\":{\"a\":1}}", FlexObject.FromJObject(JObject.Parse("{\"a\":1}"), "p"));
            var array = FlexObject.FromJArray(JArray.Parse("[1,\"b\"]"));
            Assert.Equal(FlexObjectTypes.Array, array.Type);
            Json.Same("[1,\"b\"]", array);
            Json.Same("{\"p\":[1,\"b\"]}", FlexObject.FromJArray(JArray.Parse("[1,\"b\"]"), "p"));
        }

        [Fact]
        public void ConvertGivesTypedValuesForObjectArrayAndValue()
        {
            var obj = FlexObject.FromJSON("{\"Name\":\"n\",\"Values\":[1,2]}");
            // Both the generic overload and the Type overload are checked, for objects, arrays and
            // plain values.
            Assert.Equal(new[] { 1, 2 }, obj.Convert<Item>().Values);
            Assert.Equal("n", ((Item)obj.Convert(typeof(Item))).Name);

            var array = FlexObject.FromJSON("[3,4]");
            Assert.Equal(new[] { 3, 4 }, array.Convert<int[]>());
            Assert.Equal(new[] { 3, 4 }, (int[])array.Convert(typeof(int[])));

            var value = new FlexValue(5L);
            // The long 5 converts to the int 5 and also to the string "5".
            Assert.Equal(5, value.Convert<int>());
            Assert.Equal("5", value.Convert(typeof(string)));
        }

        [Fact]
        public void BuildersPlaceValuesUnderTheirPath()
        {
            Json.Same("{\"a\":{\"l\":[1,2]}}", FlexObject.FromEnumerable(new[] { 1, 2 }, "a", "l"));
            Json.Same("{\"a\":{\"o\":{\"Name\":\"n\"}}}", FlexObject.FromObject(new Item { Name = "n" }, "a", "o"));
            // Mask puts true at the leaf. With no path it is empty, and MaskWithHub with no path
            // is empty too rather than holding an empty "hub" member.
            Json.Same("{\"a\":{\"b\":true}}", FlexObject.Mask("a", "b"));
            Json.Same("{}", FlexObject.Mask());
            Json.Same("{\"hub\":{\"a\":true}}", FlexObject.MaskWithHub("hub", "a"));
            Json.Same("{}", FlexObject.MaskWithHub("hub"));
        }

        [Fact]
        public void TryNavigateFollowsThePathThroughLazyMembers()
        {
            // The FlexLazy member holds unparsed bytes; TryNavigate must read through it to reach
            // c.
            var lazy = new FlexLazy(BytePayload.FromJSON("{\"b\":{\"c\":2}}"));
            var flex = new FlexObject("a", lazy);

            Assert.True(flex.TryNavigate(new[] { "a", "b", "c" }, out var found));
            Assert.Equal(2L, found);
            Assert.False(flex.TryNavigate(new[] { "a", "x" }, out found));
            // A path running past the value 2 fails, while an empty path is expected to throw
            // rather than return false.
            Assert.False(flex.TryNavigate(new[] { "a", "b", "c", "d" }, out found));
            Assert.ThrowsAny<System.Exception>(() => flex.TryNavigate(new string[0], out found));
        }

        [Fact]
        public void TryInflateMatchesAWildcardMember()
        {
            var flex = (FlexObject)FlexObject.FromJSON("{\"*\":{\"x\":1},\"k\":2}");

            // "any" has no member of its own, so it falls to "*" and then to x, giving 1.
            Assert.True(flex.TryInflate(new[] { "any", "x" }, out var found));
            Assert.Equal(1L, found);
            // "k" is the value 2 rather than an object, so the call fails but still reports 2,
            // where the walk stopped.
            Assert.False(flex.TryInflate(new[] { "k", "x" }, out found));
            Assert.Equal(2L, found);
            Assert.False(flex.TryInflate(new[] { "any", "y" }, out found));
        }

        [Fact]
        public void ExtractPathFollowsSingleMembers()
        {
            var flex = (FlexObject)FlexObject.FromJSON("{\"a\":{\"b\":{\"c\":1,\"d\":2}}}");
            // The walk descends while an object has a single member: it passes a and b and stops
            // at b, because b holds both c and d.
            Assert.Equal(new[] { "a", "b" }, flex.ExtractPath(out var value));
            Json.Same("{\"c\":1,\"d\":2}", ((FlexObject)value));

            Assert.Equal(new[] { "a", "b" }, ((FlexObject)FlexObject.FromJSON("{\"a\":{\"b\":3}}")).ExtractPath(out value));
            Assert.Equal(3L, value);
        }

        [Fact]
        public void DictionaryInterfaceWritesTheMembers()
        {
            var flex = (FlexObject)FlexObject.FromJSON("{\"a\":1,\"b\":2}");
            // The non-generic IDictionary view writes straight into the FlexObject, and Clear
            // leaves it empty.
            IDictionary dictionary = flex;

            dictionary["c"] = 3L;
            dictionary.Add("d", 4L);
            dictionary.Remove("a");
            Json.Same("{\"b\":2,\"c\":3,\"d\":4}", flex);
            dictionary.Clear();
            Assert.True(flex.IsEmpty);
        }

        [Fact]
        public void TokenComparerHashesEqualTokensAlike()
        {
            var comparer = FlexObjectTokenComparer.Instance;
            // Traced: both tokens use path id 5, and the comparer treats them as equal with equal
            // hashes even though only one has parts. Changing the second argument from 1 to 2
            // breaks the equality.
            var mapped = new FlexObjectToken(new VPath(5, new[] { "a" }), 1);
            var idOnly = new FlexObjectToken(new VPath(5), 1);

            Assert.True(comparer.Equals(mapped, idOnly));
            Assert.Equal(comparer.GetHashCode(mapped), comparer.GetHashCode(idOnly));
            Assert.False(comparer.Equals(mapped, new FlexObjectToken(new VPath(5, new[] { "a" }), 2)));
        }

        [Fact]
        public void GetMetaDataCountsAndSamplesMembers()
        {
            var flex = (FlexObject)FlexObject.FromJSON("{\"a\":{\"x\":1,\"y\":2,\"z\":3},\"l\":[1,2,3]}");
            // Traced with a limit of 2: the top level counts 2 members. The sample's array l is
            // cut from 3 items to 2, and nested a reports Count 3 with only 2 members sampled.
            var meta = flex.GetMetaData(2);

            Assert.Equal(2, meta["Count"]);
            var sample = (FlexObject)meta["Sample"];
            Assert.Equal(2, ((FlexArray)sample["l"]).Value.Length);
            var nested = (FlexObject)sample["a"];
            Assert.Equal(3, nested["Count"]);
            Assert.Equal(2, ((FlexObject)nested["Sample"]).Count);
        }

        [Fact]
        public void ServerModeShrinksWholeNumbers()
        {
            // These statics are global, so the finally block resets both ServerMode and InternKeys
            // for the tests that follow.
            FlexConverter.ServerMode = true;
            try
            {
                // Expected types: 5 and 2.0 become byte, -5 becomes short, 70000 becomes uint, 2.5
                // stays double, and 5000000000, which is above uint's range, stays long.
                var flex = (FlexObject)FlexObject.FromJSON("{\"a\":5,\"b\":-5,\"c\":70000,\"d\":2.0,\"e\":2.5,\"f\":5000000000}");
                Assert.IsType<byte>(flex["a"]);
                Assert.IsType<short>(flex["b"]);
                Assert.IsType<uint>(flex["c"]);
                Assert.IsType<byte>(flex["d"]);
                Assert.IsType<double>(flex["e"]);
                Assert.IsType<long>(flex["f"]);
            }
            finally
            {
                FlexConverter.ServerMode = false;
                FlexConverter.InternKeys = false;
            }
            // Once ServerMode is off again, the same whole number parses as long.
            Assert.IsType<long>(((FlexObject)FlexObject.FromJSON("{\"a\":5}"))["a"]);
        }
    }
}
