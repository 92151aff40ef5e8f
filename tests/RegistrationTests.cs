/*
 * Tests how the three spire pieces are registered in ZNetScene, and that registration is rolled
 * back when one piece fails. It also tests the reader for gzip-compressed mesh files. Piece data
 * is read from the registered prefabs. Copies are then placed while Console output is captured, so
 * any logged error fails the test. Every reference a placed copy holds must point into that copy.
 * Write, Header and Record build mesh files byte by byte, so BakedMeshData.Read gets one valid
 * file and a series of malformed ones.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ValdeLin.BoneSpire;
using Xunit;

namespace BoneSpire.Tests
{
    public class RegistrationTests : HostTest
    {
        [Fact]
        public void ThreePiecesAreRegisteredAndPlacedCopiesPointIntoThemselves()
        {
            // Each tuple is prefab name, display name and RoundLog cost; every piece costs only
            // RoundLog and has an icon 8 pixels wide.
            var names = new[] { ("gp_bonespire_greater", "Greater Bone Spire", 28), ("gp_bonespire_lesser", "Lesser Bone Spire", 3), ("gp_bonespire_lesser_trophy", "Lesser Trophy Spire", 3) };
            foreach (var (prefab, title, cost) in names)
            {
                var piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
                Assert.Equal(title, piece.m_name);
                Assert.Equal("RoundLog", piece.m_resources.Single().m_resItem.name);
                Assert.Equal(cost, piece.m_resources.Single().m_amount);
                Assert.Equal(8, piece.m_icon.texture.width);
            }
            var greater = ZNetScene.instance.GetPrefab("gp_bonespire_greater").transform;
            // In the prefab every collider sits on BS_Collision, which carries five boxes; the
            // visual parts are tiers 0 to 20 in steps of 5, and the core holds more than 40 timber
            // parts.
            Assert.Equal(5, greater.Find("BS_Collision").GetComponents<BoxCollider>().Length);
            Assert.All(greater.GetComponentsInChildren<Collider>(true), c => Assert.Equal("BS_Collision", c.name));
            Assert.Equal(new[] { 0, 5, 10, 15, 20 }, greater.Find("BS_Visual").GetComponentsInChildren<SpireMeshPart>(true).Select(p => p.Tier));
            Assert.True(greater.Find("BS_CoreWood").GetComponentsInChildren<NativeTimberPart>(true).Length > 40);

            var log = new StringWriter();
            var console = Console.Out;
            // Output is redirected so that any "Error" logged while the copies are placed and run
            // for three frames fails the final assertion; finally restores the console even if an
            // assertion throws.
            Console.SetOut(log);
            try
            {
                var placed = names.Select((n, i) => Place(n.Item1, new Vector3(i * 30f, 0f, 200f))).ToArray();
                Frames(3);
                foreach (var copy in placed)
                {
                    var spire = copy.GetComponent<SpireBehaviour>();
                    // Each reference checked here must have the placed copy, not the prefab, as
                    // its parent or grandparent: the visual root, the trophy's halo ornament and
                    // sockets, and the lesser's upper post; the empty skull must sit under socket
                    // 0.
                    Assert.Same(copy.transform, spire.VisualRoot.parent);
                }
                var trophy = placed[2];
                Assert.Same(trophy.transform, trophy.GetComponent<SpireBehaviour>().Halo.Ornament.parent);
                Assert.Same(trophy.GetComponent<TrophyHalo>(), trophy.GetComponent<SpireBehaviour>().Halo);
                Assert.Same(trophy.transform, trophy.GetComponent<SpireMounts>().Sockets[0].parent.parent);
                Assert.Same(trophy.GetComponent<SpireMounts>().Sockets[0], trophy.GetComponent<SpireMounts>().EmptySkull.transform.parent);
                Assert.Same(placed[1].transform, placed[1].GetComponent<SpireBehaviour>().UpperPost.parent.parent);
            }
            finally { Console.SetOut(console); }
            Assert.DoesNotContain("Error", log.ToString());
        }

        [Fact]
        public void AFailedRegistrationRollsBackThePiecesAlreadyAdded()
        {
            var scene = ZNetScene.instance.m_prefabs;
            var registered = new[] { "gp_bonespire_greater", "gp_bonespire_lesser" }.Select(ZNetScene.instance.GetPrefab).ToArray();
            // Greater and lesser are taken out of the scene's prefab list while the trophy stays,
            // then the private Register is invoked by reflection; the expected log names the
            // trophy as the registration that failed.
            scene.RemoveAll(registered.Contains);
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try { typeof(BoneSpirePlugin).GetMethod("Register", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null); }
            finally
            {
                Console.SetOut(console);
                // The originals are put back in finally. Exactly three gp_bonespire prefabs
                // afterwards shows that the greater and lesser added by the failed run were
                // removed again; otherwise there would be five. GetPrefab must also still resolve
                // to the originals.
                scene.AddRange(registered);
            }
            Assert.Contains("Bone Spire registration failed. System.InvalidOperationException: Failed to register gp_bonespire_lesser_trophy", log.ToString());
            Assert.Equal(3, scene.Count(p => p.name.StartsWith("gp_bonespire")));
            Assert.All(registered, p => Assert.Same(p, ZNetScene.instance.GetPrefab(p.name)));
        }

        /// <summary>
        /// Writes the body through a BinaryWriter into a gzip stream over a new temp file; both
        /// usings close before the path is returned, so the compressed data is complete when Read
        /// opens it.
        /// </summary>
        private static string Write(Action<BinaryWriter> body)
        {
            string path = Path.GetTempFileName();
            using (var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest))
            using (var writer = new BinaryWriter(gzip)) body(writer);
            return path;
        }

        /// <summary>
        /// Header layout: four magic characters, a version byte, three zero bytes, then the record
        /// count as a 32-bit int.
        /// </summary>
        private static void Header(BinaryWriter writer, int count, string magic = "BSMD", byte version = 1)
        {
            writer.Write(magic.ToCharArray());
            writer.Write(version);
            writer.Write(new byte[3]);
            writer.Write(count);
        }

        /// <summary>
        /// A record is four bytes (tier, material, kind, fill), a vertex count, then six floats per
        /// vertex all set to value; a nonnegative written writes that many vertices instead,
        /// letting the data disagree with the count.
        /// </summary>
        private static void Record(BinaryWriter writer, byte tier = 0, byte material = 0, byte kind = 0, byte fill = 0, int vertices = 3, float value = 1f, int written = -1)
        {
            writer.Write(new[] { tier, material, kind, fill });
            writer.Write(vertices);
            for (int i = 0; i < (written < 0 ? vertices : written) * 6; i++) writer.Write(value);
        }

        [Fact]
        public void MeshFilesAreReadAndMalformedOnesRefused()
        {
            // The valid file has two records: one with tier 20, material 8, kind 3 and fill 100,
            // the highest values accepted, and one of 6 vertices all -2.5.
            var data = BakedMeshData.Read(Write(w => { Header(w, 2); Record(w, 20, 8, 3, 100); Record(w, vertices: 6, value: -2.5f); }));
            Assert.Equal(new byte[] { 20, 8, 3, 100 }, new[] { data[0].Tier, data[0].Material, data[0].Kind, data[0].Fill });
            Assert.Equal(6, data[1].VertexCount);
            Assert.All(data[1].Vertices, v => Assert.Equal(-2.5f, v));

            // Each body breaks one rule and must raise InvalidDataException. The broken rules are:
            // other magic or version, 0 or more than 1024 records, a byte field above its maximum,
            // a vertex count of 0 or 4, or a huge count with no floats written. That last one is
            // refused before reading, or it would end the stream. A NaN or infinite float, or a
            // stray byte after the last record, also breaks a rule.
            var invalid = new Action<BinaryWriter>[]
            {
                w => { Header(w, 1, magic: "BSMX"); Record(w); },
                w => { Header(w, 1, version: 2); Record(w); },
                w => { Header(w, 0); },
                w => { Header(w, 1025); Record(w); },
                w => { Header(w, 1); Record(w, tier: 21); },
                w => { Header(w, 1); Record(w, material: 9); },
                w => { Header(w, 1); Record(w, kind: 4); },
                w => { Header(w, 1); Record(w, fill: 101); },
                w => { Header(w, 1); Record(w, vertices: 0); },
                w => { Header(w, 1); Record(w, vertices: 4); },
                w => { Header(w, 1); Record(w, vertices: 4000002, written: 0); },
                w => { Header(w, 2); Record(w, vertices: 1000002, value: 0f); Record(w, vertices: 4000000, written: 0); },
                w => { Header(w, 1); Record(w, value: float.NaN); },
                w => { Header(w, 1); Record(w, value: float.PositiveInfinity); },
                w => { Header(w, 1); Record(w); w.Write((byte)0); },
            };
            foreach (var body in invalid) Assert.Throws<InvalidDataException>(() => BakedMeshData.Read(Write(body)));
            // Data that merely runs short raises EndOfStreamException instead: 5 of 6 declared
            // vertices, or a header cut off after the magic.
            Assert.Throws<EndOfStreamException>(() => BakedMeshData.Read(Write(w => { Header(w, 1); Record(w, vertices: 6, written: 5); })));
            Assert.Throws<EndOfStreamException>(() => BakedMeshData.Read(Write(w => w.Write("BSMD".ToCharArray()))));
        }
    }
}
