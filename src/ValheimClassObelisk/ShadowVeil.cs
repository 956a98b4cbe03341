/*
 * Gives the local player a dodge-triggered stealth window and lets nearby creatures lose track of
 * them. The UpdateDodge prefix and postfix spot the moment a queued dodge starts with
 * invincibility, and TryProc then writes the veil's end time onto the player's ZDO in both float
 * seconds and long milliseconds and starts a local cooldown. Every AI-side patch reads that ZDO
 * through IsVeiled: sight, hearing, enemy search, target updates and SetTarget all treat a veiled
 * player as absent, and the UpdateAI and Player.Update hooks clear alerts on creatures this client
 * owns. The first qualifying melee hit during the veil turns a share of the weapon's backstab
 * bonus into a stealth strike. The static fields hold the timers of a single local session, and
 * Forget clears them.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using ValheimClassObelisk.Fx;
using Jotunn;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace ValheimClassObelisk
{
    [HarmonyPatch]
    internal static class ShadowVeil
    {
        private const string VeilKey = "vwc_shadow_veil_until";
        private const string CooldownEffect = "SE_ShadowVeilCooldown";
        /// <summary>
        /// The float seconds value is only read when the millisecond key is zero.
        /// </summary>
        private static readonly int VeilHash = VeilKey.GetStableHashCode();
        // Network time, millisecond resolution.
        private static readonly int VeilMsHash = "vwc_shadow_veil_until_ms".GetStableHashCode();
        /// <summary>
        /// Keyed weakly, so entries for destroyed players can be collected. The frame field records
        /// which frame the cached active flag was computed on.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, VeilState> VeilStates =
            new ConditionalWeakTable<Player, VeilState>();

        private sealed class VeilState
        {
            internal bool active;
            internal int frame = -1;
        }

        /// <summary>
        /// -1 never equals a real frame count, so setting it forces AnyPlayerVeiled to recompute.
        /// </summary>
        private static int _anyVeiledFrame = -1;
        private static bool _anyVeiled;
        private static readonly FieldInfo BackstabTimeField =
            AccessTools.Field(typeof(Character), "m_backstabTime");
        /// <summary>
        /// Starts true, so no stealth bonus can apply before the first proc arms it.
        /// </summary>
        private static bool _bonusSpent = true;
        /// <summary>
        /// Together with _stealthFrame, this records which hit took the veil bonus, so
        /// IsVeilStealthHit can recognise that same hit later in the frame.
        /// </summary>
        private static Character _stealthTarget;
        private static int _stealthFrame = -1;
        /// <summary>
        /// The player whose session the static timers below belong to. Forget resets those timers
        /// only when this player is forgotten.
        /// </summary>
        private static Player _localStateOwner;
        private static SE_Stats _cooldownTemplate;
        private static StatusEffect _readyTemplate;
        private static readonly int ReadyHash = "SE_ShadowVeilReady".GetStableHashCode();
        private const string ReadyEffect = "SE_ShadowVeilReady";
        /// <summary>
        /// These three timers use Time.time, the local clock, while the ZDO end times use network
        /// time.
        /// </summary>
        private static float _nextReadyCheck;
        private static float _cooldownUntil;
        private static float _veilUntil;
        /// <summary>
        /// 60 m. The Player.Update calm loop uses the same radius squared, 3600.
        /// </summary>
        private const float CalmRange = 60f;

        internal static void Forget(Player player)
        {
            if (player is null)
                return;
            VeilStates.Remove(player);
            // Invalidates the cached any-veiled result, so the removed player is not counted for
            // the rest of this frame.
            _anyVeiledFrame = -1;
            if (ReferenceEquals(_localStateOwner, player))
            {
                _localStateOwner = null;
                _stealthTarget = null;
                _stealthFrame = -1;
                _nextReadyCheck = _cooldownUntil = _veilUntil = 0f;
                // A veil still running when the session went away has no target to
                // backstab, and its shot must not carry the bonus onto the next mob.
                _bonusSpent = true;
            }
        }
        /// <summary>
        /// Resolved by reflection and may be null, which DropAlert checks before invoking it.
        /// </summary>
        private static readonly MethodInfo SetAlertedMethod =
            AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
        private static readonly FieldInfo TargetField =
            AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        public static int Procs { get; private set; }
        public static int StealthHits { get; private set; }
        public static float LastMultiplier { get; private set; }
        public static int AggroDropped { get; private set; }

        /// <summary>
        /// True only within the same frame in which Character_Damage_Prefix chose this target for
        /// the stealth strike.
        /// </summary>
        public static bool IsVeilStealthHit(Character target)
        {
            return target != null && ReferenceEquals(target, _stealthTarget)
                && Time.frameCount == _stealthFrame;
        }

        public static float DurationFor(Player player)
        {
            // Configured duration with a floor of 0.1 s.
            return Mathf.Max(0.1f, PerkConfig.Float("SHADOW_VEIL_DURATION", 2.5f));
        }

        private static float Cooldown
        {
            get { return Mathf.Max(0f, PerkConfig.Float("SHADOW_VEIL_COOLDOWN", 20f)); }
        }

        private static float BonusShare
        {
            // Clamped to 0..1, so the stealth multiplier never exceeds the weapon's own backstab
            // bonus.
            get { return Mathf.Clamp01(PerkConfig.Float("SHADOW_VEIL_BACKSTAB_SHARE", 0.5f)); }
        }

        private static double NetNow
        {
            // Falls back to local Time.time when there is no network session, matching what
            // TryProc writes in that case.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }
        }

        /// <summary>
        /// Computed at most once per player per frame. For example, a stored end of 120500 ms at a
        /// network time of 120.4 s gives 120500 &gt; 120400, so the player is veiled. A player
        /// without a valid ZDO is never veiled.
        /// </summary>
        public static bool IsVeiled(Character character)
        {
            var player = character as Player;
            if (player == null)
                return false;
            var state = VeilStates.GetValue(player, CreateVeilState);
            if (state.frame == Time.frameCount)
                return state.active;

            var nview = player.GetComponent<ZNetView>();
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            long endMs = zdo != null ? zdo.GetLong(VeilMsHash, 0L) : 0L;
            state.active = zdo != null && (endMs != 0L
                ? endMs > (long)(NetNow * 1000.0)
                : zdo.GetFloat(VeilHash, 0f) > NetNow);
            state.frame = Time.frameCount;
            return state.active;
        }

        private static VeilState CreateVeilState(Player player)
        {
            return new VeilState();
        }

        /// <summary>
        /// Per-frame cached scan of all players, letting CalmIfVeiled skip its remaining checks
        /// cheaply when nobody is veiled.
        /// </summary>
        private static bool AnyPlayerVeiled()
        {
            int frame = Time.frameCount;
            if (_anyVeiledFrame == frame)
                return _anyVeiled;

            _anyVeiled = false;
            foreach (Player nearby in Player.GetAllPlayers())
            {
                if (IsVeiled(nearby))
                {
                    _anyVeiled = true;
                    break;
                }
            }
            _anyVeiledFrame = frame;
            return _anyVeiled;
        }

        private static bool AssassinActive(Player player)
        {
            return AssassinPerkManager.HasAssassinPerk(player, 30);
        }

        /// <summary>
        /// Only the local player can proc, and only when off cooldown with the assassin perk. With
        /// NetNow at 1000 and a duration of 2.5, the ZDO gets 1002.5 s and 1002500 ms. The cached
        /// state is dropped so the new veil shows this frame, and clearing _bonusSpent arms one
        /// stealth strike.
        /// </summary>
        public static bool TryProc(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) ||
                Time.time < _cooldownUntil || !AssassinActive(player))
                return false;

            var nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return false;

            float duration = DurationFor(player);
            nview.GetZDO().Set(VeilHash, (float)(NetNow + duration));
            nview.GetZDO().Set(VeilMsHash, (long)((NetNow + duration) * 1000.0));
            VeilStates.Remove(player);
            _anyVeiledFrame = -1;
            _localStateOwner = player;
            _veilUntil = Time.time + duration;
            _cooldownUntil = Time.time + Cooldown;
            _bonusSpent = false;
            Procs++;
            AddCooldownBuff(player);
            AssassinFx.ShadowVeil(player, duration);
            return true;
        }

        /// <summary>
        /// Reuses a single SE_Stats instance across procs after removing any earlier cooldown
        /// effect and the ready effect. With a cooldown of zero it returns before either removal,
        /// so no cooldown icon appears.
        /// </summary>
        private static void AddCooldownBuff(Player player)
        {
            try
            {
                var seman = player.GetSEMan();
                if (seman is null || Cooldown <= 0f)
                    return;

                seman.RemoveStatusEffect(CooldownEffect.GetStableHashCode(), true);
                seman.RemoveStatusEffect(ReadyHash, true);
                if (_cooldownTemplate == null)
                    _cooldownTemplate = ScriptableObject.CreateInstance<SE_Stats>();
                var cooldown = _cooldownTemplate;
                cooldown.name = CooldownEffect;
                cooldown.m_name = "Shadow Veil";
                cooldown.m_tooltip = "Shadow Veil is recovering.";
                cooldown.m_icon = UiStone.PerkIcon("perk_shadow_veil_cd_128");
                cooldown.m_ttl = Cooldown;
                seman.AddStatusEffect(cooldown, true);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[ShadowVeil] cooldown buff failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-checks at most every 0.25 s, adding the ready effect when the cooldown has expired
        /// and the perk is active and removing it otherwise.
        /// </summary>
        private static void UpdateReadyIcon(Player player)
        {
            _localStateOwner = player;
            if (Time.time < _nextReadyCheck)
                return;
            _nextReadyCheck = Time.time + 0.25f;

            var seman = player.GetSEMan();
            if (seman is null)
                return;
            bool wantReady = Time.time >= _cooldownUntil && AssassinActive(player);
            bool haveReady = seman.HaveStatusEffect(ReadyHash);
            if (wantReady && !haveReady)
            {
                if (_readyTemplate == null)
                    _readyTemplate = ScriptableObject.CreateInstance<StatusEffect>();
                var ready = _readyTemplate;
                ready.name = ReadyEffect;
                ready.m_name = "Shadow Veil";
                ready.m_tooltip = "Ready: dodge to vanish into shadow.";
                ready.m_icon = UiStone.PerkIcon("perk_shadow_veil_128");
                ready.m_ttl = 0f;
                seman.AddStatusEffect(ready);
            }
            else if (!wantReady && haveReady)
            {
                seman.RemoveStatusEffect(ReadyHash, true);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateDodge")]
        [HarmonyPrefix]
        private static void Player_UpdateDodge_Prefix(Player __instance, float ___m_queuedDodgeTimer, out bool __state)
        {
            // Records whether a dodge was already queued for the local player before UpdateDodge
            // ran.
            __state = ReferenceEquals(__instance, Player.m_localPlayer) && ___m_queuedDodgeTimer > 0f;
        }

        [HarmonyPatch(typeof(Player), "UpdateDodge")]
        [HarmonyPostfix]
        private static void Player_UpdateDodge_Postfix(Player __instance, bool __state, float ___m_queuedDodgeTimer, bool ___m_dodgeInvincible)
        {
            try
            {
                // A dodge that was queued before the call, has a timer of zero now and is
                // invincible is taken as having started in this call, which is what triggers the
                // proc.
                if (__state && ___m_queuedDodgeTimer == 0f && ___m_dodgeInvincible)
                    TryProc(__instance);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[ShadowVeil] dodge hook failed: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
        [HarmonyPostfix]
        private static void BaseAI_CanSeeTarget_Postfix(Character target, ref bool __result)
        {
            // Only turns a true result into false; it never makes an unseen target visible.
            if (__result && IsVeiled(target))
                __result = false;
        }

        [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new[] { typeof(Transform), typeof(float), typeof(Character) })]
        [HarmonyPostfix]
        private static void BaseAI_CanHearTarget_Postfix(Character target, ref bool __result)
        {
            if (__result && IsVeiled(target))
                __result = false;
        }

        [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
        [HarmonyPostfix]
        private static void BaseAI_FindEnemy_Postfix(ref Character __result)
        {
            // A veiled player found as an enemy is discarded, so the AI keeps searching as if
            // nobody was there.
            if (__result != null && IsVeiled(__result))
                __result = null;
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        [HarmonyPrefix]
        private static void MonsterAI_UpdateTarget_Prefix(MonsterAI __instance, ref Character ___m_targetCreature)
        {
            // Clears a veiled target before UpdateTarget can act on it, and drops the alert along
            // with it.
            if (___m_targetCreature != null && IsVeiled(___m_targetCreature))
            {
                ___m_targetCreature = null;
                DropAlert(__instance);
            }
        }

        private static void DropAlert(BaseAI ai)
        {
            // Counts a dropped alert only when the AI was alerted and the reflected method exists.
            if (ai != null && ai.IsAlerted() && SetAlertedMethod != null)
            {
                SetAlertedMethod.Invoke(ai, new object[] { false });
                AggroDropped++;
            }
        }

        /// <summary>
        /// Calms an AI only when it is alerted, this client owns it, some player is veiled, its
        /// target (if it has one) is veiled, and the closest player within 60 m is veiled. A
        /// non-monster AI that still has a target is left alone.
        /// </summary>
        private static void CalmIfVeiled(BaseAI ai, ZNetView view)
        {
            if (ai == null || !ai.IsAlerted() || (ai.HaveTarget() && ai is not MonsterAI))
                return;
            if (view == null || !view.IsValid() || !view.IsOwner() || !AnyPlayerVeiled())
                return;

            var monster = ai as MonsterAI;
            var target = monster != null ? monster.GetTargetCreature() : null;
            if (target != null && !IsVeiled(target))
                return;

            Player nearest = Player.GetClosestPlayer(ai.transform.position, CalmRange);
            if (nearest != null && IsVeiled(nearest))
                DropAlert(ai);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Player_Update_Postfix(Player __instance)
        {
            try
            {
                if (!ReferenceEquals(__instance, Player.m_localPlayer))
                    return;
                UpdateReadyIcon(__instance);
                // The calm loop runs only while the local veil lasts, from Time.time in TryProc up
                // to _veilUntil.
                if (Time.time > _veilUntil)
                    return;
                Vector3 origin = __instance.transform.position;
                foreach (var ai in BaseAI.GetAllInstances())
                {
                    if (ai == null || !ai.IsAlerted() || (ai.transform.position - origin).sqrMagnitude > 3600f)
                        continue;
                    var view = ai.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid() || !view.IsOwner())
                        continue;
                    var monster = ai as MonsterAI;
                    Character target = monster != null ? monster.GetTargetCreature() : null;
                    // Creatures hunting someone other than the local player keep their target and
                    // their alert.
                    if (target != null && !ReferenceEquals(target, __instance))
                        continue;
                    if (target != null)
                        TargetField.SetValue(monster, null);
                    DropAlert(ai);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[ShadowVeil] calm loop failed: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
        [HarmonyPrefix]
        private static void BaseAI_UpdateAI_Prefix(BaseAI __instance, ZNetView ___m_nview)
        {
            try
            {
                // A MonsterAI is handled only by its own UpdateAI patch below, so it is not calmed
                // twice.
                if (__instance is MonsterAI)
                    return;
                CalmIfVeiled(__instance, ___m_nview);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[ShadowVeil] calm failed: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        private static void MonsterAI_UpdateAI_Prefix(MonsterAI __instance, ZNetView ___m_nview)
        {
            try
            {
                CalmIfVeiled(__instance, ___m_nview);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[ShadowVeil] calm failed: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "SetTarget")]
        [HarmonyPrefix]
        private static bool MonsterAI_SetTarget_Prefix(Character attacker)
        {
            // Returning false skips the original SetTarget, so a veiled attacker cannot become the
            // target. A null attacker is not veiled, so the original still runs for it.
            return !IsVeiled(attacker);
        }

        /// <summary>
        /// Priority 600 runs this before normal-priority prefixes and before ShockedDebuff's
        /// last-priority prefix.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        [HarmonyPriority(600)]
        private static void Character_Damage_Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit is null || __instance == null || __instance is Player ||
                    Time.time > _veilUntil)
                    return;
                var local = Player.m_localPlayer;
                if (local == null || !ReferenceEquals(hit.GetAttacker(), local))
                    return;
                // Ranged, bow, crossbow and magic hits during the veil get no backstab at all and
                // leave the one-shot bonus armed.
                if (hit.m_ranged ||
                    hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows ||
                    hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic)
                {
                    hit.m_backstabBonus = 1f;
                    return;
                }
                // Hits with no skill or the Blocking skill pass unchanged and do not spend the
                // bonus.
                if (hit.m_skill == Skills.SkillType.None || hit.m_skill == Skills.SkillType.Blocking)
                    return;

                // One backstab per veil: a second swing is ordinary melee.
                if (_bonusSpent)
                {
                    // After the strike, further hits on the struck target lose the game's backstab
                    // bonus, while hits on other targets keep theirs.
                    if (ReferenceEquals(__instance, _stealthTarget))
                        hit.m_backstabBonus = 1f;
                    return;
                }
                _bonusSpent = true;
                _stealthTarget = __instance;
                _stealthFrame = Time.frameCount;

                // With a weapon backstab of 3 and a share of 0.5, the bonus is 1.5 and applies.
                // With a backstab of 2, the bonus is exactly 1, so nothing is amplified, yet the
                // one-shot is still spent.
                float bonus = hit.m_backstabBonus * BonusShare;
                LastMultiplier = bonus;
                if (bonus <= 1f)
                {
                    hit.m_backstabBonus = 1f;
                    return;
                }
                StealthHits++;
                AssassinFx.StealthStrike(Fxh.Front(hit), Fxh.Dir(hit, local.transform.forward));

                var nview = __instance.GetComponent<ZNetView>();
                // When this client owns the target, the bonus goes through the game's own backstab
                // handling, with m_backstabTime pushed far into the past. Otherwise the backstab
                // is zeroed and the multiplier is folded straight into the damage.
                if (nview != null && nview.IsValid() && nview.IsOwner())
                {
                    hit.m_backstabBonus = bonus;
                    DropAlert(__instance.GetBaseAI());
                    BackstabTimeField?.SetValue(__instance, -99999f);
                }
                else
                {
                    hit.m_backstabBonus = 1f;
                    hit.ApplyModifier(bonus);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[ShadowVeil] stealth hit failed: " + ex.Message);
            }
        }

        public static string DebugState()
        {
            var player = Player.m_localPlayer;
            return "procs=" + Procs +
                " aggroDropped=" + AggroDropped +
                " stealthHits=" + StealthHits +
                " lastMult=" + LastMultiplier.ToString("0.##") +
                " veiled=" + IsVeiled(player) +
                " bonusSpent=" + _bonusSpent +
                " cooldownLeft=" + Mathf.Max(0f, _cooldownUntil - Time.time).ToString("0.0") +
                " assassin=" + (player != null && AssassinActive(player));
        }

        /// <summary>
        /// Lists every AI within 40 m of the local player, with its target, alert state, ownership
        /// and whether it can see the player.
        /// </summary>
        public static string DebugTargets()
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return "no player";
            var parts = new System.Text.StringBuilder();
            foreach (var creature in BaseAI.GetAllInstances())
            {
                if (creature == null || Vector3.Distance(creature.transform.position, player.transform.position) > 40f)
                    continue;
                var ai = creature as MonsterAI;
                var target = ai != null ? ai.GetTargetCreature() : null;
                parts.Append(creature.name)
                    .Append(" target=").Append(target != null ? target.name : "none")
                    .Append(" alerted=").Append(creature.IsAlerted())
                    .Append(" owner=").Append(creature.GetComponent<ZNetView>() != null && creature.GetComponent<ZNetView>().IsOwner())
                    .Append(" sees=").Append(creature.CanSeeTarget(player))
                    .Append("; ");
            }
            return parts.Length > 0 ? parts.ToString() : "no creatures near";
        }

        public static string DebugReset()
        {
            // Clears only the cooldown; an active veil and the spent flag are left unchanged.
            _cooldownUntil = 0f;
            return DebugState();
        }
    }
}
