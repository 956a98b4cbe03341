using System;
using System.Collections.Generic;
using ValheimClassObelisk.Fx;
using UnityEngine;
using Jotunn;

namespace ValheimClassObelisk.Marks
{
    // Follows a thrown weapon from the throw to the end of its flight and settles the
    // item there: lodged in a creature or a kept body, stood in soft ground, or laid
    // on anything else. With the Balanced Grip perk a spear is flown back to its
    // thrower, either at once from what it struck or later from where it was laid.

    internal static class ThrownWeapons
    {
        // ---- who may do this ------------------------------------------------

        public static bool Recalls(Player thrower, ItemDrop.ItemData item)
        {
            // A polearm that also counts as a spear does not recall.
            return !DebugNoRecall
                && thrower != null
                && !thrower.IsDead()
                && item != null
                && ClassCombatManager.IsSpearWeapon(item)
                && !ClassCombatManager.IsPolearmWeapon(item)
                && LancerPerkManager.HasLancerPerk(thrower, LancerPerks.BalancedGrip);
        }

        // test overrides: refuse every lodge, or put the item back in the pack before
        // the flight settles
        public static bool DebugRefuseLodge;
        public static bool DebugKeepInPack;

        // test override: behave as though the Balanced Grip perk were NOT owned. Does
        // NOT gate Mark.
        public static bool DebugNoRecall;
        // tests: flight length, and a fault raised after an item was placed
        public static float DebugFlightSeconds;
        public static bool DebugFault;

        // where the current hit landed, set by the hit patch before Landed is called
        public static Vector3 HitPoint;
        public static bool HitWater;
        public static bool HitKnown;

        public const float RecallDelay = 0.5f;

        // how far past the hit point a weapon standing in soft ground is set
        private const float StandSink = 0.6f;
        // A glancing weapon slides on along the surface at this speed, thrown up off it
        // at this little.
        private const float GlanceSpeed = 6f;
        private const float HopSpeed = 1.5f;

        private const float TetherLead = 0.3f;
        private const float GroundOwnershipWait = 4f;
        private const float FlightGiveUp = 3f;
        private const float TetherBack = 1.2f;

        public static int StandHash
        {
            get { return StandKey; }
        }
        public static int ThrowerHash
        {
            get { return ThrowerKey; }
        }
        private static readonly int StandKey = "vwc_stand".GetStableHashCode();
        private static readonly int ThrowerKey = "vwc_thrower".GetStableHashCode();

        // ---- what is flying, and what shepherds what has fallen -------------

        // How long a laid spear waits before it is recalled, read from the perk config.
        public static float GroundRecallSeconds()
        {
            return PerkConfig.SPEAR_RECALL_TIMEOUT_v;
        }

        /// <summary>
        /// One throw in flight. HandedBack is set once its item went back to the thrower by another
        /// path.
        /// </summary>
        private sealed class Thrown
        {
            public Player Thrower;
            public ItemDrop.ItemData Item;
            public float At;
            public bool HandedBack;
        }

        /// <summary>
        /// A recall-marked weapon dropped on the ground, known by its ZDO, until it is recalled or
        /// gives up.
        /// </summary>
        private sealed class Fallen
        {
            public Player Thrower;
            public ZDOID Item;
            public int Projectile;
            public int ItemHash;
            public float Due;
            public bool Tethered;
        }

        // A recalled weapon that has not reached its thrower yet.
        private sealed class Held
        {
            public Player Thrower;
            public ItemDrop.ItemData Item;
            public Character Target;
            public KeptBody Body;
            public BodyLodge.Entry Entry;
            public Vector3 Point;
            public Vector3 Direction;
            public int Projectile;
            public int ItemHash;
            public float Due;
            public float GiveUp;
            public bool Flying;
            public bool Missed;
        }

        private static readonly List<Fallen> OnGround = new List<Fallen>();
        private static readonly Dictionary<Projectile, Thrown> Tracked = new Dictionary<Projectile, Thrown>();
        /// <summary>
        /// Projectiles already settled, kept until Unity destroys them.
        /// </summary>
        private static readonly HashSet<Projectile> Handled = new HashSet<Projectile>();
        private static readonly List<Held> Custody = new List<Held>();
        private static readonly List<Projectile> Gone = new List<Projectile>();

        public static void Track(Projectile projectile, Player thrower, ItemDrop.ItemData item)
        {
            if (projectile == null || thrower == null || item == null)
            {
                return;
            }

            Tracked[projectile] = new Thrown { Thrower = thrower, Item = item, At = Time.time };
        }

        public static bool IsTracked(Projectile projectile)
        {
            // True for projectiles in flight and for those already settled but not yet destroyed.
            return projectile != null && (Tracked.ContainsKey(projectile) || Handled.Contains(projectile));
        }

        // Whether the last Landed call left the weapon somewhere it should stay (in a
        // creature, in a body, held for a recall, or dropped as an item). False otherwise.
        public static bool LandedCommitted { get; private set; }

        // Called from the OnHit patch while Projectile.OnHit runs: if this projectile is
        // one of ours, settles its item and returns true.
        public static bool Landed(Projectile projectile, GameObject hitObject, Collider collider, Vector3 normal)
        {
            LandedCommitted = false;
            if (projectile == null || !Tracked.TryGetValue(projectile, out Thrown flight))
            {
                return false;
            }

            // The projectile moves from Tracked to Handled, so IsTracked still reports it while a
            // second OnHit or Expired call for it finds nothing in Tracked and does nothing.
            Tracked.Remove(projectile);
            Handled.Add(projectile);

            // With no thrower or item left to settle, this reports committed only if Flush already
            // handed the item back.
            if (flight.Thrower == null || flight.Item == null)
            {
                LandedCommitted = flight.HandedBack;
                return flight.HandedBack;
            }

            Vector3 direction = FlightDirection(projectile);
            // Without a hit point from the hit patch, the projectile's own position is used.
            Vector3 point = HitKnown ? HitPoint : projectile.transform.position;
            bool water = HitKnown && HitWater;
            int projectileHash = Utils.GetPrefabName(projectile.gameObject).GetStableHashCode();
            int itemHash = ShownItem(projectile);
            Character target = hitObject != null ? hitObject.GetComponent<Character>() : null;
            if (target == null && collider != null)
            {
                target = collider.GetComponentInParent<Character>();
            }

            // a kept body the weapon struck is pushed by the hit
            KeptBody knocked = target == null ? BodyLodge.BodyOf(collider) : null;
            if (knocked != null)
            {
                float force = projectile.m_attackForce;
                Looks(() => BodyPush.Knock(knocked, collider, point, direction, force));
            }

            Inventory inventory = flight.Thrower.GetInventory();
            // This adds the item before the check below, so that check takes the already-back path
            // and only the hit is drawn.
            if (DebugKeepInPack && !flight.HandedBack
                && inventory != null && !inventory.ContainsItem(flight.Item))
            {
                inventory.AddItem(flight.Item);
            }
            // An item that is already in the pack must not also be dropped or lodged, or the
            // thrower would have two copies.
            if (flight.HandedBack || (inventory != null && inventory.ContainsItem(flight.Item)))
            {
                // the item is already back with its thrower: only the look of the hit
                LandedCommitted = true;
                Looks(() => Picture(target, point, direction, projectileHash, itemHash, 0f));
                return true;
            }

            // where the weapon went into a kept body, if it did; a failure here keeps
            // the plain behaviour
            KeptBody body = knocked;
            BodyLodge.Entry entry = default(BodyLodge.Entry);
            bool intoBody = false;
            try
            {
                // An exception leaves intoBody false and entry default, so the hit settles as if
                // no body were struck.
                intoBody = body != null
                    && !SurfaceRules.NameIsHard(body.CreatureName)
                    && BodyLodge.Find(body, collider, point, direction, out entry);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"[Marks] the place a weapon went into a body could not be found: {e.Message}");
            }

            // a recall-marked spear that struck a creature or went into a body is held
            // there for RecallDelay and then flown back
            bool recalls = Recalls(flight.Thrower, flight.Item);
            // Declared outside the branch because the lodge condition below fills it; Strike runs
            // only if every earlier test passed.
            BodyAnchors.Anchor anchor;
            // A recall needs the creature to take the hit unblocked, or a body entry to have been
            // found. Otherwise the weapon falls through to lodging or the ground.
            if (recalls
                && ((target != null && !StuckProjectiles.Blocked(target, direction))
                    || intoBody))
            {
                var held = new Held
                {
                    Thrower = flight.Thrower,
                    Item = flight.Item,
                    Target = target,
                    Body = intoBody ? body : null,
                    Entry = entry,
                    Point = point,
                    Direction = direction,
                    Projectile = projectileHash,
                    ItemHash = itemHash,
                    Due = Time.time + RecallDelay
                };
                Custody.Add(held);
                LandedCommitted = true;
                Looks(() =>
                {
                    if (intoBody)
                    {
                        // The picture lasts 0.55 s, 0.05 s longer than RecallDelay, so it is still
                        // shown when the rip starts.
                        BodyLodge.Picture(body, entry, direction, projectileHash, itemHash, 0.55f, 0);
                        BodyLodge.Wound(body, entry, direction);
                    }
                    else
                    {
                        Picture(target, point, direction, projectileHash, itemHash, 0.55f);
                    }
                    // The tether is aimed TetherBack (1.2 m) back along the flight from the hit
                    // point.
                    MarksFx.Tether(flight.Thrower, point - direction * TetherBack, RecallDelay);
                });
                return true;
            }

            if (MarksConfig.LodgedWeapons && target != null
                && !DebugRefuseLodge
                && flight.Item.m_dropPrefab != null
                && LodgedStore.CanHold(target)
                && !StuckProjectiles.Blocked(target, direction)
                && BodyAnchors.Strike(target, point, direction, out anchor)
                && anchor.Bone != null)
            {
                // a weapon whose head went into a creature lodges there as the item
                // that was thrown
                var record = LodgedRecord.At(target, anchor, direction,
                    flight.Item, projectileHash, itemHash, flight.Thrower.GetPlayerID());
                LodgedStore.Lodge(target, record);
                LandedCommitted = true;
                Looks(() => LodgedWeapons.For(target).Refresh());
                return true;
            }

            if (MarksConfig.LodgedWeapons && intoBody
                && !DebugRefuseLodge
                && flight.Item.m_dropPrefab != null
                && BodyLodge.CanHold(body))
            {
                // a weapon that went into a kept body lodges in it
                int record2 = BodyLodge.Lodge(body, entry, direction, flight.Item, projectileHash, itemHash, flight.Thrower.GetPlayerID());
                LandedCommitted = true;
                Looks(() =>
                {
                    BodyLodge.Picture(body, entry, direction, projectileHash, itemHash, 0f, record2);
                    BodyLodge.Wound(body, entry, direction);
                });
                return true;
            }

            // the creature was hit but did not take the weapon: the look of the hit stays
            if (target != null && MarksConfig.LodgedWeapons)
            {
                Looks(() => Picture(target, point, direction, projectileHash, itemHash, 0f));
            }

            // with lodging off, only a recall-marked weapon is dropped here; everything
            // else keeps the stock thrown-weapon behaviour
            if (!MarksConfig.LodgedWeapons)
            {
                if (!recalls)
                {
                    return false;
                }

                Transform form = projectile.transform;
                // Dropped where the projectile's spawn offset puts it, in the projectile's
                // rotation.
                ItemDrop dropped = ItemDrop.DropItem(flight.Item, 1,
                    form.position + form.TransformDirection(projectile.m_spawnOffset), form.rotation);
                if (dropped == null)
                {
                    return false;
                }
                LandedCommitted = true;
                Looks(() => Await(flight, dropped, projectileHash, itemHash));
                return true;
            }

            // A creature that took no weapon counts as a body surface, so the item lies beside it
            // without glancing.
            SurfaceKind surface = target != null ? SurfaceKind.Body
                : Surfaces.Of(collider, point, normal, water, target, body);
            ItemDrop drop = surface == SurfaceKind.Soft
                ? Stand(flight, projectile, point, direction, collider)
                : Lie(flight, point, direction, normal, surface == SurfaceKind.Hard);

            // a recall-marked weapon waits on the ground for its thrower
            if (recalls)
            {
                Looks(() => Await(flight, drop, projectileHash, itemHash));
            }
            return true;
        }

        // A recall-marked weapon that was dropped waits for its thrower, who gets it
        // back once the recall time has passed.
        private static void Await(Thrown thrown, ItemDrop drop, int projectileHash, int itemHash)
        {
            ZNetView view = drop != null ? drop.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return;
            }
            OnGround.Add(new Fallen
            {
                Thrower = thrown.Thrower,
                Item = view.GetZDO().m_uid,
                Projectile = projectileHash,
                ItemHash = itemHash,
                Due = Mathf.Max(Time.time + TetherLead, thrown.At + GroundRecallSeconds())
            });
        }

        // The projectile's lifetime ran out before it hit anything: the flight is
        // settled here, and if the item never reached its thrower it goes back now.
        public static void Expired(Projectile projectile)
        {
            if (projectile == null || !Tracked.TryGetValue(projectile, out Thrown flight))
            {
                return;
            }

            Tracked.Remove(projectile);
            Handled.Add(projectile);
            // Clearing the spawn item leaves this method alone to put the item back into the world
            // or into the pack.
            projectile.m_spawnItem = null;

            if (flight.Thrower == null || flight.Item == null)
            {
                return;
            }

            Inventory inventory = flight.Thrower.GetInventory();
            if (flight.HandedBack || (inventory != null && inventory.ContainsItem(flight.Item)))
            {
                return;
            }

            // Stays false unless the weapon went into custody or onto the ground. The finally
            // block then hands the item back, so a throw before that point, or a null drop, never
            // loses it. The test fault is raised after the drop succeeded, so it must not hand
            // back a second copy.
            bool alive = false;
            try
            {
                Vector3 spot = projectile.transform.position;
                Vector3 direction = FlightDirection(projectile);
                if (Recalls(flight.Thrower, flight.Item))
                {
                    Custody.Add(new Held
                    {
                        Thrower = flight.Thrower,
                        Item = flight.Item,
                        Point = spot,
                        Direction = direction,
                        Projectile = Utils.GetPrefabName(projectile.gameObject).GetStableHashCode(),
                        ItemHash = ShownItem(projectile),
                        Due = Time.time,
                        Missed = true
                    });
                    alive = true;
                }
                else
                {
                    alive = Lie(flight, spot, direction, Vector3.zero, false) != null;
                    if (DebugFault)
                    {
                        throw new InvalidOperationException("test fault after the end of a flight");
                    }
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"[Marks] the end of a thrown weapon's flight failed: {e.Message}");
            }
            finally
            {
                if (!alive)
                {
                    GiveTo(flight.Thrower, flight.Item);
                }
            }
        }

        // ---- time: flights that brought it, shepherds that waited, custodies ---

        public static void Tick()
        {
            // Backwards, because entries are removed at i. Leave can also remove the entry at i
            // through Caught, and that leaves lower indices where they were.
            for (int i = Custody.Count - 1; i >= 0; i--)
            {
                Held held = Custody[i];
                if (held.Thrower == null)
                {
                    Custody.RemoveAt(i);
                }
                else if (!held.Flying && Time.time >= held.Due)
                {
                    Leave(held);
                }
                else if (held.Flying && Time.time >= held.GiveUp)
                {
                    Custody.RemoveAt(i);
                    Give(held);
                }
            }

            // This runs after the custody loop. A weapon Recall adds to Custody has already been
            // started by its own Leave call.
            for (int i = OnGround.Count - 1; i >= 0; i--)
            {
                if (!Recall(OnGround[i]))
                {
                    OnGround.RemoveAt(i);
                }
            }

            // A destroyed Unity object compares equal to null but still works as a key. Entries
            // are gathered into Gone and removed afterwards because a collection cannot change
            // during its own foreach.
            if (Handled.Count > 0 || Tracked.Count > 0)
            {
                Gone.Clear();
                foreach (Projectile projectile in Handled)
                {
                    if (projectile == null)
                    {
                        Gone.Add(projectile);
                    }
                }
                foreach (Projectile projectile in Gone)
                {
                    Handled.Remove(projectile);
                }
                Gone.Clear();

                foreach (KeyValuePair<Projectile, Thrown> pair in Tracked)
                {
                    if (pair.Key == null)
                    {
                        Gone.Add(pair.Key);
                    }
                }
                foreach (Projectile projectile in Gone)
                {
                    Thrown flight = Tracked[projectile];
                    Tracked.Remove(projectile);
                    // A projectile destroyed in flight never reached Landed or Expired, so its
                    // item would be lost unless it goes back here.
                    if (!flight.HandedBack && flight.Thrower != null && flight.Item != null
                        && !flight.Thrower.GetInventory().ContainsItem(flight.Item))
                    {
                        Jotunn.Logger.LogInfo("[Marks] a thrown weapon's projectile was removed in flight; its item goes back to the thrower");
                        GiveTo(flight.Thrower, flight.Item);
                    }
                }
            }
        }

        public static void Flush(Player player, bool dying = false)
        {
            for (int i = Custody.Count - 1; i >= 0; i--)
            {
                if (Custody[i].Thrower == player)
                {
                    Held held = Custody[i];
                    Custody.RemoveAt(i);
                    GiveTo(player, held.Item);
                }
            }

            foreach (KeyValuePair<Projectile, Thrown> pair in Tracked)
            {
                Thrown flight = pair.Value;
                if (flight.Thrower != player || flight.Item == null || flight.HandedBack)
                {
                    continue;
                }
                Inventory inventory = player.GetInventory();
                if (inventory != null && !inventory.ContainsItem(flight.Item))
                {
                    GiveTo(player, flight.Item);
                }
                // settled: whichever way its flight ends from here, nothing is given back twice
                flight.HandedBack = true;
            }

            if (dying)
            {
                // a dying thrower's flights end at once, and what waits on the ground
                // for him is taken back now
                LetGoOfFlights(player);
                CallInFallen(player);
            }
        }

        private static void LetGoOfFlights(Player player)
        {
            // Collected first because Tracked cannot change during its own foreach.
            List<Projectile> owned = new List<Projectile>();
            foreach (KeyValuePair<Projectile, Thrown> pair in Tracked)
            {
                if (pair.Value.Thrower == player)
                {
                    owned.Add(pair.Key);
                }
            }
            foreach (Projectile projectile in owned)
            {
                Tracked.Remove(projectile);
                if (projectile != null)
                {
                    Handled.Add(projectile);
                    projectile.m_spawnItem = null;
                }
            }
        }

        // At the thrower's death every weapon waiting on the ground for him is taken
        // off the ground and handed back, where this client may take it.
        private static void CallInFallen(Player player)
        {
            // Backwards, because entries are removed at i.
            for (int i = OnGround.Count - 1; i >= 0; i--)
            {
                Fallen fallen = OnGround[i];
                if (fallen.Thrower != player)
                {
                    continue;
                }
                OnGround.RemoveAt(i);
                try
                {
                    ItemDrop.ItemData item = TakeFromWorld(fallen.Item);
                    if (item != null)
                    {
                        GiveTo(player, item);
                    }
                    else
                    {
                        Jotunn.Logger.LogInfo("[Marks] a thrown spear waiting on the ground was not found at its thrower's death");
                    }
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning($"[Marks] a thrown spear could not be called back at its thrower's death: {e.Message}");
                }
            }
        }

        // A dropped item taken off the ground, from its live instance or, when it is not
        // loaded, from its ZDO. Returns null where this client may not take it.
        private static ItemDrop.ItemData TakeFromWorld(ZDOID id)
        {
            if (ZNetScene.instance != null)
            {
                GameObject instance = ZNetScene.instance.FindInstance(id);
                ItemDrop drop = instance != null ? instance.GetComponent<ItemDrop>() : null;
                ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
                if (drop != null && view != null && view.IsValid())
                {
                    // Only the owner may destroy the live drop. A remote-owned one returns null
                    // and stays on the ground.
                    if (!view.IsOwner())
                    {
                        return null;
                    }
                    drop.Load();
                    ItemDrop.ItemData live = drop.m_itemData;
                    if (live == null)
                    {
                        return null;
                    }
                    ZNetScene.instance.Destroy(instance);
                    return live;
                }
            }

            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo == null || !zdo.IsValid() || (zdo.GetOwner() != 0 && !zdo.IsOwner()))
            {
                return null;
            }
            GameObject prefab = zdo != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            ItemDrop prefabDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (prefabDrop == null)
            {
                return null;
            }

            // With the drop not loaded, the item is rebuilt from its prefab's data. Its stored
            // values are then read back from the ZDO.
            ItemDrop.ItemData takeFrom = prefabDrop.m_itemData.Clone();
            takeFrom.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(takeFrom, zdo);
            // The ZDO is claimed for this session before it is destroyed, so the destroy is this
            // client's own. The owner check above lets through a ZDO with no owner (0) or one
            // owned here.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
            return takeFrom;
        }

        public static string Describe()
        {
            return $"thrown: tracked {Tracked.Count}, handled {Handled.Count}, custody {Custody.Count}, awaited {OnGround.Count}";
        }

        // ---- the recall’s own action: dip, fly back, hand over ---------------

        // A weapon waiting on the ground: tethered shortly before it is due, then taken
        // off the ground and flown back. Returns false once it no longer waits.
        private static bool Recall(Fallen fallen)
        {
            if (fallen.Thrower == null || fallen.Thrower.IsDead() || ZNetScene.instance == null)
            {
                return false;
            }
            // Nothing happens until TetherLead before it is due. With Due at 15.2 s the tether
            // starts at 14.9 s.
            if (Time.time < fallen.Due - TetherLead)
            {
                return true;
            }

            GameObject instance = ZNetScene.instance.FindInstance(fallen.Item);
            ItemDrop drop = instance != null ? instance.GetComponent<ItemDrop>() : null;
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
            if (drop == null || view == null || !view.IsValid())
            {
                // a drop that has despawned or been destroyed
                return false;
            }

            Vector3 at = instance.transform.position;
            Vector3 heading = instance.transform.forward;
            if (!fallen.Tethered)
            {
                fallen.Tethered = true;
                // The Max keeps the tether's length positive when a late Tick arrives after Due,
                // for example when it is 0.1 s past.
                Looks(() => MarksFx.Tether(fallen.Thrower, at, Mathf.Max(0.05f, fallen.Due - Time.time)));
            }
            if (Time.time < fallen.Due)
            {
                return true;
            }

            // only the item's owner may destroy it: a remote-owned one asks for
            // ownership and waits, up to GroundOwnershipWait
            if (!view.IsOwner())
            {
                if (Time.time >= fallen.Due + GroundOwnershipWait)
                {
                    return false;
                }
                drop.RequestOwn();
                return true;
            }

            drop.Load();
            ItemDrop.ItemData item = drop.m_itemData;
            if (item == null)
            {
                return false;
            }

            var held = new Held
            {
                Thrower = fallen.Thrower,
                Item = item,
                Point = at + heading * 0.9f,
                Direction = heading,
                Projectile = fallen.Projectile,
                ItemHash = fallen.ItemHash,
                Due = Time.time,
                Missed = true
            };
            // The drop is destroyed before custody takes the item. Returning false drops this
            // entry from OnGround, since the weapon now waits in Custody.
            ZNetScene.instance.Destroy(instance);
            Custody.Add(held);
            Leave(held);
            return false;
        }

        // Starts the flight back: a weapon held in a creature or a body is ripped out of
        // it first, then flown to its thrower and handed over when it arrives (or after
        // FlightGiveUp at the latest). If the flight cannot be drawn, the weapon is
        // handed over at once.
        private static void Leave(Held held)
        {
            // Flying and GiveUp are set before anything can throw, so Tick never starts this
            // flight again. After FlightGiveUp (3 s) Tick hands the weapon over even if the
            // callback never comes.
            held.Flying = true;
            held.GiveUp = Time.time + FlightGiveUp;
            Vector3 from = held.Point;
            try
            {
                if (held.Target != null)
                {
                    BodyAnchors.Anchor now;
                    Vector3 shown = held.Point;
                    if (BodyAnchors.Strike(held.Target, held.Point, held.Direction, out now))
                    {
                        shown = BodyAnchors.Point(now);
                    }
                    // The weapon is ripped from the bone point as it is now, since the creature
                    // may have moved during RecallDelay. It then flies from 0.1 m back along its
                    // flight.
                    MarksFx.Rip(held.Target, shown, held.Direction, BodyFxTune.BleedHoleSpear * 1.4f, held.Projectile, held.ItemHash);
                    from = shown - held.Direction * 0.1f;
                }
                else if (held.Body != null && held.Entry.Bone != null)
                {
                    BodyLodge.RipOut(held.Entry, held.Direction, held.Projectile, held.ItemHash);
                    from = BodyLodge.EntryPoint(held.Entry) - held.Direction * 0.1f;
                }

                MarksFx.Flight(from, held.Direction,
                    held.Thrower, held.Projectile, held.ItemHash, () => Caught(held));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"[Marks] a weapon's flight back could not be drawn: {e.Message}");
                Caught(held);
            }
        }

        // a held weapon is settled once it has left this list, whichever of the flight,
        // the give-up in Tick and the player's clean-up gets there first
        private static void Caught(Held held)
        {
            // Remove succeeds only once. Whichever of the flight's callback, the give-up in Tick,
            // or Flush reaches this held weapon first settles it, and the others find it gone.
            if (!Custody.Remove(held))
            {
                return;
            }
            Give(held);
        }

        private static void Give(Held held)
        {
            if (held.Thrower == null)
            {
                return;
            }

            // A weapon recalled from the ground or after a miss is added straight to the pack. It
            // is equipped only into an empty right hand, and never during an attack.
            if (held.Missed)
            {
                GiveTo(held.Thrower, held.Item);
                held.Thrower.Message(MessageHud.MessageType.TopLeft,
                    Loc.F("{0} returns to you!", Localization.instance.Localize(held.Item.m_shared.m_name)));
                // put the returned weapon in an empty right hand
                try
                {
                    Inventory inventory = held.Thrower.GetInventory();
                    if (PerkConfig.Flag("BALANCED_GRIP_AUTO_EQUIP", true)
                        && held.Thrower.RightItem == null
                        && !held.Thrower.InAttack()
                        && inventory != null && inventory.ContainsItem(held.Item))
                    {
                        held.Thrower.EquipItem(held.Item);
                    }
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning($"[Marks] the returned weapon could not be put in the empty hand: {e.Message}");
                }
                return;
            }

            // A weapon taken from a creature or body goes through the spear recall. It is then
            // equipped if it reached the pack and is not already the current weapon.
            LancerPerkManager.RecallSpearToPlayer(held.Thrower, held.Item);

            // and put it in the hand once it is back in the pack
            try
            {
                Inventory inventory = held.Thrower.GetInventory();
                if (PerkConfig.Flag("BALANCED_GRIP_AUTO_EQUIP", true)
                    && inventory != null && inventory.ContainsItem(held.Item)
                    && !held.Thrower.InAttack() && held.Thrower.GetCurrentWeapon() != held.Item)
                {
                    held.Thrower.EquipItem(held.Item);
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"[Marks] the caught weapon could not be put in the hand at once: {e.Message}");
            }
        }

        private static void GiveTo(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            // An item the pack cannot take is dropped half a metre above the thrower, never
            // discarded.
            if (inventory == null || !inventory.CanAddItem(item) || !inventory.AddItem(item))
            {
                ItemDrop.DropItem(item, 1, player.transform.position + Vector3.up * 0.5f, player.transform.rotation);
            }
        }

        // ---- the look of it ----------------------------------------------------

        private static void Picture(
            Character target, Vector3 point, Vector3 direction, int projectileHash, int itemHash, float seconds)
        {
            if (target == null || target.IsDead())
            {
                return;
            }
            if (StuckProjectiles.Blocked(target, direction))
            {
                return;
            }
            StuckProjectiles.Stick(target, point, direction, projectileHash, itemHash, true, BleedHoleShape.Spear, seconds, 1f);
        }

        // The weapon set into soft ground along its flight, past the hit point, and held
        // there against what it struck.
        private static ItemDrop Stand(Thrown thrown, Projectile projectile, Vector3 point, Vector3 direction, Collider collider)
        {
            // Placed past the hit point along the flight by the spawn offset's depth plus
            // StandSink. With an offset z of 0.5 that is 1.1 m.
            Vector3 at = point + direction * (projectile.m_spawnOffset.z + StandSink);
            ItemDrop drop = ItemDrop.DropItem(thrown.Item, 1, at, Quaternion.LookRotation(direction));
            // Set before the look runs, so a failure while marking or holding the drop still
            // counts as committed.
            LandedCommitted = true;
            Looks(() => Mark(drop, thrown.Thrower.GetPlayerID(), true));
            Looks(() => ThrownItem.Hold(drop, collider, collider != null ? collider.GetComponentInParent<ZNetView>() : null));
            return drop;
        }

        // The weapon dropped a little off the surface it hit; a glancing hit sends it
        // on along that surface with a small hop and a tumble.
        private static ItemDrop Lie(Thrown thrown, Vector3 point, Vector3 direction, Vector3 normal, bool glance)
        {
            // Expired passes a zero normal, which becomes straight up here. The item is then
            // lifted TetherLead (0.3 m) off the surface.
            Vector3 away = normal.sqrMagnitude > 0.000001f ? normal.normalized : Vector3.up;
            Vector3 at = point + away * TetherLead;
            ItemDrop drop = ItemDrop.DropItem(thrown.Item, 1, at, Quaternion.LookRotation(direction));
            LandedCommitted = true;
            Looks(() =>
            {
                Rigidbody rigidbody = glance && drop != null ? drop.GetComponent<Rigidbody>() : null;
                if (rigidbody != null)
                {
                    // The flight is reflected off the surface and flattened onto it. A result
                    // shorter than 0.1 gives only the hop; otherwise it glides at 6 m/s plus the
                    // 1.5 m/s hop.
                    Vector3 gliding = Vector3.ProjectOnPlane(Vector3.Reflect(direction, away), away);
                    rigidbody.linearVelocity = (gliding.sqrMagnitude > 0.01f ? gliding.normalized * GlanceSpeed : Vector3.zero)
                        + (away * HopSpeed);
                    rigidbody.angularVelocity = UnityEngine.Random.insideUnitSphere * 5f;
                }
                Mark(drop, thrown.Thrower.GetPlayerID(), false);
            });
            return drop;
        }

        // A failure in the look of a thrown weapon must not undo what happened to the item.
        private static void Looks(System.Action draw)
        {
            try { draw(); }
            catch (Exception e) { Jotunn.Logger.LogWarning($"[Marks] a thrown weapon's look failed (the item is safe): {e.Message}"); }
        }

        // Writes the thrower and, for a standing weapon, the stand flag onto the dropped
        // item, then dresses it. `internal`: exercised directly by the tests.
        internal static void Mark(ItemDrop drop, long thrower, bool stands)
        {
            // Raised before the null check and inside Looks, so tests see a fault after the item
            // exists without losing it.
            if (DebugFault)
            {
                throw new InvalidOperationException("test fault after the item was placed");
            }
            if (drop == null)
            {
                return;
            }
            ZNetView view = drop.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                ZDO zdo = view.GetZDO();
                // A thrower ID of 0 is not written.
                if (thrower != 0)
                {
                    zdo.Set(ThrowerKey, thrower);
                }
                if (stands)
                {
                    zdo.Set(StandKey, 1);
                }
            }
            ThrownItem.Dress(drop);
        }

        private static Vector3 FlightDirection(Projectile projectile)
        {
            Vector3 velocity = projectile.GetVelocity();
            // Below a speed of 0.01 the velocity gives no usable direction, so the projectile's
            // facing is used.
            return velocity.sqrMagnitude > 0.0001f ? velocity.normalized : projectile.transform.forward;
        }

        // The hash of the visual item the projectile shows, when it can change visuals;
        // 0 otherwise.
        private static int ShownItem(Projectile projectile)
        {
            if (!projectile.m_canChangeVisuals)
            {
                return 0;
            }
            ZNetView view = projectile.GetComponent<ZNetView>();
            if (view != null && view.IsValid()
                && view.GetZDO().GetString(ZDOVars.s_visual, out string name) && !string.IsNullOrEmpty(name))
            {
                return name.GetStableHashCode();
            }
            return 0;
        }
    }
}
