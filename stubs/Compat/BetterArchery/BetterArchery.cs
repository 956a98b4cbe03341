// Stand-in for the other archery plug-in: only its plug-in class and the arrow-retrieval setting the class plug-in reads.
using BepInEx;
using BepInEx.Configuration;

namespace BetterArchery
{
    [BepInPlugin("modauthor.mods.betterarchery", "BetterArchery", "1.0.0")]
    public class BetterArchery : BaseUnityPlugin
    {
        public static ConfigEntry<bool> ConfigRetrievableArrowsEnabled;

        private void Awake()
        {
            ConfigRetrievableArrowsEnabled = Config.Bind("Arrows", "Retrievable Arrows", true, "Arrows that hit something can be picked up again.");
        }
    }
}
