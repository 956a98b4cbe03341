// The naming rules behind surface kinds: which creature bodies and which objects are hard.
using System;

namespace ValheimClassObelisk.Marks
{
    internal static class SurfaceRules
    {
        // Creatures of bone or stone: nothing lodges in their bodies.
        private static readonly string[] HardCreatures = { "Skeleton", "Charred", "Golem" };

        // Words in an object's name that say what it is made of. Hard words are tested first,
        // so a wood-and-iron beam is hard.
        private static readonly string[] HardWords =
            { "stone", "rock", "boulder", "cliff", "marble", "grausten", "obsidian", "crystal", "iron", "metal", "copper", "bronze", "silver", "flametal" };
        private static readonly string[] SoftWords =
            { "wood", "tree", "log", "stump", "beech", "birch", "pine", "oak", "thatch", "hay", "dirt", "mud", "grass", "bush", "root" };

        /// <summary>
        /// True for a kept body of a creature made of bone or stone. Takes the body's name as
        /// "X_ragdoll" or "vwc_body:X" as well as the plain creature name.
        /// </summary>
        public static bool NameIsHard(string creatureName)
        {
            if (string.IsNullOrEmpty(creatureName)) return false;
            string kind = BloodKeep.KindOf(creatureName);
            foreach (string word in HardCreatures)
                if (kind.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>True when the name says stone or metal, false when it says wood or earth, null when it says neither.</summary>
        public static bool? NameIsHardThing(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (string word in HardWords)
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            foreach (string word in SoftWords)
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return null;
        }
    }
}
