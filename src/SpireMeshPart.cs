using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValdeLin.BoneSpire
{
    public sealed class SpireMeshPart : MonoBehaviour
    {
        public Mesh Geometry;
        public int Tier;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    internal static class SpireContainerRangePatch
    {
        private static readonly System.Reflection.FieldInfo CloseDistance = AccessTools.Field(typeof(InventoryGui), "m_autoCloseDistance");
        private static readonly System.Reflection.FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly System.Reflection.MethodInfo Adjust = AccessTools.Method(typeof(SpireAccess), nameof(SpireAccess.OpenContainerDistance));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            int match = -1;
            // Exactly one "this.m_autoCloseDistance" load must be found; a second match leaves
            // match at -1, so the method is left unpatched rather than patched in the wrong place.
            for (int i = 1; i < code.Count; i++)
            {
                if (code[i - 1].opcode == OpCodes.Ldarg_0 && code[i].LoadsField(CloseDistance))
                {
                    if (match >= 0) { match = -1; break; }
                    match = i - 1;
                }
            }
            if (match < 0 || Current == null)
            {
                BoneSpirePlugin.Log?.LogWarning("Inventory range comparison could not be located. Open spire inventories will use the game's closing distance.");
                return code;
            }

            // Labels and exception blocks move to the first inserted instruction, so jumps that
            // targeted the original load now also run the added call.
            var loadUI = new CodeInstruction(OpCodes.Ldarg_0);
            loadUI.labels.AddRange(code[match].labels);
            code[match].labels.Clear();
            loadUI.blocks.AddRange(code[match].blocks);
            code[match].blocks.Clear();
            // The inserted code pushes the current container and the method's first argument, then
            // calls OpenContainerDistance ahead of the original field load.
            // The call takes the measured distance already on the stack and leaves the body
            // distance in its place, so m_autoCloseDistance stays the limit it is compared to.
            code.InsertRange(match, new[]
            {
                loadUI,
                new CodeInstruction(OpCodes.Ldfld, Current),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, Adjust)
            });
            return code;
        }
    }
}
