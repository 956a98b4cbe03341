// Seats, finds and removes the perks' own status effects on a character (the HUD icon and the timer the Fx watch).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk
{
    internal static class PerkStatus
    {
        private static readonly Dictionary<string, SE_Stats> Templates = new Dictionary<string, SE_Stats>();

        /// <summary>
        /// Adds the effect, or restarts the running one with the new time. The object name is the
        /// id the Fx and lookups hash; m_name is the display text. Returns the live effect.
        /// </summary>
        internal static SE_Stats Seat(Character who, string effectName, string display, float ttl)
        {
            SEMan status = who != null ? who.GetSEMan() : null;
            if (status == null)
                return null;
            SE_Stats live = status.GetStatusEffect(effectName.GetStableHashCode()) as SE_Stats;
            if (live == null)
            {
                if (!Templates.TryGetValue(effectName, out live) || live == null)
                {
                    live = ScriptableObject.CreateInstance<SE_Stats>();
                    live.name = effectName;
                    live.m_icon = PerkIcons.Get(effectName);
                    Templates[effectName] = live;
                }
            }
            live.m_name = display;
            live.m_ttl = ttl;
            status.AddStatusEffect(live, true, 0, 0f, -1);
            return status.GetStatusEffect(effectName.GetStableHashCode()) as SE_Stats;
        }

        internal static bool Has(Character who, string effectName)
        {
            SEMan status = who != null ? who.GetSEMan() : null;
            return status != null && status.HaveStatusEffect(effectName.GetStableHashCode());
        }

        internal static void Remove(Character who, string effectName)
        {
            SEMan status = who != null ? who.GetSEMan() : null;
            if (status != null)
                status.RemoveStatusEffect(effectName.GetStableHashCode(), true);
        }
    }
}
