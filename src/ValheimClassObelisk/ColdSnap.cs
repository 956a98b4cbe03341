/*
 * Implements Crusher's level-30 Cold Snap perk. When a player with that perk lands a hit on a
 * living non-player character, OnHit scales the hit's total damage through Thundering Blows and
 * takes a handedness- and heavy-dependent fraction of it. It then deals that amount as frost to
 * every other eligible character and Destructible in a sphere around the hit point. Static state
 * links the steps: LastWave limits casts per player, _overlap is a reusable query buffer guarded
 * by _querying, and _splashHit marks the splash hit currently being delivered so IsSplash can
 * recognise it. The debug hooks fire a synthetic hit on the nearest character and can hold
 * Time.timeScale down through the StickyTimeScale component.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk
{
    // Crusher perk 30 "Cold Snap": a hit sends a frost wave that splashes
    // a share of the hit's damage onto everything else inside the radius.
    internal static class ColdSnapPerk
    {
        private const int PerkLevel = 30;
        private const string Group = "Crusher";
        private const string PerkId = "Crusher|30";

        // Window that lets one hit cast one wave.
        private const float ReentryWindow = 0.15f;

        /// <summary>
        /// Holds a strong reference to each Player that has cast a wave; entries stay until Forget
        /// removes them.
        /// </summary>
        private static readonly Dictionary<Player, float> LastWave = new Dictionary<Player, float>();

        // Scratch buffer so the wave's broadphase query does not allocate
        // every swing. Doubles whenever a hit count fills it.
        private static Collider[] _overlap = new Collider[256];

        /// <summary>
        /// Fractions of the scaled hit damage that splash, each overridable through a PerkConfig
        /// key in PercentFor. TwoHandHeavy also serves as the full-strength reference for the
        /// wave's visual intensity.
        /// </summary>
        private const float OneHandLight = 0.10f;
        private const float OneHandHeavy = 0.25f;
        private const float TwoHandLight = 0.25f;
        private const float TwoHandHeavy = 0.50f;

        /// <summary>
        /// Set while the loop over overlap results runs. Any OnHit reached during that loop, for
        /// example through a Damage call inside it, must not requery into _overlap while the outer
        /// loop still reads it.
        /// </summary>
        private static bool _querying;
        /// <summary>
        /// The HitData ApplySplash is currently delivering. It is saved and restored around each
        /// delivery, so nested deliveries unwind correctly.
        /// </summary>
        private static HitData _splashHit;
        public static bool DebugLogging;

        // True only for the wave's own splash hits — the echo must not cast
        // another echo.
        internal static bool IsSplash(HitData hit)
        {
            // A null hit returns false even while no splash is in flight and _splashHit is also
            // null.
            return ReferenceEquals(_splashHit, hit) && hit != null;
        }

        public static void Forget(Player player)
        {
            if (!ReferenceEquals(player, null))
            {
                LastWave.Remove(player);
            }
        }

        /// <summary>
        /// For example, a two-handed heavy hit uses COLD_SNAP_2H_HEAVY if configured, else 0.50.
        /// </summary>
        public static float PercentFor(Player player, ItemDrop.ItemData weapon, bool heavy)
        {
            if (!ClassCombatManager.IsTwoHandedWeapon(weapon))
            {
                return heavy
                    ? PerkConfig.Float("COLD_SNAP_1H_HEAVY", OneHandHeavy)
                    : PerkConfig.Float("COLD_SNAP_1H_LIGHT", OneHandLight);
            }
            return heavy
                ? PerkConfig.Float("COLD_SNAP_2H_HEAVY", TwoHandHeavy)
                : PerkConfig.Float("COLD_SNAP_2H_LIGHT", TwoHandLight);
        }

        public static void OnHit(Player player, Character victim, HitData hit,
            ItemDrop.ItemData weapon, bool heavy)
        {
            if (player == null || hit == null)
            {
                return;
            }
            try
            {
                if (!CrusherPerkManager.HasCrusherPerk(player, PerkLevel))
                {
                    return;
                }
                if (victim == null || victim.IsDead() || victim is Player)
                {
                    return;
                }
                // The timestamp is recorded before the damage checks below. For example, after a
                // cast at t=10.00, a hit at 10.10 is skipped and one at 10.16 casts, even if the
                // 10.00 hit produced no splash.
                if (LastWave.TryGetValue(player, out float lastCast)
                    && Time.time - lastCast < ReentryWindow)
                {
                    return;
                }
                LastWave[player] = Time.time;

                // For example, if scaling leaves 60 damage unchanged, a two-handed heavy hit
                // splashes 60 × 0.50 = 30 frost.
                float damage = ThunderingBlowsRawDamageSafe(player, hit);
                if (damage <= 0f)
                {
                    return;
                }
                float percent = PercentFor(player, weapon, heavy);
                float splash = damage * percent;
                if (splash <= 0f)
                {
                    return;
                }
                float radius = PerkConfig.Float("COLD_SNAP_RADIUS", 3f);

                // The pooled buffer is used unless a query is already
                // running; a nested query gets its own array.
                int splashed = 0;
                int count;
                bool pooled = !_querying;
                Collider[] hits;
                if (pooled)
                {
                    // A full buffer may have truncated the results, so it doubles and queries
                    // again until fewer colliders than its length come back. For example, 256 hits
                    // grow it to 512. It never shrinks.
                    while ((count = Physics.OverlapSphereNonAlloc(
                        hit.m_point, radius, _overlap)) == _overlap.Length)
                    {
                        Array.Resize(ref _overlap, _overlap.Length * 2);
                    }
                    hits = _overlap;
                }
                else
                {
                    // A nested query allocates a fresh array, leaving the pooled one untouched for
                    // the outer loop.
                    hits = Physics.OverlapSphere(hit.m_point, radius);
                    count = hits.Length;
                }
                // Saves the outer value so the finally block restores it rather than clearing it.
                // An enclosing query then stays marked.
                bool outerQuery = _querying;
                _querying = true;
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        Collider collider = hits[i];
                        if (collider == null)
                        {
                            continue;
                        }
                        Character target = collider.GetComponent<Character>();
                        // The attacking player and dead characters fall through to the
                        // Destructible check below.
                        if (target != null && target != player && !target.IsDead())
                        {
                            // The victim itself and its child colliders are skipped.
                            if (target == victim || IsPartOf(target, victim))
                            {
                                continue;
                            }
                            // Tamed creatures are spared; players only take
                            // the splash when both sides have PvP enabled.
                            if (target.IsTamed()
                                || (target.IsPlayer()
                                    && (!player.IsPVPEnabled()
                                        || !target.IsPVPEnabled())))
                            {
                                continue;
                            }
                            ApplySplash(player, target, splash, hit.m_point);
                            splashed++;
                            continue;
                        }
                        Destructible prop = collider.GetComponent<Destructible>();
                        // Props belonging to the victim's own hierarchy are skipped, matching the
                        // IsPartOf test for characters.
                        if (prop != null && !(victim != null
                            && (prop.transform == victim.transform
                                || prop.transform.IsChildOf(victim.transform))))
                        {
                            ApplyPropSplash(player, prop, splash, collider.transform.position);
                            splashed++;
                        }
                    }
                }
                finally
                {
                    _querying = outerQuery;
                    if (pooled)
                    {
                        // Clears the used slots so the static buffer does not keep colliders
                        // referenced between swings.
                        Array.Clear(hits, 0, count);
                    }
                }

                ValheimClassObelisk.Fx.CrusherFx.ColdSnap(
                    hit.m_point, radius, heavy, percent / TwoHandHeavy);
                if (DebugLogging)
                {
                    // For example, "[ColdSnap] heavy splash 50% = 30.0 to 2 target(s), r=3.0".
                    Jotunn.Logger.LogInfo("[ColdSnap] " + (heavy ? "heavy" : "light") +
                        " splash " + (percent * 100f).ToString("0") + "% = " + splash.ToString("0.0") +
                        " to " + splashed + " target(s), r=" + radius.ToString("0.0"));
                }
            }
            catch (Exception exception)
            {
                // Exceptions are logged and swallowed, so a failed wave does not interrupt the
                // triggering hit.
                Jotunn.Logger.LogWarning("[ColdSnap] failed: " + exception.Message);
            }
        }

        // Hit damage passed through Thundering Blows' scaling; falls back to
        // the plain total if that fails.
        private static float ThunderingBlowsRawDamageSafe(Player player, HitData hit)
        {
            float raw = hit.GetTotalDamage();
            try
            {
                // If scaling throws, the unscaled total is kept. The result is clamped so a
                // negative value becomes 0, which OnHit treats as no wave.
                raw = CrusherPerkManager.ThunderingBlowsRawDamage(player, raw);
            }
            catch (Exception)
            {
            }
            return Mathf.Max(0f, raw);
        }

        // A frost-typed splash, marked while it resolves so it is recognised
        // as the wave's own hit.
        private static void ApplySplash(Player player, Character target, float damage, Vector3 origin)
        {
            HitData splash = new HitData();
            // Credited to the player and tagged with the Clubs skill. Its direction points from
            // the wave's origin outward to the target.
            splash.m_attacker = player.GetZDOID();
            splash.m_damage.m_frost = damage;
            splash.m_point = target.transform.position;
            splash.m_dir = (target.transform.position - origin).normalized;
            splash.m_skill = Skills.SkillType.Clubs;
            // The Frost visual is applied before the damage call, so it shows even if Damage
            // throws.
            ValheimClassObelisk.Fx.StatusVisuals.Apply(target,
                ValheimClassObelisk.Fx.Element.Frost, -1f, 1, true);
            HitData before = _splashHit;
            _splashHit = splash;
            try
            {
                target.Damage(splash);
            }
            finally
            {
                _splashHit = before;
            }
        }

        private static bool IsPartOf(Character candidate, Character victim)
        {
            if (candidate == null || victim == null)
            {
                return false;
            }
            // True when candidate is the victim's own transform or any descendant of it.
            return candidate.transform == victim.transform
                || candidate.transform.IsChildOf(victim.transform);
        }

        // Breakables inside the radius take their share too.
        private static void ApplyPropSplash(Player player, Destructible prop, float damage, Vector3 position)
        {
            // Prop hits carry only attacker, frost amount and point; no direction or skill is set.
            HitData splash = new HitData();
            splash.m_attacker = player.GetZDOID();
            splash.m_damage.m_frost = damage;
            splash.m_point = position;
            prop.Damage(splash);
        }

        // --- dev / test hooks ---

        public static string DebugGetTimeScale()
        {
            return "timeScale=" + Time.timeScale.ToString("0.000");
        }

        public static string DebugSetTimeScale(float scale)
        {
            // Clamped to 0.02–1. At 1 the enforcing component is removed, and below 1 it is
            // created if absent.
            StickyTimeScale.Desired = Mathf.Clamp(scale, 0.02f, 1f);
            if (StickyTimeScale.Desired >= 1f)
            {
                StickyTimeScale.Stop();
            }
            else
            {
                StickyTimeScale.Ensure();
            }
            // While the game is paused its own time scale is left alone; StickyTimeScale applies
            // Desired once play resumes.
            if (!Game.IsPaused())
            {
                Time.timeScale = StickyTimeScale.Desired;
            }
            return "timeScale=" + StickyTimeScale.Desired.ToString("0.00");
        }

        public static string DebugTriggerHeavy()
        {
            return DebugTrigger(heavy: true);
        }

        public static string DebugTrigger()
        {
            return DebugTrigger(heavy: false);
        }

        public static string DebugTrigger(bool heavy)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            Character target = null;
            // Only characters strictly closer than 8 m qualify, and the nearest one wins. Perk,
            // player-victim and reentry checks in OnHit still apply to this synthetic 60-blunt
            // hit.
            float bestDistance = 8f;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character == player || character.IsDead())
                {
                    continue;
                }
                float distance = Vector3.Distance(
                    character.transform.position, player.transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    target = character;
                }
            }
            if (target == null)
            {
                return "no target within 8m";
            }
            HitData hit = new HitData();
            hit.m_attacker = player.GetZDOID();
            hit.m_point = target.transform.position;
            hit.m_damage.m_blunt = 60f;
            hit.m_skill = Skills.SkillType.Clubs;
            bool before = DebugLogging;
            // Logging is forced on for this one call and restored even if OnHit throws.
            DebugLogging = true;
            try
            {
                OnHit(player, target, hit, player.GetCurrentWeapon(), heavy);
            }
            finally
            {
                DebugLogging = before;
            }
            return "triggered on " + target.m_name + " at " + bestDistance.ToString("0.0") + "m";
        }

        public static string DebugState()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            string name = weapon != null ? weapon.m_shared.m_name : "none";
            // For example, a one-handed weapon with defaults reports light=10% heavy=25%
            // radius=3.0.
            return name +
                " twoHanded=" + ClassCombatManager.IsTwoHandedWeapon(weapon) +
                " light=" + (PercentFor(player, weapon, false) * 100f).ToString("0") + "%" +
                " heavy=" + (PercentFor(player, weapon, true) * 100f).ToString("0") + "%" +
                " radius=" + PerkConfig.Float("COLD_SNAP_RADIUS", 3f).ToString("0.0");
        }
    }

    // Drives Time.timeScale back to a desired value after every
    // LateUpdate, unless the game itself has paused (restoring mid-pause
    // would unfreeze the game).
    internal class StickyTimeScale : UnityEngine.MonoBehaviour
    {
        public static float Desired = 1f;

        /// <summary>
        /// At most one probe exists at a time; Ensure creates it and Stop destroys it.
        /// </summary>
        private static StickyTimeScale _instance;

        public static void Stop()
        {
            if (_instance == null)
            {
                return;
            }
            // Destroy takes effect later in the frame. Disabling first keeps LateUpdate from
            // reapplying Desired before the object is gone.
            _instance.enabled = false;
            UnityEngine.Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        public static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }
            UnityEngine.GameObject go = new UnityEngine.GameObject("ColdSnapTimeScaleProbe");
            // Kept across scene loads so the enforced scale persists until Stop.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<StickyTimeScale>();
        }

        private void LateUpdate()
        {
            if (!Game.IsPaused()
                && UnityEngine.Mathf.Abs(UnityEngine.Time.timeScale - Desired) > 0.0005f)
            {
                UnityEngine.Time.timeScale = Desired;
            }
        }
    }
}
