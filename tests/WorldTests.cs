/*
 * Tests how spires act on the world around them. In build mode they draw coverage rings, and near
 * a greater the night environment is blended in. The tests also cover the cases the atmosphere
 * must leave alone, and configuration read from the file at start and applied live. Tests move the
 * player and build ghost, set EnvMan's day fraction and run frames. They read back SpireCoverage's
 * CircleProjectors, EnvMan's current environment, SpireRules and SpawnProtection, and the config
 * tests rewrite the config file and reload the plugin.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using ValdeLin.BoneSpire;
using Xunit;

namespace BoneSpire.Tests
{
    public class WorldTests : HostTest
    {
        private static void Store(GameObject spire, int bones) =>
            Assert.True(spire.GetComponent<Container>().GetInventory().AddItem(Item("BoneFragments", bones)));

        [Fact]
        public void BuildModeShowsCoverageRingsOfNearbyGreatersAndTheGhost()
        {
            // Greaters stand at x 0 and x 130, and a full lesser stands 60 m from the first, so
            // the first's protection ring is 10 + 5 = 15 m.
            Place("gp_bonespire_greater", Vector3.zero);
            Place("gp_bonespire_greater", new Vector3(130f, 0f, 0f));
            var lesser = Place("gp_bonespire_lesser", new Vector3(0f, 0f, 60f));
            Frames(1);
            Store(lesser, 200);
            Stand(new Vector3(0f, 0f, -10f), Vector3.zero);
            // A greater ghost at x -50 gets its own rings, also 15 m because the lesser is about
            // 78 m from it, within link range; of the placed greaters only the one at x 0 is
            // listed.
            Player.SetPlaceMode(ZNetScene.instance.GetPrefab("gp_bonespire_greater").GetComponent<Piece>(), new Vector3(-50f, 0f, 0f));
            Frames(3);
            var coverage = Plugin.GetComponent<SpireCoverage>().transform;
            // Each ring is written as its parent's x, its name and its radius, then sorted, so the
            // assertion does not depend on order.
            string[] Rings() => coverage.GetComponentsInChildren<CircleProjector>()
                .Select(p => p.transform.parent.position.x + " " + p.name + " " + p.m_radius).OrderBy(r => r).ToArray();
            Assert.Equal(new[] { "-50 LinkRange 100", "-50 Protection 15", "0 LinkRange 100", "0 Protection 15" }, Rings());
            // A lesser ghost draws no rings of its own, and leaving place mode removes every ring.
            Player.SetPlaceMode(ZNetScene.instance.GetPrefab("gp_bonespire_lesser").GetComponent<Piece>(), new Vector3(-50f, 0f, 0f));
            Frames(3);
            Assert.Equal(new[] { "0 LinkRange 100", "0 Protection 15" }, Rings());
            Player.SetPlaceMode(null, Vector3.zero);
            Frames(3);
            Assert.Empty(Rings());
        }

        [Fact]
        public void NightNearAGreaterBlendsIntoThePreset()
        {
            Place("gp_bonespire_greater", Vector3.zero);
            Stand(new Vector3(0f, 0f, -30f), Vector3.zero);
            var env = EnvMan.instance;
            EnvSetup clear = env.GetEnv("Clear"), dark = env.GetEnv("Darklands_dark");
            // A day fraction of 0.9 is night here, and at 30 m from the greater the environment
            // blends toward Darklands_dark.
            env.m_dayFraction = 0.9f;
            // A blend takes 30 frames of 0.1 s; each phase is given 40 before its state is checked.
            Frames(10);
            // Ten frames in, the blend is under way and the current environment is neither preset.
            Assert.NotSame(clear, env.GetCurrentEnvironment());
            Assert.NotSame(dark, env.GetCurrentEnvironment());
            Frames(40);
            Assert.Same(dark, env.GetCurrentEnvironment());
            // At 41 m the player is outside the night area, and the environment blends back to
            // Clear.
            Player.transform.position = new Vector3(0f, 0f, -41f);
            Frames(40);
            Assert.Same(clear, env.GetCurrentEnvironment());
            Player.transform.position = Vector3.zero;
            // In daytime, standing at the spire itself, the environment must stay Clear on every
            // frame, with no blend started.
            env.m_dayFraction = 0.5f;
            for (int i = 0; i < 40; i++)
            {
                Frames(1);
                Assert.Same(clear, env.GetCurrentEnvironment());
            }
        }

        [Fact]
        public void AtmosphereLeavesForcedEnvironmentsAndUnknownPresetsAlone()
        {
            Place("gp_bonespire_greater", Vector3.zero);
            Stand(new Vector3(0f, 0f, -10f), Vector3.zero);
            var env = EnvMan.instance;
            env.m_dayFraction = 0.9f;
            Frames(10);
            Assert.NotSame(env.GetEnv("Clear"), env.GetCurrentEnvironment());
            // A forced environment takes precedence over the night blend, and clearing the force
            // with "" hands control back.
            env.SetForceEnvironment("Clear");
            Frames(1);
            Assert.Same(env.GetEnv("Clear"), env.GetCurrentEnvironment());
            env.SetForceEnvironment("");

            // Bind returns the existing entry, so setting its Value changes the live preset; an
            // unknown name logs a warning and leaves the environment Clear, and finally restores
            // Darklands_dark.
            var preset = Plugin.Config.Bind("Atmosphere", "NightAtmospherePreset", "");
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                preset.Value = "Nowhere";
                Frames(40);
            }
            finally
            {
                Console.SetOut(console);
                preset.Value = "Darklands_dark";
            }
            Assert.Contains("[Warning: Bone Spire] Night environment unavailable: Nowhere", log.ToString());
            Assert.Same(env.GetEnv("Clear"), env.GetCurrentEnvironment());
        }

        [Fact]
        public void ConfigFileValuesApplyAtStartAndChangesApplyLive()
        {
            string path = Plugin.Config.ConfigFilePath;
            // The plugin is destroyed before the file is rewritten, so the values are read when
            // Reload starts it again.
            UnityEngine.Object.Destroy(Plugin);
            // Invalid values fall back: a NaN maximum radius gives 100, an infinite lesser
            // contribution gives 5, and a negative link distance is clamped to 0. Minimum radius
            // 20 and night radius 10 are used as written.
            File.WriteAllText(path, "[Protection]\nGreater minimum radius = 20\nGreater maximum radius = NaN\nLesser maximum contribution = Infinity\n" +
                "Lesser linking distance = -5\n\n[Atmosphere]\n# comment\nNightAtmosphereRadius = 10\n");
            try
            {
                Reload();
                Assert.Equal((20f, 100f, 5f, 0f, 10f), (SpireRules.MinimumRadius, SpireRules.MaximumRadius, SpireRules.SatelliteBonus, SpireRules.LinkRadius, SpireConfig.NightRadius));
                Place("gp_bonespire_greater", Vector3.zero);
                Frames(1);
                // An empty greater now protects to the 20 m minimum, so 19 m is covered and 25 m
                // is not, until a live change to 30 m covers it.
                Assert.True(SpawnProtection.IsProtected(new Vector3(19f, 0f, 0f)));
                Assert.False(SpawnProtection.IsProtected(new Vector3(25f, 0f, 0f)));
                Plugin.Config.Bind("Protection", "Greater minimum radius", 0f).Value = 30f;
                Assert.True(SpawnProtection.IsProtected(new Vector3(25f, 0f, 0f)));
                // Destroying the plugin returns the rules to a 10 m minimum and a 100 m link
                // distance.
                UnityEngine.Object.Destroy(Plugin);
                Assert.Equal((10f, 100f), (SpireRules.MinimumRadius, SpireRules.LinkRadius));
            }
            finally
            {
                // The file is deleted and the plugin reloaded even when an assertion fails, so
                // later tests start from a fresh configuration.
                File.Delete(path);
                Reload();
            }
        }

        [Fact]
        public void DistanceSettingsAcceptOnlyFiniteNonnegativeValues()
        {
            // The distance setting's acceptable values accept 0 and finite positives, and reject
            // negatives, NaN, infinity and values of another type.
            var acceptable = Plugin.Config.Bind("Protection", "Lesser maximum contribution", 0f).Description.AcceptableValues;
            Assert.True(acceptable.IsValid(0f) && acceptable.IsValid(7.5f));
            Assert.False(acceptable.IsValid(-0.1f) || acceptable.IsValid(float.NaN) || acceptable.IsValid(float.PositiveInfinity) || acceptable.IsValid("5"));
            // Clamp turns -3 into 0 but turns NaN and negative infinity into 5, the same value the
            // file test got for Infinity.
            Assert.Equal((0f, 5f, 5f), ((float)acceptable.Clamp(-3f), (float)acceptable.Clamp(float.NaN), (float)acceptable.Clamp(float.NegativeInfinity)));
        }
    }
}
