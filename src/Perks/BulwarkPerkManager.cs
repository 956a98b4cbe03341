// The Bulwark's perks: list, level check and the Reverb charge.
using System.Collections.Generic;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk
{
    public static class BulwarkPerkManager
    {
        // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
        public static readonly List<PerkInfo> Perks = new List<PerkInfo>
        {
            new PerkInfo(10, "Shield Wall", "+8% block power and -8% block stamina cost."),
            new PerkInfo(20, "Shield Bearer", "Shields impose no movement speed penalties."),
            new PerkInfo(30, "Perfect Guard", "A timed block empowers the next hit with +20% stagger and refunds 8 stamina."),
            new PerkInfo(40, "Thorns", "Blocked hits return 20% of the blocked damage as pierce."),
            new PerkInfo(50, "Reverb!", "Blocking 200 damage charges a shockwave: 200 blunt damage in a 45 degree cone, 10 m ahead, x2.5 stagger, 10s cooldown."),
        };

        public static bool HasBulwarkPerk(Player player, int level)
        {
            return PerkHook.AtLevel(player, PlayerClass.Bulwark, level);
        }

        /// <summary>
        /// Arms Reverb: SE_ReverbCharged is seated first (held until the next block releases it),
        /// then the charged look, which watches for that effect.
        /// </summary>
        public static void ApplyReverbChargedEffect(Player player)
        {
            if (player == null)
                return;
            PerkStatus.Remove(player, "SE_ReverbBuildup");
            SE_Stats se = PerkStatus.Seat(player, "SE_ReverbCharged", "Reverb Charged", 0f);
            if (se != null)
                se.m_tooltip = "The next block releases the shockwave.";
            BulwarkFx.ReverbCharged(player);
        }
    }
}
