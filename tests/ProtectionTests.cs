/*
 * Tests spawn protection. Placed greater spires refuse hostile spawns and raids within a radius
 * that grows with their stored bones and with the lesser spires linked to them.
 * SpawnSystem.TrySpawn is called at points on the x axis while bones are stored, spires are added
 * or removed, and the plugin is unloaded and reloaded. Further tests cover the hover status, which
 * shows only when the player aims at the spire's body. They also cover how the container opens and
 * closes, and the pure SpawnProtection and SpireRules functions with edge inputs.
 */
using UnityEngine;
using ValdeLin.BoneSpire;
using Xunit;

namespace BoneSpire.Tests
{
    public class ProtectionTests : HostTest
    {
        /// <summary>
        /// One shared SpawnSystem on a bare GameObject serves every test; only its TrySpawn is
        /// used.
        /// </summary>
        private static readonly SpawnSystem Spawner = new GameObject("zone").AddComponent<SpawnSystem>();

        private static SpawnSystem.SpawnData Creature(string name) => new SpawnSystem.SpawnData { m_prefab = ZNetScene.instance.GetPrefab(name) };

        /// <summary>
        /// Returns whether TrySpawn produced an object at (x, 0, 0), destroying it at once so a
        /// spawned creature cannot affect later attempts.
        /// </summary>
        private static bool Spawns(string creature, float x, bool raid = false)
        {
            var spawned = Spawner.TrySpawn(Creature(creature), new Vector3(x, 0f, 0f), raid);
            if (spawned == null) return false;
            Object.Destroy(spawned);
            return true;
        }

        private static void Store(GameObject spire, int bones) =>
            Assert.True(spire.GetComponent<Container>().GetInventory().AddItem(Item("BoneFragments", bones)));

        [Fact]
        public void GreaterSpiresRefuseHostileSpawnsWithinTheirRadius()
        {
            var greater = Place("gp_bonespire_greater", Vector3.zero);
            Frames(1);
            // An empty greater still protects 10 m: a Greyling is refused at 8 m but spawns at 12
            // m, and a Deer at 5 m is allowed as non-hostile yet refused when the spawn is a raid.
            Assert.False(Spawns("Greyling", 8f));
            Assert.True(Spawns("Greyling", 12f));
            Assert.True(Spawns("Deer", 5f));
            Assert.False(Spawns("Deer", 5f, raid: true));
            // 450 bones (9 × 50) of the 900 capacity raise the radius linearly from 10 to 55 m, so
            // 54 m is refused and 56 m allowed.
            for (int i = 0; i < 9; i++) Store(greater, 50);
            Assert.False(Spawns("Greyling", 54f));
            Assert.True(Spawns("Greyling", 56f));
            // A lesser 90 m away is within the 100 m link distance; full with 200 bones it adds 5
            // m, moving the edge to 60 m.
            var lesser = Place("gp_bonespire_lesser", new Vector3(0f, 0f, 90f));
            Frames(1);
            for (int i = 0; i < 4; i++) Store(lesser, 50);
            Assert.False(Spawns("Greyling", 59f));
            Assert.True(Spawns("Greyling", 61f));
            // This lesser is 105 m from the greater, beyond the link distance, so it adds nothing
            // and 61 m stays open.
            var distant = Place("gp_bonespire_lesser", new Vector3(0f, 0f, -105f));
            Frames(1);
            for (int i = 0; i < 4; i++) Store(distant, 50);
            Assert.True(Spawns("Greyling", 61f));

            // Destroying the plugin turns protection off, Reload brings it back, and removing the
            // spire ends it again.
            UnityEngine.Object.Destroy(Plugin);
            Assert.True(Spawns("Greyling", 8f));
            Reload();
            Assert.False(Spawns("Greyling", 8f));
            greater.GetComponent<WearNTear>().Remove();
            Assert.True(Spawns("Greyling", 8f));
        }
    
        [Fact]
        public void HoverShowsTheStatusOnlyWhenAimedAtTheBody()
        {
            var greater = Place("gp_bonespire_greater", Vector3.zero);
            var lesser = Place("gp_bonespire_lesser", new Vector3(40f, 0f, 0f));
            var alone = Place("gp_bonespire_lesser", new Vector3(400f, 0f, 0f));
            Frames(1);
            // 450 bones give 55 m, and the lesser 40 m away, half full at 100 of 200, contributes
            // 2.5 m, hence 57.5 m.
            for (int i = 0; i < 9; i++) Store(greater, 50);
            Store(lesser, 100);
            Stand(new Vector3(0f, 0f, -5f), new Vector3(0f, 1.6f, 0f));
            string text = greater.GetComponent<Container>().GetHoverText();
            Assert.StartsWith("Greater Bone Spire\n[E] Open\nProtection radius: 57.5 m\nLanterns: 0/4 posts occupied", text);
            // Both following positions give empty hover text: aiming 10 m past the spire, and
            // standing 7 m away while aiming at its body.
            Stand(new Vector3(0f, 0f, -5f), new Vector3(0f, 1.6f, -10f));
            Assert.Equal("", greater.GetComponent<Container>().GetHoverText());
            Stand(new Vector3(0f, 0f, -7f), new Vector3(0f, 1.6f, 0f));
            Assert.Equal("", greater.GetComponent<Container>().GetHoverText());

            Stand(new Vector3(40f, 0f, -3f), new Vector3(40f, 1.6f, 0f));
            Assert.EndsWith("\nGreater Spire in range\nContribution: 2.5 m", lesser.GetComponent<Container>().GetHoverText());
            Stand(new Vector3(400f, 0f, -3f), new Vector3(400f, 1.6f, 0f));
            // A lesser with no greater in link range reports that and contributes 0 m.
            Assert.EndsWith("\nNo Greater Spire in range\nContribution: 0 m", alone.GetComponent<Container>().GetHoverText());
        }

        [Fact]
        public void SpiresOpenWhenAimedAtAndStayOpenNearTheirBody()
        {
            var container = Place("gp_bonespire_greater", Vector3.zero).GetComponent<Container>();
            Frames(1);
            // Interact is refused while the aim is off the body and opens the container once aimed
            // at it; the GUI shows it open after three frames.
            Stand(new Vector3(0f, 0f, -5f), new Vector3(10f, 1.6f, 0f));
            Assert.False(container.Interact(Player, false, false));
            Assert.False(InventoryGui.instance.IsContainerOpen());
            Stand(new Vector3(0f, 0f, -5f), new Vector3(0f, 1.6f, 0f));
            Assert.True(container.Interact(Player, false, false));
            Frames(3);
            Assert.True(InventoryGui.instance.IsContainerOpen());
            // Stepping back to 8 m closes the open container on the next frame.
            Player.transform.position = new Vector3(0f, 0f, -8f);
            Frames(1);
            Assert.False(InventoryGui.instance.IsContainerOpen());
        }

        [Fact]
        public void ProtectionRulesPickHostileSpawnsAndRadii()
        {
            var hostile = Creature("Greyling");
            // A Greyling copy renamed "Deer" counts as not hostile, so the prefab name alone can
            // exempt a creature; an object without a Character, and null, are not hostile either.
            var named = Object.Instantiate(hostile.m_prefab);
            named.name = "Deer";
            Assert.False(SpawnProtection.IsHostile(named));
            Assert.False(SpawnProtection.IsHostile(new GameObject("rock")));
            Assert.False(SpawnProtection.IsHostile(null));
            // With the copy renamed "Troll", hostility follows only the faction: every faction
            // except Players, AnimalsVeg, Dverger, PlayerSpawned and TrainingDummy is hostile.
            foreach (Character.Faction faction in System.Enum.GetValues(typeof(Character.Faction)))
            {
                named.name = "Troll";
                named.GetComponent<Character>().m_faction = faction;
                bool friendly = faction is Character.Faction.Players or Character.Faction.AnimalsVeg or Character.Faction.Dverger
                    or Character.Faction.PlayerSpawned or Character.Faction.TrainingDummy;
                Assert.Equal(!friendly, SpawnProtection.IsHostile(named));
            }
            // A null prefab is never rejected, even for a raid.
            Assert.False(SpawnProtection.Reject(null, Vector3.zero, raid: true));

            // Radius(450, 900, -3) is 55, so a negative bonus adds nothing; 2000 bones in a 900
            // capacity are capped at the 100 m maximum.
            Assert.Equal((55f, 100f), (SpireRules.Radius(450, 900, -3f), SpireRules.Radius(2000, 900, 0f)));
            // LesserBonus gives 0 for a negative store, caps at 5 m when over capacity (900 of
            // 200), and gives 0 for a zero capacity rather than dividing by it.
            Assert.Equal((0f, 5f, 0f), (SpireRules.LesserBonus(-10, 200), SpireRules.LesserBonus(900, 200), SpireRules.LesserBonus(5, 0)));
            // Within is inclusive: the point (3, 4) lies exactly 5 from the origin and counts,
            // while 4.01 does not.
            Assert.True(SpireRules.Within(0f, 0f, 3f, 4f, 5f));
            Assert.False(SpireRules.Within(0f, 0f, 3f, 4.01f, 5f));
            // The points are 2e38 apart with a radius of 1e38; squaring either value exceeds float
            // range and gives infinity on both sides, yet the check must report false.
            Assert.False(SpireRules.Within(-1e38f, 0f, 1e38f, 0f, 1e38f));
        }
    }
}
