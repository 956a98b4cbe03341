// The Wizard's perks: list, level check, Arcane Surge and the Archmage affinities and auras.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk
{
    /// <summary>
    /// The Wizard's perks. Each timed bonus lives in a status effect seated through PerkStatus, and
    /// the patches read it back with PerkStatus.Has. Archmage progress is the only state kept here,
    /// one tally array per player.
    /// </summary>
    public static class WizardPerkManager
    {
        // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
        public static readonly List<PerkInfo> Perks = new List<PerkInfo>
        {
            new PerkInfo(10, "Eitr Weave", "+7% elemental magic damage."),
            new PerkInfo(20, "Arcane Nourishment", "Eitr granted by food is increased by 15%."),
            new PerkInfo(30, "Arcane Surge", "Dealing elemental magic damage grants +25% Eitr regeneration for 6s. Additional elemental magic damage refreshes the duration."),
            new PerkInfo(40, "Arcane Efficiency", "Elemental magic eitr costs are 10% lower."),
            new PerkInfo(50, "Archmage", "Dealing elemental damage of one affinity triggers its matching aura for 20s."),
        };

        private const string Affinity = "SE_ElementalAffinity";
        /// <summary>
        /// The index order is shared by the tallies, the add array in AccumulateArchmageDamage,
        /// Threshold's cases and the aura switch (0 Fire, 1 Frost, 2 Lightning, 3 Poison), so a
        /// change here must be made in all of them.
        /// </summary>
        private static readonly string[] Elements = { "Fire", "Frost", "Lightning", "Poison" };
        // Each player's elemental damage toward the next aura, in Elements order.
        private static readonly Dictionary<Character, float[]> Archmage = new Dictionary<Character, float[]>();

        /// <summary>
        /// Drops the player's tally array so the dictionary does not keep a destroyed player as a
        /// key; the player's OnDestroy hook calls it.
        /// </summary>
        internal static void Forget(Player player)
        {
            Archmage.Remove(player);
        }

        public static bool HasWizardPerk(Player player, int level)
        {
            return PerkHook.AtLevel(player, PlayerClass.Wizard, level);
        }

        /// <summary>Elemental magic damage seats or refreshes SE_ArcaneSurge (eitr regeneration up); the Fx plays when it starts.</summary>
        public static void TriggerArcaneSurge(Player player)
        {
            if (player == null)
                return;
            // This is read before Seat because Seat restarts an existing effect, after which Has
            // would be true; it keeps the Fx to the first hit rather than every refresh.
            bool starting = !PerkStatus.Has(player, "SE_ArcaneSurge");
            float bonus = PerkConfig.Float("ARCANE_SURGE_REGEN_BONUS", 0.25f);
            SE_Stats se = PerkStatus.Seat(player, "SE_ArcaneSurge", "Arcane Surge", PerkConfig.Float("ARCANE_SURGE_DURATION", 6f));
            if (se == null)
                return;
            // Set on the effect Seat returns after the add, so a refresh rewrites the multiplier
            // too; at the default 0.25 this gives 1.25.
            se.m_eitrRegenMultiplier = 1f + bonus;
            se.m_tooltip = string.Format("+ {0}% Eitr regeneration", (bonus * 100f).ToString("0.#"));
            if (starting)
                WizardFx.ArcaneSurge(player);
        }

        /// <summary>
        /// Adds a hit's fire, frost, lightning and poison to the player's tallies; a tally that
        /// reaches its threshold starts its aura and begins again.
        /// </summary>
        public static void AccumulateArchmageDamage(Player player, HitData hit)
        {
            if (player == null || hit == null)
                return;
            if (!Archmage.TryGetValue(player, out float[] sums))
            {
                sums = new float[Elements.Length];
                Archmage[player] = sums;
            }
            // Must follow the Elements order; elements the hit lacks stay at zero and are skipped
            // below.
            float[] add = { hit.m_damage.m_fire, hit.m_damage.m_frost, hit.m_damage.m_lightning, hit.m_damage.m_poison };
            // Holds the index of the last element that gained damage without firing. An element
            // that fires resets it to -1, so a hit that fires an aura seats no affinity icon, even
            // if an earlier element in the loop only progressed.
            int shown = -1;
            for (int i = 0; i < Elements.Length; i++)
            {
                if (add[i] <= 0f)
                    continue;
                sums[i] += add[i];
                shown = i;
                // Example at the default frost threshold of 100: a tally of 70 plus a hit with 40
                // frost gives 110, which resets the tally to 0, clears the icon and seats Frost
                // Armor.
                if (sums[i] < Threshold(i))
                    continue;
                sums[i] = 0f;
                shown = -1;
                // The shared progress icon is taken down before the aura is seated, so the two do
                // not show together.
                PerkStatus.Remove(player, Affinity);
                switch (i)
                {
                    case 0: ApplyImmolationAura(player); break;
                    case 1: ApplyFrostArmor(player); break;
                    case 2: ApplyStormstride(player); break;
                    default: ApplyVerdantAura(player); break;
                }
            }
            if (shown < 0)
                return;
            // A single status name serves every element, so only one element's progress shows at a
            // time, and seating it again replaces the name and tooltip.
            SE_Stats se = PerkStatus.Seat(player, Affinity, string.Format("{0} Affinity", Elements[shown]), 0f);
            if (se != null)
                se.m_tooltip = string.Format("{0} / {1} {2} damage dealt", sums[shown].ToString("0"), Threshold(shown).ToString("0"), Elements[shown].ToLowerInvariant());
        }

        /// <summary>
        /// Defaults per index: fire 500, frost 100, lightning 200, and poison 100 for every index
        /// above 2. The values are read on each call, so config changes apply to the next hit.
        /// </summary>
        private static float Threshold(int element)
        {
            switch (element)
            {
                case 0: return PerkConfig.Float("ARCHMAGE_THRESHOLD", 500f);
                case 1: return PerkConfig.Float("ARCHMAGE_THRESHOLD_FROST", 100f);
                case 2: return PerkConfig.Float("ARCHMAGE_THRESHOLD_LIGHTNING", 200f);
                default: return PerkConfig.Float("ARCHMAGE_THRESHOLD_POISON", 100f);
            }
        }

        private static float AuraSeconds => PerkConfig.Float("ARCHMAGE_AURA_DURATION", 20f);

        // Each aura seats its status effect first: the rig ends when that effect is gone.
        public static void ApplyFrostArmor(Player player)
        {
            if (player == null)
                return;
            SE_Stats se = PerkStatus.Seat(player, "SE_FrostArmor", "Frost Armor", AuraSeconds);
            if (se != null)
                se.m_tooltip = string.Format("+{0}% Armor", (PerkConfig.Float("FROST_ARMOR_BONUS", 0.25f) * 100f).ToString("0.#"));
            WizardFx.Aura(player, "frost");
        }

        // Frost Armor: the armour of what the player wears and holds rises while the aura holds.
        [HarmonyPatch(typeof(Humanoid), "GetBodyArmor")]
        private static class FrostArmorPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                // The multiplier is applied only to a positive result and only for players
                // carrying SE_FrostArmor; 40 armour becomes 50 at the default 0.25.
                if (__instance is Player && __result > 0f && PerkStatus.Has(__instance, "SE_FrostArmor"))
                    __result *= 1f + PerkConfig.Float("FROST_ARMOR_BONUS", 0.25f);
            }
        }

        public static void ApplyImmolationAura(Player player)
        {
            if (player == null)
                return;
            SE_Stats se = PerkStatus.Seat(player, "SE_ImmolationAura", "Immolation Aura", AuraSeconds);
            if (se != null)
                se.m_tooltip = "Nearby enemies take fire damage";
            WizardFx.Aura(player, "immolation");
            // Immolation and Verdant both call For, which reuses the existing component, so one
            // ticker serves both auras.
            ArchmageAuraTicker.For(player);
        }

        public static void ApplyStormstride(Player player)
        {
            if (player == null)
                return;
            float speed = PerkConfig.Float("STORMSTRIDE_SPEED_BONUS", 0.2f);
            float jump = PerkConfig.Float("STORMSTRIDE_JUMP_BONUS", 0.2f);
            SE_Stats se = PerkStatus.Seat(player, "SE_Stormstride", "Storm Strider", AuraSeconds);
            if (se != null)
            {
                // The same fractions feed both the status fields and the tooltip; 0.2 shows as
                // "+20% movement speed".
                se.m_speedModifier = speed;
                se.m_jumpModifier = new Vector3(0f, jump, 0f);
                se.m_tooltip = string.Format("+{0}% movement speed and +{1}% jump height", (speed * 100f).ToString("0.#"), (jump * 100f).ToString("0.#"));
            }
            WizardFx.Aura(player, "storm");
        }

        public static void ApplyVerdantAura(Player player)
        {
            if (player == null)
                return;
            SE_Stats se = PerkStatus.Seat(player, "SE_VerdantAura", "Verdant Aura", AuraSeconds);
            if (se != null)
                se.m_tooltip = "Heals you and nearby allies over time";
            WizardFx.Aura(player, "verdant");
            ArchmageAuraTicker.For(player);
        }
    }

    /// <summary>
    /// Once a second while the player's Immolation or Verdant aura is up: burns enemies in range
    /// (fire, elemental magic) and heals the player and players in range. Removes itself when
    /// neither aura is left.
    /// </summary>
    internal sealed class ArchmageAuraTicker : MonoBehaviour
    {
        /// <summary>
        /// Sets the tick rate and also scales the Verdant heal per tick.
        /// </summary>
        private const float Interval = 1f;
        // The aura's own hit while it resolves: it counts toward no affinity.
        private static HitData _burning;
        private Player _player;
        private float _next;

        /// <summary>
        /// Only true during Burn's synchronous target.Damage call, because _burning is set just
        /// before it and cleared just after.
        /// </summary>
        internal static bool IsAuraHit(HitData hit)
        {
            return hit != null && ReferenceEquals(_burning, hit);
        }

        internal static void For(Player player)
        {
            ArchmageAuraTicker ticker = player.GetComponent<ArchmageAuraTicker>();
            if (ticker == null)
                ticker = player.gameObject.AddComponent<ArchmageAuraTicker>();
            // Set on every call, so a reused ticker follows the player passed in most recently.
            ticker._player = player;
        }

        private void Update()
        {
            // _next starts at 0, so a new ticker acts on its first Update.
            if (Time.time < _next)
                return;
            _next = Time.time + Interval;
            // Has returns false for a null player, so these reads are harmless before the null
            // check; a missing or dead player, or one with neither aura, removes the component.
            bool burning = PerkStatus.Has(_player, "SE_ImmolationAura");
            bool growing = PerkStatus.Has(_player, "SE_VerdantAura");
            if (_player == null || _player.IsDead() || (!burning && !growing))
            {
                // Removes only this component, never the player object it is attached to.
                Destroy(this);
                return;
            }
            if (burning)
                Burn();
            if (growing)
                Heal();
        }

        private void Burn()
        {
            float radius = PerkConfig.Float("IMMOLATION_AURA_RADIUS", 5f);
            Vector3 centre = _player.transform.position;
            foreach (Character target in Character.GetAllCharacters())
            {
                // Skips players, dead or tamed characters and any beyond the radius measured from
                // the player's position at this tick.
                if (target == null || target.IsPlayer() || target.IsDead() || target.IsTamed()
                    || Vector3.Distance(target.transform.position, centre) > radius)
                    continue;
                // A fresh hit is built for each target. The attacker id lets GetAttacker resolve
                // to the player, and the ElementalMagic skill marks it as elemental magic damage.
                HitData hit = new HitData();
                hit.m_attacker = _player.GetZDOID();
                hit.m_damage.m_fire = PerkConfig.Float("IMMOLATION_AURA_DAMAGE", 15f);
                hit.m_point = target.transform.position;
                hit.m_dir = (target.transform.position - centre).normalized;
                hit.m_skill = Skills.SkillType.ElementalMagic;
                _burning = hit;
                target.Damage(hit);
                _burning = null;
                WizardFx.Burn(target);
            }
            WizardFx.ImmolationPulse(_player, radius);
        }

        private void Heal()
        {
            float radius = PerkConfig.Float("VERDANT_AURA_RADIUS", 8f);
            // Per-second rate times Interval: at the defaults, 5 × 1 = 5 health each tick.
            float amount = PerkConfig.Float("VERDANT_AURA_HEAL_PER_SEC", 5f) * Interval;
            List<Character> healed = new List<Character>();
            foreach (Character friend in Character.GetAllCharacters())
            {
                if (friend == null || !friend.IsPlayer() || friend.IsDead()
                    || Vector3.Distance(friend.transform.position, _player.transform.position) > radius)
                    continue;
                // The caster always passes the range check at distance 0, so it is healed here too
                // but kept out of the list handed to VerdantPulse.
                friend.Heal(amount, true);
                if (friend != _player)
                    healed.Add(friend);
            }
            WizardFx.VerdantPulse(_player, healed);
        }
    }
}
