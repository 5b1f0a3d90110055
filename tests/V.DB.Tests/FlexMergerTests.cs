/*
 * Exercises the static FlexMerger operations on FlexObject trees parsed from JSON: merging,
 * replacing at a path, removing by mask, intersecting with a mask, inflating wildcard masks,
 * comparing paths and diffing. Results are checked with Json.Same from FlexTests.cs, which ignores
 * member order. Parsed whole numbers come back as long, which is why the expected values are
 * written as 1L, 9L and so on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using V.DB;
using Xunit;

namespace V.DB.Tests
{
    public class FlexMergerTests
    {
        static FlexObject Parse(string json) => (FlexObject)FlexObject.FromJSON(json);

        [Fact]
        public void MergeJoinsNestedObjectsAndReplacesValues()
        {
            var target = Parse("{\"a\":{\"x\":1,\"z\":{\"k\":1}},\"v\":1}");
            // Traced: "a" and its child "z" are merged member by member, keeping x and k and
            // adding y and m; the scalar v is replaced from 1 to 2; the new "l" is added.
            FlexMerger.Merge(target, Parse("{\"a\":{\"y\":2,\"z\":{\"m\":2}},\"v\":2,\"l\":[1]}"));

            Json.Same("{\"a\":{\"x\":1,\"y\":2,\"z\":{\"k\":1,\"m\":2}},\"v\":2,\"l\":[1]}", target);

            // The target member is a FlexLazy holding unparsed bytes; merging into it yields an
            // object that has both x and y.
            var lazyTarget = new FlexObject("a", new FlexLazy(Payload.BytePayload.FromJSON("{\"x\":1}")));
            FlexMerger.Merge(lazyTarget, Parse("{\"a\":{\"y\":2}}"));
            Json.Same("{\"a\":{\"x\":1,\"y\":2}}", lazyTarget);
        }

        [Fact]
        public void MergeWithConvertToArrayAppendsToArrays()
        {
            var target = Parse("{\"l\":[1],\"v\":1}");
            // With ConvertToArray, the array l gets 2 appended. Scalar v loses its old 1 and
            // becomes [3], new n becomes [4], and inside object o only the leaf w turns into an
            // array.
            FlexMerger.Merge(target, Parse("{\"l\":2,\"v\":3,\"n\":4,\"o\":{\"w\":5}}"), FlexMergeOptions.ConvertToArray);

            Json.Same("{\"l\":[1,2],\"v\":[3],\"n\":[4],\"o\":{\"w\":[5]}}", target);
        }

        [Fact]
        public void ReplaceSetsTheValueAtThePath()
        {
            var target = Parse("{\"a\":5,\"k\":1}");
            // "a" held the value 5, which is replaced by an object so the path a/b can exist; k is
            // left untouched.
            FlexMerger.Replace(target, new[] { "a", "b" }, new FlexValue(1L));
            Json.Same("{\"a\":{\"b\":1},\"k\":1}", target);

            // ConvertToArray wraps the stored value, giving c:[2] next to the existing b.
            FlexMerger.Replace(target, new[] { "a", "c" }, new FlexValue(2L), FlexMergeOptions.ConvertToArray);
            Json.Same("{\"a\":{\"b\":1,\"c\":[2]},\"k\":1}", target);

            // The overload that takes a hub name places the path under a root member of that name
            // instead of at the root.
            FlexMerger.Replace(target, "hub", new[] { "a", "b" }, new FlexValue(3L));
            Json.Same("{\"a\":{\"b\":1,\"c\":[2]},\"k\":1,\"hub\":{\"a\":{\"b\":3}}}", target);
        }

        [Fact]
        public void RemoveDropsMaskedMembersAndEmptiedParents()
        {
            // Traced: removing a/b empties "a", so "a" goes too. Removing c/d leaves c with only
            // e. The mask f/g reaches below the value 3, yet f is still removed.
            var target = Parse("{\"a\":{\"b\":1},\"c\":{\"d\":1,\"e\":2},\"f\":3}");
            FlexMerger.Remove(target, FlexObject.Mask("a", "b"));
            FlexMerger.Remove(target, FlexObject.Mask("c", "d"));
            FlexMerger.Remove(target, FlexObject.Mask("f", "g"));

            Json.Same("{\"c\":{\"e\":2}}", target);
        }

        [Fact]
        public void IntersectKeepsWhatTheMaskCovers()
        {
            var data = Parse("{\"k1\":{\"x\":1,\"y\":2},\"k2\":{\"y\":3}}");

            // "*" matches every member: k1 keeps only x, while k2 has no x and is left out
            // entirely.
            Assert.True(FlexMerger.Intersect(FlexObject.Mask("*", "x"), data, out var result));
            Json.Same("{\"k1\":{\"x\":1}}", result);

            // The mask's extra members v, k2, a and b do not matter; only v exists in the data.
            Assert.True(FlexMerger.Intersect(Parse("{\"v\":true,\"k2\":true,\"a\":true,\"b\":true}"), Parse("{\"v\":4}"), out result));
            Json.Same("{\"v\":4}", result);

            // Nothing under k2 matches x, so the result is false.
            Assert.False(FlexMerger.Intersect(FlexObject.Mask("k2", "x"), data, out result));
        }

        [Fact]
        public async Task InflateListsEachMatchingPath()
        {
            var data = Parse("{\"k1\":{\"x\":1},\"k2\":{\"x\":2,\"y\":3},\"*\":{\"x\":9}}");
            var mask = FlexObject.Mask("*", "x");

            // The wildcard mask lists k1/x, k2/x and the literal "*" member, but not k2/y.
            var found = FlexMerger.Inflate(mask, data).ToDictionary(x => string.Join("/", x.Path), x => x.Value);
            Assert.Equal(new Dictionary<string, object> { ["k1/x"] = 1L, ["k2/x"] = 2L, ["*/x"] = 9L }, found);

            var asyncFound = new Dictionary<string, object>();
            // The data has no k3, so its "*" member answers, reported under the mask's own path
            // k3/x with value 9.
            Assert.True(await FlexMerger.InflateAsync(FlexObject.Mask("k3", "x"), data, x =>
            {
                asyncFound[string.Join("/", x.Path)] = x.Value;
                return Task.CompletedTask;
            }));
            Assert.Equal(new Dictionary<string, object> { ["k3/x"] = 9L }, asyncFound);
            // Without k9 and without a "*" member in the data, nothing is found and the result is
            // false.
            Assert.False(FlexMerger.Inflate(FlexObject.Mask("k9"), Parse("{\"k1\":1}"), x => { }));
        }

        [Fact]
        public void IntersectPathComparesWithWildcards()
        {
            // In these cases "*" on either side matches any element. A first path that is longer
            // can still match, but one that is shorter than the second, or a non-empty first
            // against an empty second, gives false.
            Assert.True(FlexMerger.IntersectPath(new[] { "a", "*", "c" }, new[] { "a", "b" }));
            Assert.True(FlexMerger.IntersectPath(new[] { "a", "b" }, new[] { "*", "b" }));
            Assert.False(FlexMerger.IntersectPath(new[] { "a", "c" }, new[] { "a", "b" }));
            Assert.False(FlexMerger.IntersectPath(new[] { "a" }, new[] { "a", "b" }));
            Assert.False(FlexMerger.IntersectPath(new[] { "a" }, new string[0]));
        }

        [Fact]
        public void DiffFindsChangesInValuesArraysAndObjects()
        {
            // Diff returns true when the two differ. A FlexValue against a raw long counts as a
            // difference even when both hold 1, and so does a value against an object.
            Assert.False(FlexMerger.Diff(new FlexValue(1L), new FlexValue(1L)));
            Assert.True(FlexMerger.Diff(new FlexValue(1L), new FlexValue(2L)));
            Assert.True(FlexMerger.Diff(new FlexValue(1L), 1L));
            Assert.True(FlexMerger.Diff(new FlexValue(1L), Parse("{}")));

            // Arrays are compared element by element, nested objects included, and a length
            // difference counts.
            Assert.False(FlexMerger.Diff(FlexObject.FromJSON("[1,{\"a\":1}]"), FlexObject.FromJSON("[1,{\"a\":1}]")));
            Assert.True(FlexMerger.Diff(FlexObject.FromJSON("[1,2]"), FlexObject.FromJSON("[1,3]")));
            Assert.True(FlexMerger.Diff(FlexObject.FromJSON("[1]"), FlexObject.FromJSON("[1,2]")));

            // Member order does not matter, while a changed nested value or a missing or extra
            // member does.
            Assert.False(FlexMerger.Diff(Parse("{\"a\":{\"b\":[1]},\"c\":1}"), Parse("{\"c\":1,\"a\":{\"b\":[1]}}")));
            Assert.True(FlexMerger.Diff(Parse("{\"a\":{\"b\":1}}"), Parse("{\"a\":{\"b\":2}}")));
            Assert.True(FlexMerger.Diff(Parse("{\"a\":1}"), Parse("{\"b\":1}")));
            Assert.True(FlexMerger.Diff(Parse("{\"a\":1}"), Parse("{\"a\":1,\"b\":1}")));
        }
    }
}
