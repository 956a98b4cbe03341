using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Marks
{
    // The standing and bounced arrows this session has placed; past Most, the oldest
    // are removed.
    internal static class ArrowStands
    {
        public const int Most = 60;

        private struct Standing
        {
            public ZDOID Id;
            public double Born;
        }

        private static readonly List<Standing> Stood = new List<Standing>();

        public static int Count { get { return Stood.Count; } }

        public static void Add(ItemDrop drop)
        {
            ZNetView view = drop != null ? drop.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;

            Stood.Add(new Standing { Id = view.GetZDO().m_uid, Born = UnityEngine.Time.timeAsDouble });

            // Entries whose object no longer exists are dropped. All are dropped when there is no
            // scene.
            Stood.RemoveAll(s =>
                ZNetScene.instance == null || ZNetScene.instance.FindInstance(s.Id) == null);

            if (Stood.Count <= Most) return;

            Trim();
        }

        // Down to at most Most, oldest first; stops at one this session does not own.
        public static void Trim()
        {
            while (Stood.Count > Most)
            {
                // Add appends, so index 0 is the oldest. The loop stops when the oldest cannot be
                // removed yet.
                if (!Remove(Stood[0].Id)) break;
                Stood.RemoveAt(0);
            }
        }

        private static bool Remove(ZDOID id)
        {
            // One that is already gone leaves the table, and the next one is asked.
            GameObject world = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            ZNetView view = world != null ? world.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return true;

            if (!view.IsOwner())
            {
                // Not ours: ask for ownership and try again at the next Add.
                ItemDrop drop = world.GetComponent<ItemDrop>();
                // The entry stays at the head until ownership arrives.
                if (drop != null) { drop.RequestOwn(); return false; }
                // An object that is neither owned here nor an item leaves the table.
                return true;
            }

            ZNetScene.instance.Destroy(world);
            return true;
        }
    }
}
