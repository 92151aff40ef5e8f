/*
 * Tests spire storage. Spires take only Bone Fragments, up to capacity, through every path by
 * which items arrive, and they keep a synced bone count in the ZDO. Oversized saved contents still
 * load, and the grid shrinks as items are withdrawn. Spires also grow their meshes as bones are
 * stored, with Shown listing the meshes and "-" marking an empty slot. The last tests call
 * SpireRules and StorageRules directly, including Repack on tracked and untracked inventories.
 */
using System.Linq;
using System.Threading;
using UnityEngine;
using ValdeLin.BoneSpire;
using Xunit;

namespace BoneSpire.Tests
{
    public class StorageTests : HostTest
    {
        /// <summary>
        /// Adds stacks of the given size through AddItem, asserting that each one is accepted.
        /// </summary>
        private static Inventory Fill(GameObject spire, int stacks, int size = 50)
        {
            var inventory = spire.GetComponent<Container>().GetInventory();
            for (int i = 0; i < stacks; i++) Assert.True(inventory.AddItem(Item("BoneFragments", size)));
            return inventory;
        }

        /// <summary>
        /// Unlike the mount tests, this goes through AddItem, so the item takes a real slot in the
        /// player inventory.
        /// </summary>
        private static ItemDrop.ItemData Give(string prefab, int stack)
        {
            var item = Item(prefab, stack);
            Assert.True(Player.GetInventory().AddItem(item));
            return item;
        }

        [Fact]
        public void SpiresTakeBoneFragmentsUpToCapacity()
        {
            var greater = Place("gp_bonespire_greater", Vector3.zero);
            Frames(1);
            var storage = greater.GetComponent<Container>().GetInventory();
            var player = Player.GetInventory();
            // Capacity is 900, that is 18 stacks of 50. Sixteen moves give 800, a move to slot (4,
            // 2) gives 850, and a grid drop at (5, 2) adds the last 50, covering all three entry
            // paths.
            for (int i = 0; i < 16; i++) Assert.True(storage.MoveItemToThis(player, Give("BoneFragments", 50)));
            Assert.True(storage.MoveItemToThis(player, Give("BoneFragments", 50), 50, 4, 2));
            InventoryGui.instance.Show(greater.GetComponent<Container>());
            var grid = InventoryGui.instance.m_containerGrid;
            Assert.True(grid.DropItem(player, Give("BoneFragments", 50), 50, new Vector2i(5, 2)));
            Assert.Equal(900, StorageRules.Count(storage));
            // The ZDO key gp_bs_bones_v1 mirrors the stored total.
            Assert.Equal(900, greater.GetComponent<ZNetView>().GetZDO().GetInt("gp_bs_bones_v1"));

            var more = Give("BoneFragments", 1);
            // One more bone is refused by the plain move, the targeted move and the grid drop,
            // with a message telling the player to split the stack.
            Assert.False(storage.MoveItemToThis(player, more));
            Assert.False(storage.MoveItemToThis(player, more, 1, 0, 0));
            Assert.False(grid.DropItem(player, more, 1, new Vector2i(0, 0)));
            Assert.Equal("Bone storage is full. Split the stack to fit the remaining capacity.", Player.LastMessage);
            // With one bone removed there is room, so Wood's refusal comes from its type, not from
            // capacity; the refused bone is still in the player inventory.
            storage.RemoveOneItem(storage.GetAllItems()[0]);
            Assert.False(grid.DropItem(player, Give("Wood", 1), 1, new Vector2i(0, 0)));
            Assert.Equal("Bone Spires only accept Bone Fragments.", Player.LastMessage);
            Assert.True(player.ContainsItem(more));

            var lesser = Place("gp_bonespire_lesser", new Vector3(300f, 0f, 0f));
            Frames(1);
            var small = lesser.GetComponent<Container>().GetInventory();
            // A lesser holds 200: all 200 go in, and not even one more can be added.
            Assert.True(small.AddItem(Item("BoneFragments", 200)));
            Assert.False(small.CanAddItem(Item("BoneFragments", 1)));
            Assert.Equal(200, lesser.GetComponent<ZNetView>().GetZDO().GetInt("gp_bs_bones_v1"));
        }

        [Fact]
        public void LargerSavedContentsLoadAndRepackAsTheyAreTaken()
        {
            var greater = Place("gp_bonespire_greater", Vector3.zero);
            Frames(1);
            // The saved contents are 20 stacks of 10 in an 8 by 3 grid, more stacks than the 18
            // slots of the greater's 6 by 3 grid; they are written to the ZDO's items entry and
            // loaded over the following frames.
            var legacy = new Inventory("old", null, 8, 3);
            for (int i = 0; i < 20; i++)
            {
                var item = Item("BoneFragments", 10);
                item.m_gridPos = new Vector2i(i % 8, i / 8);
                legacy.GetAllItems().Add(item);
            }
            var package = new ZPackage();
            legacy.Save(package);
            greater.GetComponent<ZNetView>().GetZDO().Set("items", package.GetBase64());
            Frames(6);
            var storage = greater.GetComponent<Container>().GetInventory();
            var spire = greater.GetComponent<SpireBehaviour>();
            Assert.Equal(20, storage.GetAllItems().Count);
            Assert.Equal(200, spire.Stored);
            Assert.EndsWith("\nLegacy contents preserved. Withdraw items to finish resizing.", spire.Status());
            // All 20 stacks are kept and the status says so. Nothing can be added while the stacks
            // outnumber the slots, even though 200 bones is far below capacity.
            Assert.False(storage.AddItem(Item("BoneFragments", 1)));

            var player = Player.GetInventory();
            // Taking two stacks brings the count to 18. The grid shrinks to 6 by 3, the stacks
            // fill cells 0 to 17 with none shared, the legacy status clears and bones can be added
            // again.
            Assert.True(player.MoveItemToThis(storage, storage.GetAllItems().Last()));
            Assert.True(player.MoveItemToThis(storage, storage.GetAllItems().Last()));
            Assert.Equal((6, 3), (storage.GetWidth(), storage.GetHeight()));
            Assert.Equal(Enumerable.Range(0, 18), storage.GetAllItems().Select(i => i.m_gridPos.y * 6 + i.m_gridPos.x).OrderBy(c => c));
            Assert.DoesNotContain("Legacy", spire.Status());
            Assert.True(storage.AddItem(Item("BoneFragments", 10)));
        }

        /// <summary>
        /// Names each mesh under root in hierarchy order, inactive ones included, writing "-" where
        /// the filter holds BoneMesh.Empty.
        /// </summary>
        private static string[] Shown(Transform root) => root.GetComponentsInChildren<MeshFilter>(true)
            .Select(f => f.sharedMesh == BoneMesh.Empty ? "-" : f.sharedMesh.name).ToArray();

        [Fact]
        public void StoredBonesGrowTheSpires()
        {
            Stand(new Vector3(0f, 0f, -12f), Vector3.zero);
            var greater = Place("gp_bonespire_greater", Vector3.zero);
            var lesser = Place("gp_bonespire_lesser", new Vector3(8f, 0f, 0f));
            var trophy = Place("gp_bonespire_lesser_trophy", new Vector3(-8f, 0f, 0f));
            Frames(1);
            Fill(greater, 9);
            Fill(lesser, 2);
            Frames(2);
            // At 450 of 900 bones the greater reaches stage 10, so the tier 0, 5 and 10 parts show
            // and tiers 15 and 20 stay empty.
            Assert.Equal(new[] { "greater.bsm tier 0 material 0 kind 0", "greater.bsm tier 5 material 1 kind 0", "greater.bsm tier 10 material 4 kind 0", "-", "-" },
                Shown(greater.GetComponent<SpireBehaviour>().VisualRoot));

            var spire = lesser.GetComponent<SpireBehaviour>();
            // The lesser at 100 of 200 shows its upper post but not yet its top post, and its
            // growing collider is 8 m tall, centred at 4 m; filling it to 200 shows the top post
            // and raises the collider to 12 m.
            Assert.DoesNotContain("-", Shown(spire.UpperPost));
            Assert.All(Shown(spire.TopPost), name => Assert.Equal("-", name));
            Assert.Equal((8f, 4f), (spire.GrowingBody.size.y, spire.GrowingBody.center.y));
            Fill(lesser, 2);
            Frames(1);
            Assert.DoesNotContain("-", Shown(spire.TopPost));
            Assert.Equal(12f, spire.GrowingBody.size.y);

            // The trophy spire stores no bones yet, and its body is also 8 m.
            Assert.Equal(8f, trophy.GetComponent<SpireBehaviour>().GrowingBody.size.y);
            var ornament = trophy.GetComponent<SpireBehaviour>().Halo.Ornament;
            // Keeps only ornament meshes of kind 1 and empty slots, so the five entries follow the
            // halo stages.
            string[] Stage() => Shown(ornament).Where(n => n.Contains("kind 1") || n == "-").ToArray();
            Assert.Equal(new[] { "-", "-", "-", "-", "-" }, Stage());
            // At 40 bones only the tier 1 halo shows; at 120 it is replaced by tier 5 alone, so
            // halo stages swap rather than accumulate.
            Fill(trophy, 1, 40);
            Frames(1);
            Assert.Equal(new[] { "trophy-halo.bsm tier 1 material 3 kind 1", "-", "-", "-", "-" }, Stage());
            Fill(trophy, 1, 80);
            Frames(1);
            Assert.Equal(new[] { "-", "-", "-", "-", "trophy-halo.bsm tier 5 material 3 kind 1" }, Stage());
        }

        [Fact]
        public void CameraDistancePicksTheDetailLoadedOverFrames()
        {
            var greater = Place("gp_bonespire_greater", Vector3.zero);
            var trophy = Place("gp_bonespire_lesser_trophy", new Vector3(0f, 0f, 2000f));
            // 18 stacks of 50 fill the greater, so every tier has a mesh at each detail level that
            // keeps it.
            Fill(greater, 18);
            var root = greater.GetComponent<SpireBehaviour>().VisualRoot;
            var camera = GameCamera.instance.transform;
            // Polls frames until a mesh from the given file appears, then requires exactly that
            // many tiers from it and the remaining slots empty.
            void Await(string file, int slots)
            {
                // The file decodes on a worker thread; frames run until it is swapped in, for ten seconds at most.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (clock.ElapsedMilliseconds < 10000 && !Shown(root).Any(n => n.StartsWith(file))) { Thread.Sleep(5); Frames(1); }
                Assert.Equal(slots, Shown(root).Count(n => n.StartsWith(file + " tier")));
                Assert.Equal(5 - slots, Shown(root).Count(n => n == "-"));
            }
            // With the camera at 30 m all five tiers use greater_lod1.bsm, and at 100 m three use
            // greater_lod2.bsm with two empty. At 250 m nothing shows, and back at 10 m the full
            // greater.bsm returns.
            camera.position = new Vector3(0f, 10f, -30f);
            Await("greater_lod1.bsm", 5);
            camera.position = new Vector3(0f, 10f, -100f);
            Await("greater_lod2.bsm", 3);
            camera.position = new Vector3(0f, 10f, -250f);
            Frames(4);
            Assert.All(Shown(root), n => Assert.Equal("-", n));
            // The trophy 2000 m away has its halo ornament switched off.
            Assert.False(trophy.GetComponent<SpireBehaviour>().Halo.Ornament.gameObject.activeSelf);
            camera.position = new Vector3(0f, 10f, -10f);
            Await("greater.bsm", 5);
        }

        [Fact]
        public void SpireRulesBoundStorageAndGrowth()
        {
            // Capacity(true, 0) is 18 slots, while a second argument of int.MaxValue is returned
            // unchanged.
            Assert.Equal((18, int.MaxValue), (SpireRules.Capacity(true, 0), SpireRules.Capacity(true, int.MaxValue)));
            // Stage caps at 20 (5000 bones over a 900 capacity) and is 0 for a negative store. One
            // bone of 200 rounds up to 1, and a zero capacity still gives 10 for 100 bones instead
            // of dividing by zero.
            Assert.Equal((20, 0, 1, 10), (SpireRules.Stage(5000, true, 900), SpireRules.Stage(-5, false, 200), SpireRules.Stage(1, false, 200), SpireRules.Stage(100, false, 0)));
            // A deposit may exactly fill the capacity (850 + 50 = 900) but not pass it by one;
            // non-bone items, zero amounts and negative current counts are refused.
            Assert.True(SpireRules.CanDeposit(true, 850, 50, 900));
            Assert.False(SpireRules.CanDeposit(true, 851, 50, 900));
            Assert.False(SpireRules.CanDeposit(false, 0, 1, 900));
            Assert.False(SpireRules.CanDeposit(true, 0, 0, 900));
            Assert.False(SpireRules.CanDeposit(true, -1, 1, 900));
            // 1 + int.MaxValue would wrap to int.MinValue in unchecked arithmetic and look within
            // capacity; the deposit must still be refused.
            Assert.False(SpireRules.CanDeposit(true, 1, int.MaxValue, int.MaxValue));
            // With six columns, 19 stacks need 4 rows, while -4 and 13 both give the minimum of 3.
            Assert.Equal((3, 3, 4), (SpireRules.RecoveryRows(true, -4), SpireRules.RecoveryRows(true, 13), SpireRules.RecoveryRows(true, 19)));
            // Lesser height steps with stage: 4 m up to stage 3, 8 m from 4 to 10, and 12 m from
            // 11.
            Assert.Equal((4f, 8f, 8f, 12f), (SpireRules.LesserHeight(3), SpireRules.LesserHeight(4), SpireRules.LesserHeight(10), SpireRules.LesserHeight(11)));
            // With 5.65 as the second argument, OrnamentStage gives 0 at 0 and 3 at 6.75, and caps
            // at 5 at 30.
            Assert.Equal((0, 3, 5), (SpireRules.OrnamentStage(0f, 5.65f), SpireRules.OrnamentStage(6.75f, 5.65f), SpireRules.OrnamentStage(30f, 5.65f)));
        }

        [Fact]
        public void RepackMovesOnlyMisplacedItemsOfTrackedInventories()
        {
            // A bare SpireBehaviour serves only as the owner passed to Track.
            var spire = new GameObject("spire").AddComponent<SpireBehaviour>();
            var inventory = new Inventory("test", null, 8, 8);
            int changes = 0;
            // changes counts m_onChanged calls, showing which repacks announce a change.
            inventory.m_onChanged += () => changes++;
            // Appends a one-bone stack at a given cell straight into the list, bypassing
            // placement, so overlapping and out-of-grid cells can be built.
            ItemDrop.ItemData At(int x, int y) { var item = Item("BoneFragments", 1); item.m_gridPos = new Vector2i(x, y); inventory.GetAllItems().Add(item); return item; }
            var first = At(1, 1);
            var second = At(1, 0);
            // Before Track the inventory is left alone.
            StorageRules.Repack(inventory, true);
            Assert.Equal((1, 1), (first.m_gridPos.x, first.m_gridPos.y));

            StorageRules.Track(inventory, spire);
            StorageRules.Repack(inventory, true);
            // Once tracked, items already in distinct cells inside the grid stay put, no change
            // fires, and the grid becomes 2 by 2.
            Assert.Equal(((1, 0), (1, 1), 0), ((second.m_gridPos.x, second.m_gridPos.y), (first.m_gridPos.x, first.m_gridPos.y), changes));
            Assert.Equal((2, 2), (inventory.GetWidth(), inventory.GetHeight()));

            // third shares (1, 1) with first, and fourth lies outside the grid. Repack(false)
            // packs all four into cells 0 to 3 in the order second, first, third, fourth, without
            // firing m_onChanged.
            var third = At(1, 1);
            var fourth = At(5, 7);
            StorageRules.Repack(inventory, false);
            Assert.Equal(0, changes);
            Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { second, first, third, fourth }.Select(i => i.m_gridPos.y * 2 + i.m_gridPos.x));
            // fifth lands on (0, 0), already taken by second. Repack(true) moves it to (1, 0),
            // grows the grid to 2 by 3 for five stacks, and fires one change.
            var fifth = At(0, 0);
            StorageRules.Repack(inventory, true);
            Assert.Equal((1, 2, 3), (changes, inventory.GetWidth(), inventory.GetHeight()));
            Assert.Equal((1, 0), (fifth.m_gridPos.x, fifth.m_gridPos.y));

            // Between BeginLoad and EndLoad, Repack does nothing: the stack at (9, 9) stays there
            // and no change fires.
            StorageRules.BeginLoad(inventory);
            var loading = At(9, 9);
            StorageRules.Repack(inventory, true);
            Assert.Equal((1, 9), (changes, loading.m_gridPos.x));
            StorageRules.EndLoad(inventory);
            UnityEngine.Object.Destroy(spire.gameObject);
        }
    }
}
