using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Marks
{
    // The kinds of arrow held in a body, kept on its ZDO across sessions, and how to
    // turn them into real items again. The counting itself is ArrowRules'.
    internal static class ArrowStore
    {
        // Adds an arrow through the ZDO's owner when this session does not own it.
        private const string RpcArrowIn = "VWC_ArrowIn";

        private static readonly int CountKey = "vwc_arrows".GetStableHashCode();

        // Tossed up out of a vanished body, not at its feet.
        private const float TossUp = 0.3f;

        public static void Register()
        {
            // Must be registered on every session before the RPC can reach it.
            ZRoutedRpc.instance.Register<ZDOID, string>(RpcArrowIn, OnArrowIn);
        }

        public static bool Holds(ZDO zdo)
        {
            return zdo != null && !string.IsNullOrEmpty(zdo.GetString(CountKey, ""));
        }

        // Writes on the ZDO's owner; a ZDO with no owner yet is claimed by the caller first.
        public static void Add(ZDO zdo, string kind)
        {
            if (zdo == null || string.IsNullOrEmpty(kind)) return;

            // An unowned ZDO is claimed so that the write happens here.
            if (zdo.GetOwner() == 0) zdo.SetOwner(ZDOMan.GetSessionID());

            if (zdo.IsOwner())
            {
                Write(zdo, kind);
                return;
            }

            // The owner writes the arrow in OnArrowIn.
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), RpcArrowIn, new object[] { zdo.m_uid, kind });
        }

        public static Dictionary<string, int> Read(ZDO zdo)
        {
            return ArrowRules.DecodeCounts(zdo != null ? zdo.GetString(CountKey, "") : "");
        }

        // Reads and clears the counts, on the owner only.
        public static Dictionary<string, int> TakeAll(ZDO zdo)
        {
            if (zdo == null || !zdo.IsOwner()) return new Dictionary<string, int>();

            Dictionary<string, int> kept = Read(zdo);
            // Cleared to the empty string, which Holds reads as none.
            zdo.Set(CountKey, "");
            return kept;
        }

        public static void PutAll(ZDO zdo, Dictionary<string, int> counts)
        {
            // Only the owner writes. The counts are merged into what is already stored.
            if (zdo == null || !zdo.IsOwner() || counts == null || counts.Count == 0) return;

            string text = zdo.GetString(CountKey, "");
            foreach (var pair in counts)
            {
                text = ArrowRules.AddCount(text, pair.Key, pair.Value);
            }
            zdo.Set(CountKey, text);
        }

        // One item per stack the prefab can take; every spawn is handed back.
        public static List<ItemDrop> ToGround(Dictionary<string, int> counts, Vector3 at)
        {
            List<ItemDrop> spawned = new List<ItemDrop>();
            if (counts == null || ObjectDB.instance == null) return spawned;

            foreach (var pair in counts)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pair.Key);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || pair.Value <= 0) continue;

                // The largest stack is at least 1. Example: 45 arrows with a largest stack of 20
                // give stacks of 20, 20 and 5.
                int maximum = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                int left = pair.Value;
                while (left > 0)
                {
                    int stack = Mathf.Min(left, maximum);
                    ItemDrop.ItemData data = drop.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    data.m_stack = stack;
                    data.m_worldLevel = (byte)Game.m_worldLevel;

                    ItemDrop fell = ItemDrop.DropItem(data, stack,
                        at + Vector3.up * TossUp, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    if (fell != null) spawned.Add(fell);

                    // The last stack may be smaller. 'left' then drops to 0 or below and the loop
                    // ends.
                    left -= maximum;
                }
            }
            return spawned;
        }

        private static void Write(ZDO zdo, string kind)
        {
            // One arrow per call.
            zdo.Set(CountKey, ArrowRules.AddCount(zdo.GetString(CountKey, ""), kind, 1));
        }

        // Counts the arrow when this session owns the ZDO.
        private static void OnArrowIn(long sender, ZDOID id, string kind)
        {
            try
            {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;

                // When ownership has moved on, the arrow is not counted.
                if (zdo != null && zdo.IsOwner() && !string.IsNullOrEmpty(kind)) Write(zdo, kind);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[Marks] an arrow could not be counted in its creature: " + e.Message);
            }
        }
    }
}
