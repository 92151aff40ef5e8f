// The start, the host's part: boots the game stand-in, loads the plug-in as the mod loader
// does, runs frames, then unloads it.
using BepInEx;
using UnityEngine;
using ValdeLin.BoneSpire;

World.Start();
var plugin = Chainloader.LoadPlugin(typeof(BoneSpirePlugin));
for (int frame = 0; frame < 10; frame++) Frame.Step();
Object.Destroy(plugin);
