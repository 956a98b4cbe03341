// Remembers whether a character's latest attack is its weapon's secondary attack (Humanoid.StartAttack).
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace ValheimClassObelisk
{
    [HarmonyPatch]
    internal static class SecondaryAttack
    {
        private sealed class Kind
        {
            public bool Secondary;
        }

        private static readonly ConditionalWeakTable<Character, Kind> Latest = new ConditionalWeakTable<Character, Kind>();

        /// <summary>True when the character's latest attack was the secondary (heavy) one.</summary>
        internal static bool Was(Character who)
        {
            return who != null && Latest.TryGetValue(who, out Kind kind) && kind.Secondary;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPrefix]
        private static void Humanoid_StartAttack_Prefix(Humanoid __instance, bool secondaryAttack)
        {
            if (__instance != null)
                Latest.GetOrCreateValue(__instance).Secondary = secondaryAttack;
        }
    }
}
