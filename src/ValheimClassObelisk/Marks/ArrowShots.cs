using System.Collections.Generic;

namespace ValheimClassObelisk.Marks
{
    // What one fired arrow is, from the moment it leaves to the moment its hit is
    // decided.
    internal sealed class ArrowShot
    {
        public string Kind;   // what comes back: the ammo's prefab name, or the prefab the Return Table names for it
        public int Ammo;      // the ammo prefab's own (pre-conversion) name hash
        public bool Free;     // the shot cost no ammo
    }

    // Every tracked arrow still in flight.
    internal static class ArrowShots
    {
        /// <summary>
        /// Keyed by the projectile instance.
        /// </summary>
        private static readonly Dictionary<Projectile, ArrowShot> Flying = new Dictionary<Projectile, ArrowShot>();

        // Free marks for projectiles that were not tracked yet: held until they are.
        private static readonly System.Collections.Generic.HashSet<Projectile> FreeShots
            = new System.Collections.Generic.HashSet<Projectile>();

        private static readonly List<Projectile> Gone = new List<Projectile>();

        private static readonly HashSet<string> Warned = new HashSet<string>();

        private static int _lastFrame = -1;   // the frame of the last tracked shot

        // The ammo of the last tracked shot: a second projectile with the same ammo on
        // the same frame is not tracked.
        private static ItemDrop.ItemData _lastAmmo;

        public static int Count { get { return Flying.Count; } }

        public static void Track(Projectile projectile, Player shooter, ItemDrop.ItemData ammo)
        {
            if (projectile == null || shooter == null || ammo == null || ammo.m_dropPrefab == null) return;

            // A second projectile fired with the same ammo in the same frame is not tracked. Its
            // pending free mark is dropped as well, so FreeShots does not keep it.
            if (ammo == _lastAmmo && UnityEngine.Time.frameCount == _lastFrame)
            {
                FreeShots.Remove(projectile);
                return;
            }
            _lastAmmo = ammo;
            _lastFrame = UnityEngine.Time.frameCount;

            string kind = ammo.m_dropPrefab.name;
            string came = ArrowRules.ReturnKind(kind, MarksConfig.ArrowReturnTable, Known);

            // A later Track of the same projectile replaces its entry. Any waiting free mark is
            // used up here.
            Flying[projectile] = new ArrowShot
            {
                Kind = came,
                Ammo = kind.GetStableHashCode(),
                Free = FreeShots.Remove(projectile)
            };
        }

        // Whether the Return Table's target is a real item; warns once per unknown name.
        private static bool Known(string kind)
        {
            bool known = ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(kind) != null;
            // Warned keeps each unknown name, so each one is warned about only once.
            if (!known && Warned.Add(kind))
            {
                Jotunn.Logger.LogWarning("[Marks] the Arrow Return Table names \"" + kind + "\", which is no item: those arrows give back their own kind");
            }
            return known;
        }

        // Marks a shot as free; a projectile not yet tracked keeps the mark until it is.
        public static void MarkFree(Projectile projectile)
        {
            if (projectile == null) return;

            ArrowShot live;
            if (Flying.TryGetValue(projectile, out live)) live.Free = true;
            else FreeShots.Add(projectile);
        }

        // Takes the projectile's shot out of the table.
        public static bool TryTake(Projectile projectile, out ArrowShot shot)
        {
            if (projectile != null && Flying.TryGetValue(projectile, out shot))
            {
                // Removed, so each shot is decided at most once.
                Flying.Remove(projectile);
                return true;
            }
            shot = null;
            return false;
        }

        // Drops entries whose projectile has been destroyed.
        public static void Tick()
        {
            // Skips the scan when nothing is held.
            if (Flying.Count == 0 && FreeShots.Count == 0) return;
            Gone.Clear();
            foreach (Projectile shot in Flying.Keys)
            {
                // A destroyed Unity object compares equal to null, though it is still a key. The
                // keys are collected first because the dictionary cannot change while it is
                // enumerated.
                if (shot == null) Gone.Add(shot);
            }
            foreach (Projectile shot in Gone)
            {
                Flying.Remove(shot);
            }

            FreeShots.RemoveWhere(p => p == null);
        }
    }
}
