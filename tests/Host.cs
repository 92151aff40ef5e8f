// The tests' host: one shared boot of the game stand-in with the plug-in loaded through the
// loader stand-in, as the start does; each test places what it needs and removes it after.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using ValdeLin.BoneSpire;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoneSpire.Tests
{
    /// <summary>
    /// Every test shares this one boot and the static Placed list, so test parallelization is
    /// turned off for the assembly.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private static readonly List<GameObject> Placed = new List<GameObject>();
        internal static BaseUnityPlugin Plugin;

        static HostTest()
        {
            // Config files the plug-in writes go to a temporary folder named after this process,
            // so separate runs do not share settings.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "bonespire-tests-" + Environment.ProcessId);
            World.Start();
            Plugin = Chainloader.LoadPlugin(typeof(BoneSpirePlugin));
            // Two frames are needed because behaviours that wake during the first frame's Start or
            // Update calls are not in that frame's snapshot, and they only start on the second
            // frame.
            Frames(2);
        }

        protected static Player Player => Player.m_localPlayer;

        protected static void Frames(int count, float deltaTime = 0.1f)
        {
            for (int i = 0; i < count; i++) Frame.Step(deltaTime);
        }

        /// <summary>
        /// Each piece is recorded so that Dispose removes it after the test.
        /// </summary>
        protected static GameObject Place(string prefab, Vector3 position)
        {
            var piece = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            Placed.Add(piece);
            return piece;
        }

        protected static ItemDrop.ItemData Item(string prefab, int stack)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        // Puts the player at a point with the camera at its eye, looking at a target.
        protected static void Stand(Vector3 position, Vector3 lookAt)
        {
            Player.transform.position = position;
            var camera = GameCamera.instance.transform;
            camera.position = Player.GetEyePoint();
            camera.rotation = Quaternion.LookRotation(lookAt - camera.position);
        }

        protected static void Reload()
        {
            // Destroy acts at once in this host, so the old instance is destroyed before the new
            // one loads.
            UnityEngine.Object.Destroy(Plugin);
            Plugin = Chainloader.LoadPlugin(typeof(BoneSpirePlugin));
        }

        public void Dispose()
        {
            // The check skips pieces that a test has already destroyed.
            foreach (var piece in Placed) if (piece) piece.GetComponent<WearNTear>().Remove();
            Placed.Clear();
            foreach (var drop in ItemDrop.s_instances.ToArray()) UnityEngine.Object.Destroy(drop.gameObject);
            Player.GetInventory().GetAllItems().Clear();
            Player.SetPlaceMode(null, Vector3.zero);
            InventoryGui.instance.CloseContainer();
            EnvMan.instance.m_dayFraction = 0.5f;
            // The player and camera go back to a fixed spot, looking at the origin.
            Stand(new Vector3(0f, 0f, -50f), Vector3.zero);
            Frames(1);
        }
    }
}
