using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValheimClassObelisk.Marks
{
    // The arrow's tip direction in its item model's space, read off the mesh it
    // shares with its projectile; -Z when none is found. Cached per prefab name.
    internal static class ArrowTip
    {
        /// <summary>
        /// Keyed by the prefab name hash. How holds the matching description for Describe.
        /// </summary>
        private static readonly Dictionary<int, Vector3> Known = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, string> How = new Dictionary<int, string>();

        public static Vector3 Of(GameObject itemPrefab)
        {
            if (itemPrefab == null) return Vector3.back;   // fallback: the tip along -Z

            int key = itemPrefab.name.GetStableHashCode();
            Vector3 known;
            if (Known.TryGetValue(key, out known)) return known;
            string how;
            known = Read(itemPrefab, out how);
            Known[key] = known;
            How[key] = how;   // how it was read, for Describe
            return known;
        }

        // Every ammo item's tip direction and how it was read.
        public static string Describe()
        {
            if (ObjectDB.instance == null) return "no ObjectDB";

            StringBuilder text = new StringBuilder();
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;

                Vector3 tip = Of(item);
                string how;
                How.TryGetValue(item.name.GetStableHashCode(), out how);
                text.Append(item.name).Append(' ').Append(tip.ToString("0.0")).Append(' ').Append(how).Append("; ");
            }
            return text.ToString();
        }

        // The rotation that turns the item's tip onto 'direction'.
        public static Quaternion Along(GameObject itemPrefab, Vector3 direction)
        {
            // The inverse turns the item's tip onto +Z. Toward(direction) then turns +Z onto the
            // flight direction.
            return Toward(direction) * Quaternion.Inverse(Toward(Of(itemPrefab)));
        }

        private static Vector3 Read(GameObject item, out string how)
        {
            ItemDrop drop = item.GetComponent<ItemDrop>();
            GameObject thrown = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                && drop.m_itemData.m_shared.m_attack != null
                ? drop.m_itemData.m_shared.m_attack.m_attackProjectile : null;
            if (thrown == null) { how = "no projectile"; return Vector3.back; }

            // Inactive children are searched too.
            foreach (MeshFilter mine in item.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mine.sharedMesh == null) continue;

                foreach (MeshFilter head in thrown.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (head.sharedMesh == null) continue;
                    // A mesh matches by reference or by name.
                    if (head.sharedMesh != mine.sharedMesh && head.sharedMesh.name != mine.sharedMesh.name) continue;   // the shared mesh

                    // The projectile's forward is taken into the head mesh's space, then out
                    // through the item mesh into the item root's space.
                    Vector3 gift = head.transform.InverseTransformDirection(thrown.transform.forward);
                    Vector3 here = item.transform.InverseTransformDirection(mine.transform.TransformDirection(gift));

                    // A near-zero result is skipped and the next mesh pair is tried.
                    if (here.sqrMagnitude >= 1e-6f) { how = "mesh " + mine.sharedMesh.name; return here.normalized; }
                }
            }

            how = "no shared mesh with " + thrown.name;
            return Vector3.back;
        }

        // A look rotation that stays defined when the direction is nearly vertical.
        private static Quaternion Toward(Vector3 v)
        {
            // LookRotation is undefined when the up vector is parallel to the view direction, so
            // near-vertical directions use forward as up.
            return Quaternion.LookRotation(v, Mathf.Abs(v.normalized.y) > 0.99f ? Vector3.forward : Vector3.up);
        }
    }
}
