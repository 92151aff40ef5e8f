/*
 * Checks that loading the plugin installs Harmony patches under the owner id valdelin.bonespire on
 * exactly fourteen game methods, that destroying the plugin removes all of them, and that
 * reloading installs them again.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BoneSpire.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void LoadingInstallsThePatchesAndUnloadingRemovesThem()
        {
            // Lists patched methods as "Type.Method" for that owner only, deduplicated and sorted,
            // so patches from other owners and the patch order do not affect the comparison.
            string[] Patched() => Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("valdelin.bonespire"))
                .Select(m => m.DeclaringType.Name + "." + m.Name).Distinct().OrderBy(n => n).ToArray();
            Assert.Equal(new[]
            {
                "Container.GetHoverText", "Container.Interact", "Container.Load", "Container.OnDestroyed", "Container.UseItem",
                "EnvMan.SetEnv", "Inventory.AddItem", "Inventory.CanAddItem", "Inventory.Load", "Inventory.MoveItemToThis",
                "InventoryGrid.DropItem", "InventoryGui.UpdateContainer", "SpawnSystem.IsSpawnPointGood", "SpawnSystem.Spawn",
            }, Patched());
            UnityEngine.Object.Destroy(Plugin);
            Assert.Empty(Patched());
            Reload();
            Assert.Equal(14, Patched().Length);
        }
    }
}
