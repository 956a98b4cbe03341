using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimClassObelisk.Compat;
using Logger = Jotunn.Logger;

namespace ValheimClassObelisk.Marks
{
    // Decides what becomes of a fired arrow: it is tracked when its projectile is set
    // up and its outcome is decided when it hits. Harmony only, no Valheim file changed.
    [HarmonyPatch]
    internal static class ArrowHooks
    {
        // How often each outcome has happened.
        public static readonly int[] Seen = new int[System.Enum.GetValues(typeof(ArrowOutcome)).Length];

        // The snapped shaft's share of a broken arrow's length.
        public const float StubShare = 0.4f;

        /// <summary>
        /// Speed along the reflected direction given to a bounced arrow, with BounceUp added
        /// straight up. An arrow falling straight onto flat ground reflects to straight up, so it
        /// leaves at 3 + 1.2 = 4.2.
        /// </summary>
        private const float BounceSpeed = 3f;
        private const float BounceUp = 1.2f;

        // How far the object's renderers reach along 'direction' from its position.
        internal static float Front(GameObject root, Vector3 direction)
        {
            // The farthest point of the arrow's renderers on the way it points. The
            // transform may be the arrow's shaft root, not its head.
            float front = 0f;
            // Distances are measured from the transform position. 'front' starts at 0, so a
            // renderer lying wholly behind the position gives 0, never a negative value. The
            // result is always between 0 and 2.
            Vector3 at = root.transform.position;
            foreach (MeshRenderer mesh in root.GetComponentsInChildren<MeshRenderer>())
            {
                Bounds box = mesh.bounds;
                // The eight corners of the world-space bounds. Bit 0 picks the x sign, bit 1 the y
                // sign, bit 2 the z sign, so corner 5 is (+x, -y, +z).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 spot = box.center + Vector3.Scale(box.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    // The dot product is a length only for a unit 'direction'. The projectile's
                    // forward is unit length.
                    front = Mathf.Max(front, Vector3.Dot(spot - at, direction));
                }
            }
            // Capped, so a stray renderer cannot push the arrow far off its point.
            return Mathf.Min(front, MostFront);
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        [HarmonyPostfix]
        private static void Projectile_Setup_Postfix(Projectile __instance, Character owner, ItemDrop.ItemData ammo)
        {
            try
            {
                // A null owner also fails the Player test. Only player shots are tracked, and only
                // while the arrow rules are on and BetterArcheryRetrieval leaves the decision
                // here.
                if (!(owner is Player shooter) || __instance == null || ammo == null
                    || !MarksConfig.ArrowRules
                    || !BetterArcheryRetrieval.LetsVwcDecide) return;

                // Projectiles of any other skill are never tracked, so Hit returns null for them.
                Skills.SkillType gift = __instance.m_skill;
                if (gift != Skills.SkillType.Bows && gift != Skills.SkillType.Crossbows) return;

                ArrowShots.Track(__instance, shooter, ammo);
            }
            catch (System.Exception e)
            {
                // A failure leaves the shot untracked, so its later hit gets null from Hit.
                Logger.LogWarning("[Marks] an arrow shot could not be remembered: " + e.Message);
            }
        }

        // Decides and carries out what becomes of a tracked arrow when it hits. Null for
        // a projectile that was not tracked; 'ammo' is the fired item's name hash.
        public static ArrowOutcome? Hit(Projectile projectile, Collider collider, Vector3 point, Vector3 normal, bool water, out int ammo)
        {
            // The out value must be set before the early return.
            ammo = 0;

            // TryTake removes the entry, so a second hit by the same projectile returns null.
            if (!ArrowShots.TryTake(projectile, out ArrowShot shot)) return null;

            ammo = shot.Ammo;
            try
            {
                Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
                // A body that is no Character keeps its arrows through its own ZDO.
                KeptBody pen = target == null && collider != null
                    ? collider.GetComponentInParent<KeptBody>() : null;
                // The flight direction, used for the shield test and to orient whatever rests.
                Vector3 magazine = projectile.transform.forward;

                // A dead body does not keep an arrow.
                if (target != null && target.IsDead())
                {
                    Gone(projectile);
                    return ArrowOutcome.Lost;
                }

                // A kept body whose creature name counts as hard is treated as a surface, not a
                // body.
                bool intoBody = target != null
                    || (pen != null && !SurfaceRules.NameIsHard(pen.CreatureName));
                // Only a Character can block with a shield.
                bool shield = target != null && Fx.StuckProjectiles.Blocked(target, magazine);
                SurfaceKind wood = Surfaces.Of(collider, point, normal, water, target, pen);

                // One roll against the chance that applies to this surface.
                float chance = ArrowRules.BreakChance(
                    wood, intoBody, MarksConfig.ArrowBreakChance, MarksConfig.ArrowHardBreakChance);
                // A chance of 0 never breaks.
                bool broken = ArrowRules.Breaks(UnityEngine.Random.value, chance);
                ArrowOutcome outcome = ArrowRules.Decide(wood, intoBody, broken, shield, shot.Free);

                // Indexed by the enum value, so the outcome values must run from 0 to count - 1.
                Seen[(int)outcome]++;
                Act(outcome, shot, projectile, target, pen, collider, point, magazine, normal);
                return outcome;
            }
            catch (System.Exception e)
            {
                // The shot has already been taken, so a failed hit is never decided again.
                Logger.LogWarning("[Marks] an arrow's hit could not be decided (it is lost as in the base game): " + e.Message);
                return ArrowOutcome.Lost;
            }
        }

        private static void Act(ArrowOutcome outcome, ArrowShot shot, Projectile projectile,
            Character target, KeptBody pen, Collider collider, Vector3 point, Vector3 direction, Vector3 normal)
        {
            switch (outcome)
            {
                // With neither a kept body nor a persistent creature ZDO, nothing is recorded and
                // the projectile is left alone.
                case ArrowOutcome.InCreature:
                    if (pen != null)
                    {
                        // A kept body could keep it: one more in its pile.
                        ArrowStore.Add(pen.Zdo, shot.Kind);
                        return;
                    }
                    // A creature with a persistent ZDO keeps its arrows there.
                    if (target != null && !(target is Player)
                        && target.GetComponent<ZNetView>() is ZNetView view && view.IsValid()
                        && view.GetZDO() is ZDO rack && rack.Persistent)
                    {
                        ArrowStore.Add(rack, shot.Kind);
                        return;
                    }
                    break;

                case ArrowOutcome.Stands:
                    // If the item cannot be spawned, a broken stub is shown at the spot instead.
                    if (!Stand(shot.Kind, point, direction, collider))
                        Fx.ArrowRest.Show(Model(projectile), point, direction, ArrowOutcome.StubInGround,
                            null, PieceOf(collider), shot.Ammo);
                    // In every case but InCreature, the flying projectile is removed after the
                    // rest is placed.
                    Gone(projectile);
                    break;

                case ArrowOutcome.Bounces:
                    if (!Bounce(shot.Kind, point, direction, normal))
                        Fx.ArrowRest.Show(Model(projectile), point, direction, ArrowOutcome.ShaftOnStone,
                            null, null, shot.Ammo);
                    Gone(projectile);
                    break;

                case ArrowOutcome.StubInGround:
                case ArrowOutcome.ShaftOnStone:
                case ArrowOutcome.InShield:
                    // Only InShield passes the target, and only StubInGround passes the piece it
                    // hit.
                    Fx.ArrowRest.Show(Model(projectile), point, direction,
                        outcome, outcome == ArrowOutcome.InShield ? target : null,
                        outcome == ArrowOutcome.StubInGround ? PieceOf(collider) : null, shot.Ammo);
                    Gone(projectile);
                    break;

                case ArrowOutcome.Lost:
                case ArrowOutcome.Dissolves:
                    Gone(projectile);
                    break;
            }
        }

        // The projectile's prefab name hash, which picks the model of the resting arrow.
        private static int Model(Projectile projectile)
        {
            // A stable hash, so every machine gets the same model for the same prefab.
            return Utils.GetPrefabName(projectile.gameObject).GetStableHashCode();
        }


        // The network object the arrow landed on, unless it is the terrain.
        private static ZNetView PieceOf(Collider collider)
        {
            // Terrain gives null, so a rest in the ground is tied to no object.
            if (collider == null || collider.GetComponent<Heightmap>() != null) return null;

            return collider.GetComponentInParent<ZNetView>();
        }


        private static bool Stand(string kind, Vector3 point, Vector3 direction, Collider collider)
        {
            // 'kind' may already be the Return Table's conversion, not the fired ammo.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kind) : null;
            ItemDrop arrowDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (arrowDrop == null) return false;

            // The data is cloned so the prefab's own item data is left unchanged.
            ItemDrop.ItemData data = arrowDrop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            data.m_worldLevel = (byte)Game.m_worldLevel;

            // Turned so the arrow's own tip points along its flight.
            ItemDrop spawned = ItemDrop.DropItem(data, 1, point, ArrowTip.Along(prefab, direction));
            if (spawned == null) return false;

            // Sunk so its front sits a little past the point, and marked as a fired arrow.
            float front = Front(spawned.gameObject, direction);
            // Example: with a front of 0.6, the arrow moves 0.45 back along its flight. Its front
            // then sits 0.15 past the hit point.
            spawned.transform.position += direction * (StandSink - front);
            ZNetView stubView = spawned.GetComponent<ZNetView>();
            if (stubView != null && stubView.IsValid())
            {
                // This key tells other code that the item is a fired arrow.
                stubView.GetZDO().Set(ArrowItem.Key, true);
            }
            // 0 is passed as the owner id. 'true' marks it as standing.
            ThrownWeapons.Mark(spawned, 0L, true);   // still its owner's to take
            ThrownItem.Hold(spawned, collider, PieceOf(collider));
            // Counted toward the ArrowStands cap, oldest removed first.
            ArrowStands.Add(spawned);

            return true;
        }

        const float StandSink = 0.15f;  // a little into the ground so the stub feels stuck
        const float MostFront = 2f;

        private static bool Bounce(string kind, Vector3 point, Vector3 direction, Vector3 normal)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kind) : null;
            ItemDrop arrowDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (arrowDrop == null) return false;

            ItemDrop.ItemData data = arrowDrop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            data.m_worldLevel = (byte)Game.m_worldLevel;

            // Off the surface, tip first along the reflected direction.
            Vector3 away = normal.sqrMagnitude > 0.0001f ? normal.normalized : -direction;
            Vector3 flying = Vector3.Reflect(direction, away);
            // Spawned 0.25 off the surface.
            ItemDrop spawned = ItemDrop.DropItem(data, 1, point + away * 0.25f, ArrowTip.Along(prefab, flying));
            if (spawned == null) return false;

            ZNetView view = spawned.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(ArrowItem.Key, true);
            }
            if (spawned.GetComponent<Rigidbody>() is Rigidbody rigidbody)
            {
                rigidbody.linearVelocity = flying * BounceSpeed + Vector3.up * BounceUp;
                // A random spin of 6 rad/s about a random axis.
                rigidbody.angularVelocity = Random.onUnitSphere * 6f;
            }

            // Not standing.
            ThrownWeapons.Mark(spawned, 0L, false);
            ArrowStands.Add(spawned);

            return true;
        }



        // Destroys the flying projectile where this session owns it.
        private static void Gone(Projectile projectile)
        {
            ZNetView view = projectile != null ? projectile.GetComponent<ZNetView>() : null;
            // Only the owner destroys the projectile. On any other session it is left as it is.
            if (view != null && view.IsValid() && view.IsOwner()
                && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(projectile.gameObject);
            }
        }
    }
}
