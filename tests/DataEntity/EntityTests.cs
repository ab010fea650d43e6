/*
 * Tests for the DataEntity tree. JSON text is loaded into an Entity through Update and read back
 * through indexers, Get and Value<T>. Later updates merge dictionaries and replace lists and
 * leaves, and Policies attached at paths change how children are keyed, updated and reported. The
 * tests also cover removal and invalidation, the InterEntity and ValueEntity wrappers, the static
 * Log events and the Json helpers. Tests that touch static state (InterEntity.DataRoot,
 * Log.LogException, Log.LogEntity) undo it in finally, because other tests share it.
 */
using System;
using System.Collections.Generic;
using DataEntity;
using DataEntity.Exceptions;
using Xunit;

namespace Tornelia.Tests.DataEntityTests
{
    public class EntityTests
    {
        private enum Kind { Fire, Water }

        /// <summary>
        /// level and rate are stored as strings, so the reads below test conversion: "7" reads as
        /// int 7 and as the string "7". The root has six keys, which is the count D1 checks and D4
        /// lowers to four.
        /// </summary>
        private const string Sample = "{\"name\":\"Aria\",\"level\":\"7\",\"rate\":\"1.5\",\"kind\":\"Water\"," +
                                      "\"items\":[{\"id\":1,\"n\":\"sword\"},{\"id\":2,\"n\":\"shield\"}],\"pairs\":[[\"a\",1],[\"b\",2]]}";

        /// <summary>
        /// Policies are handed to the root before the first Update, so they already apply while the
        /// first JSON loads; D3 relies on this to see create callbacks.
        /// </summary>
        private static Entity Load(string json, Policies policies = null)
        {
            var root = new Entity(policies);
            root.Update(json);
            return root;
        }

        [Fact]
        public void D1_LoadsAndReadsValuesByKeyAndIndex()
        {
            Entity root = Load(Sample);
            Assert.Equal("Aria", root.Get("name").Value<string>());
            Assert.Equal(7, root["level"].Value<int>());
            Assert.Equal("7", root["level"].Value<string>());
            Assert.Equal(1.5, root["rate"].Value<double>());
            Assert.Equal(Kind.Water, root["kind"].Value<Kind>());
            Assert.Equal("shield", root["items"][1]["n"].Value<string>());
            // A JSON integer can be read as long; list children are keyed by their int index,
            // hence the keys 0 and 1.
            Assert.True(root["items"][0]["id"].TryGetValue(out long id));
            Assert.Equal(1, id);
            Assert.Equal(new List<object> { 0, 1 }, root["items"].ChildrenKeys());
            Assert.Equal(6, root.ChildrenCount());
            Assert.Contains("n : (System.String) shield", root["items"][1].ToString(true));
        }

        [Fact]
        public void D1_MissingKeyAndLeafChildAreErrors()
        {
            Entity root = Load(Sample);
            // The exception carries the missing key and the path of the entity it was asked on,
            // with list indexes written as numbers, as in "/items/0".
            var missing = Assert.Throws<InvalidKeyException>(() => root["items"][0].Get("price"));
            Assert.Equal("price", missing.Key);
            Assert.Equal("/items/0", missing.Path);
            Assert.Contains("wrong key (price", missing.Message);
            // An index past the end also throws InvalidKeyException. Asking a leaf for a child
            // throws too, but the test does not fix the exception type.
            Assert.Throws<InvalidKeyException>(() => root["items"].Get(5));
            Assert.ThrowsAny<Exception>(() => root["name"].Get("x"));
        }

        [Fact]
        public void D2_LaterUpdateMergesDictionariesAndReplacesListsAndLeaves()
        {
            Entity root = Load(Sample);
            Entity level = root["level"];
            Assert.Equal(7, level.Value<int>());
            root.Update("{\"level\":\"8\",\"items\":[{\"id\":3,\"n\":\"bow\"}],\"extra\":true}");
            // A later Update reuses the existing child entity for a kept key, so an earlier
            // reference sees the new value 8. The items list is replaced outright (two items
            // become one), name survives, and the new key extra is added.
            Assert.Same(level, root["level"]);
            Assert.Equal(8, level.Value<int>());
            Assert.Equal(1, root["items"].ChildrenCount());
            Assert.Equal("bow", root["items"][0]["n"].Value<string>());
            Assert.Equal("Aria", root["name"].Value<string>());
            Assert.True(root["extra"].Value<bool>());
        }

        [Fact]
        public void D3_PoliciesAddressChildrenByKeyFieldOrElement()
        {
            var policies = new Policies();
            // ChildKeyInsteadOfIndex("id") keys items by their id as a string ("1", "2").
            // ChildIndexInsteadOfIndex(0) keys each pair by its first element, so
            // root["pairs"]["b"][1] reads the 2 of ["b",2].
            policies.Add("/items", new Policy(new Policy.ChildKeyInsteadOfIndex("id")));
            policies.Add("/pairs", new Policy(new Policy.ChildIndexInsteadOfIndex(0)));
            Entity root = Load(Sample, policies);
            Assert.Equal("shield", root["items"]["2"]["n"].Value<string>());
            Assert.Equal(new List<object> { "1", "2" }, root["items"].ChildrenKeys());
            Assert.Equal(2L, root["pairs"]["b"][1].Value<long>());
        }

        [Fact]
        public void D3_PolicyBesideAWildcardStandsOnItsOwnKeyInEitherOrder()
        {
            // Paths are added without a leading slash but looked up with one. In both insertion
            // orders the exact path must keep its own policy, the unmatched sibling
            // /caravan/routes must get none, and the wildcard must match /caravan/routes/label.
            var label = new Policy(new Policy.DisableUpdateWithEmptyData());
            var camels = new Policy(new Policy.DisableUpdateWithEmptyData());
            var wildcardFirst = new Policies();
            wildcardFirst.Add("caravan/<any>/label", label);
            wildcardFirst.Add("caravan/camels", camels);
            var exactFirst = new Policies();
            exactFirst.Add("caravan/camels", camels);
            exactFirst.Add("caravan/<any>/label", label);
            foreach (Policies policies in new[] { wildcardFirst, exactFirst })
            {
                Assert.Same(camels, policies.GetPolicy("/caravan/camels"));
                Assert.Null(policies.GetPolicy("/caravan/routes"));
                Assert.Same(label, policies.GetPolicy("/caravan/routes/label"));
            }
        }

        [Fact]
        public void D3_PolicyCallbacksAndEmptyUpdates()
        {
            var created = new List<string>();
            var updated = new List<string>();
            var invalidated = new List<string>();
            var policies = new Policies();
            policies.Add("/<any>/hp", new Policy(new Policy.PolicyAction[]
            {
                new Policy.ExecuteOnCreate(e => created.Add(e.FullPathString)),
                new Policy.ExecuteOnUpdate(e => updated.Add(e.FullPathString)),
                new Policy.ExecuteOnInvalidate(e => invalidated.Add(e.FullPathString))
            }));
            policies.Add("/keep", new Policy(new Policy.DisableUpdateWithEmptyData()));
            Entity root = Load("{\"keep\":{\"a\":1},\"hero\":{\"hp\":5}}", policies);
            // Only /hero/hp fires on create, since /<any>/hp does not match /keep/a.
            Assert.Equal(new[] { "/hero/hp" }, created);

            // The update callback fires for hp 6. Because of DisableUpdateWithEmptyData, the empty
            // {} sent for keep leaves its one child a in place.
            root.Update("{\"hero\":{\"hp\":6},\"keep\":{}}");
            Assert.Equal(new[] { "/hero/hp" }, updated);
            Assert.Equal(1, root["keep"].ChildrenCount());
            created.Clear();
            root.Update("{\"mage\":{\"hp\":3}}");
            Assert.Equal(new[] { "/mage/hp" }, created);

            // Removing the hp child fires the invalidate callback for its path.
            root["hero"].RemoveChild("hp");
            Assert.Equal(new[] { "/hero/hp" }, invalidated);
        }

        [Fact]
        public void D4_RemoveInvalidatesSubtreeAndDropsParentData()
        {
            Entity root = Load(Sample);
            Entity items = root["items"];
            Entity sword = items[0];
            // Removing a child invalidates it and its whole subtree, drops it from the cache and
            // removes its key from the parent's data.
            root.RemoveChild("items");
            Assert.False(items.IsValid);
            Assert.False(sword.IsValid);
            Assert.False(root.HasCached("items"));
            Assert.DoesNotContain("items", root.ChildrenKeys());

            Entity name = root["name"];
            name.RemoveSelf();
            Assert.False(name.IsValid);
            // An invalid entity reads as null instead of throwing. Six keys less items and name
            // leaves four.
            Assert.Null(name.Value<string>());
            Assert.Equal(4, root.ChildrenCount());
        }

        [Fact]
        public void D4_RemovingAListChildShiftsTheChildrenPastIt()
        {
            Entity crew = Load("{\"crew\":[\"Amber\",\"Bodhi\",\"Cirrus\"]}")["crew"];
            var names = new InterEntity(crew, false);
            var second = new ValueEntity<string>(crew, false, 1);
            Assert.Equal(new List<string> { "Amber", "Bodhi", "Cirrus" }, names.GetMyChildren(e => e.Value<string>()));
            Assert.Equal("Bodhi", second.Value());
            Entity cirrus = crew[2];

            // After the first element is removed, index 1 now yields Cirrus. The entity cached for
            // index 2 becomes invalid because only two elements remain, and Get(2) throws.
            crew.RemoveChild(0);
            Assert.Equal(new List<string> { "Bodhi", "Cirrus" }, names.GetMyChildren(e => e.Value<string>()));
            Assert.Equal("Cirrus", second.Value());
            Assert.False(cirrus.IsValid);
            Assert.Throws<InvalidKeyException>(() => crew.Get(2));
        }

        [Fact]
        public void D5_PathReferencesResolveAgainAfterRebuild()
        {
            Entity root = Load(Sample);
            // With true, the wrappers resolve their path against the static DataRoot. That is why
            // firstName yields "axe" after the items list is rebuilt.
            InterEntity.DataRoot = root;
            try
            {
                var items = new InterEntity(root["items"], true);
                var firstName = new ValueEntity<string>(root["items"], true, 0, "n");
                Assert.Equal("sword", firstName.Value());
                Assert.Equal(new List<string> { "sword", "shield" }, items.GetMyChildren(e => e["n"].Value<string>()));
                // GetChildrenWithKeys passes each child's key, here the list indexes 0 and 1.
                Assert.Equal(new List<object> { 0, 1 }, InterEntity.GetChildrenWithKeys(items, (e, k) => k));
                // GetChildValue walks the given keys in order: item 1, then id, giving 2.
                Assert.Equal(2L, items.GetChildValue<long>(true, 1, "id"));

                root.Update("{\"items\":[{\"id\":9,\"n\":\"axe\"}]}");
                Assert.Equal("axe", firstName.Value());
                Assert.Equal(new List<string> { "axe" }, InterEntity.GetChildren(new InterEntity(root, true), e => e["n"].Value<string>(), "items"));
            }
            finally
            {
                InterEntity.DataRoot = null;
            }
        }

        [Fact]
        public void D5_FailedRequiredLookupReachesLogException()
        {
            var errors = new List<Exception>();
            LogException handler = errors.Add;
            Log.LogException += handler;
            try
            {
                Entity root = Load(Sample);
                // A lookup created with false reports nothing when the key is missing. One created
                // with true reports a single InvalidKeyException to LogException and reads as
                // null.
                var optional = new ValueEntity<string>(root, false, "missing");
                Assert.False(optional.TryGetValue(out string _));
                Assert.Empty(errors);
                var required = new ValueEntity<string>(root, true, "missing");
                Assert.Null(required.Value());
                Assert.IsType<InvalidKeyException>(Assert.Single(errors));

                // A failed GetChild returns an invalid entity, and updating it does not make it
                // valid.
                Entity failed = InterEntity.GetChild(root, false, out Exception _, "missing");
                failed.Update("{\"a\":1}");
                Assert.False(failed.IsValid);
                Assert.False(Entity.Invalid.IsValid);
            }
            finally
            {
                Log.LogException -= handler;
            }
        }

        [Fact]
        public void D6_LogEntityReceivesActions()
        {
            var actions = new List<EntityActionType>();
            // Any handler subscribed to LogEntity receives the action type of each step. It is
            // removed before the asserts so a failing assert cannot leave it attached.
            LogEntityAction handler = (e, type, p) => actions.Add(type);
            Log.LogEntity += handler;
            try
            {
                Entity root = Load("{\"a\":{\"b\":1}}");
                root["a"]["b"].TryGetValue(out long _);
                root.RemoveChild("a");
            }
            finally
            {
                Log.LogEntity -= handler;
            }
            Assert.Contains(EntityActionType.Create, actions);
            Assert.Contains(EntityActionType.Update, actions);
            Assert.Contains(EntityActionType.CacheChild, actions);
            Assert.Contains(EntityActionType.CacheValue, actions);
            Assert.Contains(EntityActionType.Invalidate, actions);
        }

        [Fact]
        public void D7_JsonRoundTripAndMalformedText()
        {
            // Integers come back from Json as long, so the expected values are written 1L.
            // Malformed text deserializes to null.
            var data = new Dictionary<string, object> { { "a", 1L }, { "b", new List<object> { "x", true } } };
            string text = Json.Serialize(data);
            var back = Json.Deserialize<Dictionary<string, object>>(text);
            Assert.Equal(1L, back["a"]);
            Assert.Equal(new List<object> { "x", true }, back["b"]);
            Assert.Null(Json.Deserialize<Dictionary<string, object>>("{not json"));

            var errors = new List<Exception>();
            LogException handler = errors.Add;
            Log.LogException += handler;
            try
            {
                Entity root = Load(Sample);
                // A malformed Update logs exactly one exception and keeps the old data. Update
                // with the JSON text null empties the root to zero children.
                root.Update("{\"name\":");
                Assert.Single(errors);
                Assert.Equal("Aria", root["name"].Value<string>());
                root.Update("null");
                Assert.Equal(0, root.ChildrenCount());
            }
            finally
            {
                Log.LogException -= handler;
            }
        }
    }
}
