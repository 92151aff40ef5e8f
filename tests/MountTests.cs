/*
 * Tests the mounts on spires through the game's own container calls. Using a trophy or lantern on
 * a spire mounts it, and alt-interaction takes it off again. Removing the whole spire drops its
 * bones and whatever it held. Each test places pieces, stands the player aiming at them and runs
 * frames so the visuals update. It then checks the ZDO payload, the hover text, the socket
 * children and the ItemDrops left in the world. The last test calls MountedItem's payload
 * functions directly.
 */
using System.Linq;
using UnityEngine;
using ValdeLin.BoneSpire;
using Xunit;

namespace BoneSpire.Tests
{
    public class MountTests : HostTest
    {
        /// <summary>
        /// Appends the item straight to the player's item list, skipping AddItem's slot and stack
        /// rules, and returns it so the test can watch its stack shrink as mounting takes from it.
        /// </summary>
        private static ItemDrop.ItemData Give(string prefab, int stack)
        {
            var item = Item(prefab, stack);
            Player.GetInventory().GetAllItems().Add(item);
            return item;
        }

        /// <summary>
        /// Describes every live ItemDrop as "prefab stack" and sorts the list, so drop assertions
        /// do not depend on the order in which items fell out.
        /// </summary>
        private static string[] Dropped() => ItemDrop.s_instances.Select(d => d.m_itemData.m_dropPrefab.name + " " + d.m_itemData.m_stack).OrderBy(n => n).ToArray();

        [Fact]
        public void ATrophyIsMountedByUseAndRemovedByAltUse()
        {
            var trophy = Place("gp_bonespire_lesser_trophy", Vector3.zero);
            var container = trophy.GetComponent<Container>();
            var mounts = trophy.GetComponent<SpireMounts>();
            Frames(1);
            // The player stands 3 m in front of the trophy and aims at 1.6 m on its axis; mounting
            // and hover text are checked from this position.
            Stand(new Vector3(0f, 0f, -3f), new Vector3(0f, 1.6f, 0f));
            var skull = Give("TrophySkeleton", 2);
            // Using a stack of two mounts one skull: the stack goes from 2 to 1, and the ZDO entry
            // holds text whose first line is the prefab name.
            Assert.True(container.UseItem(Player, skull));
            Assert.Equal(1, skull.m_stack);
            string payload = trophy.GetComponent<ZNetView>().GetZDO().GetString("gp_bs_trophy_front_item_v1".GetStableHashCode());
            Assert.StartsWith("TrophySkeleton\n", payload);
            // The mounted visual only appears after frames run, so four frames pass before socket
            // 0 is inspected.
            Frames(4);
            int Hanging() => mounts.Sockets[0].GetComponentsInChildren<Transform>().Count(t => t.name == "Mounted TrophySkeleton");
            Assert.Equal(1, Hanging());
            Assert.False(mounts.EmptySkull.activeSelf);
            Assert.EndsWith("\nSkeleton trophy\n[Shift + E] Remove trophy", container.GetHoverText());

            // A second use on the occupied mount still returns true but only shows the occupied
            // message and takes nothing; Wood is not mountable, so its use returns false.
            Assert.True(container.UseItem(Player, skull));
            Assert.Equal("This mount is occupied.", Player.LastMessage);
            Assert.Equal(1, skull.m_stack);
            Assert.False(container.UseItem(Player, Give("Wood", 1)));

            // Alt-interaction (third argument true) clears the ZDO entry and drops the mounted
            // skull as one ItemDrop of stack 1.
            Assert.True(container.Interact(Player, false, true));
            Assert.Equal("", trophy.GetComponent<ZNetView>().GetZDO().GetString("gp_bs_trophy_front_item_v1".GetStableHashCode()));
            Assert.Equal(new[] { "TrophySkeleton 1" }, Dropped());
            Frames(4);
            Assert.True(mounts.EmptySkull.activeSelf);
            Assert.Equal(1, Hanging());
        }

        [Fact]
        public void ALanternHangsOnThePostFacingThePlayer()
        {
            // The greater has four lantern posts, and which post receives a lantern depends on
            // where the player stands.
            var greater = Place("gp_bonespire_greater", Vector3.zero);
            var mounts = greater.GetComponent<SpireMounts>();
            Frames(1);
            Stand(new Vector3(0f, 0f, 5f), new Vector3(0f, 1.6f, 0f));
            var lantern = Give("Lantern", 1);
            // The single lantern leaves the player inventory entirely, and the hover text counts
            // occupied posts and names the post, numbered from 1, that Shift + E would empty.
            Assert.True(greater.GetComponent<Container>().UseItem(Player, lantern));
            Assert.False(Player.GetInventory().ContainsItem(lantern));
            Assert.EndsWith("\nLanterns: 1/4 posts occupied\nPost 1 · [Shift + E] Remove lantern", greater.GetComponent<Container>().GetHoverText());
            Frames(4);
            var visual = mounts.Sockets[0].Find("Hanging Dvergr lantern");
            // The search includes inactive children, then keeps only enabled point lights that are
            // active in the hierarchy; exactly one must remain.
            var lit = visual.GetComponentsInChildren<Light>(true).Where(l => l.enabled && l.type == LightType.Point && l.gameObject.activeInHierarchy);
            Assert.Single(lit);
            Assert.NotNull(visual.Find("Chain"));
            // From the -x side the second lantern lands on socket 3, while the first stays on
            // socket 0, giving true, false, false, true.
            Stand(new Vector3(-5f, 0f, 0f), new Vector3(0f, 1.6f, 0f));
            Assert.True(greater.GetComponent<Container>().UseItem(Player, Give("Lantern", 1)));
            Frames(4);
            Assert.Equal(new[] { true, false, false, true }, mounts.Sockets.Select(socket => socket.Find("Hanging Dvergr lantern") != null));
        }

        [Fact]
        public void RemovingASpireDropsItsBonesAndMountedItems()
        {
            var greater = Place("gp_bonespire_greater", Vector3.zero);
            var trophy = Place("gp_bonespire_lesser_trophy", new Vector3(30f, 0f, 0f));
            Frames(1);
            // The 70 bones go straight into the spire's inventory; after removal they come back as
            // two drops of 50 and 20.
            greater.GetComponent<Container>().GetInventory().AddItem(Item("BoneFragments", 70));
            Stand(new Vector3(0f, 0f, 5f), new Vector3(0f, 1.6f, 0f));
            Assert.True(greater.GetComponent<Container>().UseItem(Player, Give("Lantern", 1)));
            Stand(new Vector3(30f, 0f, -3f), new Vector3(30f, 1.6f, 0f));
            Assert.True(trophy.GetComponent<Container>().UseItem(Player, Give("TrophySkeleton", 1)));
            // Removing each spire through WearNTear drops stored bones and mounted items together;
            // the trophy stands 30 m away, so each mount is aimed at separately.
            greater.GetComponent<WearNTear>().Remove();
            trophy.GetComponent<WearNTear>().Remove();
            Assert.Equal(new[] { "BoneFragments 20", "BoneFragments 50", "Lantern 1", "TrophySkeleton 1" }, Dropped());
        }

        [Fact]
        public void MountPayloadsCarryExactlyOneNamedItem()
        {
            // Name returns the text before the first newline, and only when a newline follows a
            // nonempty name: null, "Wood" without a newline and "\nabc" all give "".
            Assert.Equal(new[] { "", "", "", "Wood" }, new[] { null, "Wood", "\nabc", "Wood\nabc" }.Select(MountedItem.Name));
            var trophy = Item("TrophySkeleton", 5);
            trophy.m_quality = 3;
            trophy.m_equipped = true;
            // Packing keeps quality but stores a single unequipped item: a stack of 5, equipped,
            // at quality 3 unpacks as stack 1, quality 3, not equipped.
            string payload = MountedItem.Pack(trophy);
            var unpacked = MountedItem.Unpack(payload);
            Assert.Equal((1, 3, false, "TrophySkeleton"), (unpacked.m_stack, unpacked.m_quality, unpacked.m_equipped, unpacked.m_dropPrefab.name));
            // Swapping the name line for Wood while keeping the packed data makes Unpack return
            // null, so the name must match the packed item.
            Assert.Null(MountedItem.Unpack("Wood" + payload.Substring(payload.IndexOf('\n'))));
            // A real inventory holding a stack of 2 is serialized under a correct name line;
            // Unpack refuses it, as it refuses the empty string, since the payload may only carry
            // one item.
            var stack = new Inventory("stack", null, 1, 1);
            stack.GetAllItems().Add(Item("TrophySkeleton", 2));
            var package = new ZPackage();
            stack.Save(package);
            Assert.Null(MountedItem.Unpack("TrophySkeleton\n" + package.GetBase64()));
            Assert.Null(MountedItem.Unpack(""));
        }
    }
}
