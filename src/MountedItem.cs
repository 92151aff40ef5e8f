/*
 * Serializes one item as its prefab name, a newline, then a base64 save of a one-slot inventory
 * holding a single copy, and restores it only when that decodes to exactly one single-stack item
 * with a matching prefab name.
 */
namespace ValdeLin.BoneSpire
{
    internal static class MountedItem
    {
        internal static string Name(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return "";
            var lineEnd = payload.IndexOf('\n');
            // Example: "abc\nxyz" gives "abc"; no newline, or one at index 0, gives an empty name,
            // which Unpack treats as no item.
            return lineEnd <= 0 ? "" : payload.Substring(0, lineEnd);
        }

        internal static string Pack(ItemDrop.ItemData original)
        {
            var item = original.Clone();
            item.m_stack = 1;
            item.m_equipped = false;
            item.m_gridPos = new Vector2i(0, 0);
            var inventory = new Inventory("Spire mount", null, 1, 1);
            inventory.GetAllItems().Add(item);
            var package = new ZPackage();
            inventory.Save(package);
            return Utils.GetPrefabName(item.m_dropPrefab) + "\n" + package.GetBase64();
        }

        internal static ItemDrop.ItemData Unpack(string payload)
        {
            var prefab = Name(payload);
            if (prefab.Length == 0) return null;
            var inventory = new Inventory("Spire mount", null, 1, 1);
            inventory.Load(new ZPackage(payload.Substring(prefab.Length + 1)));
            var items = inventory.GetAllItems();
            return items.Count != 1 || items[0].m_stack != 1 || items[0].m_dropPrefab == null ||
                Utils.GetPrefabName(items[0].m_dropPrefab) != prefab ? null : items[0];
        }
    }
}
