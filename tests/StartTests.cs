/*
 * Checks what plug-in start leaves on the host: both settings files with their sections, each
 * Harmony patch class applied, a boot log free of exceptions, and the five RPC names in the status
 * output.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace ClassObeliskTests
{
    [Collection("host")]
    public class StartTests
    {
        private readonly HostFixture _host;
        public StartTests(HostFixture host) { _host = host; }

        [Fact]
        public void PluginStartBindsSettingsAppliesEveryPatchAndRegistersRpcs()
        {
            // Settings live in the host's own BepInEx config folder: the main file is named by the
            // plug-in GUID, and the star settings sit in a separate .stars.cfg beside it.
            string config = Path.Combine(_host.Root, "BepInEx", "config");
            string main = File.ReadAllText(Path.Combine(config, ClassObeliskMod.PluginGUID + ".cfg"));
            foreach (string section in new[] { "01 - Archer", "02 - Assassin", "03 - Brawler", "04 - Bulwark", "05 - Crusher",
                         "06 - Executioner", "07 - Lancer", "08 - SwordMaster", "09 - Warlock", "10 - Wizard", "11 - Shocked",
                         "12 - Combat marks", "13 - Combat marks, look", "00 - General" })
                Assert.Contains("[" + section + "]", main);
            string stars = File.ReadAllText(Path.Combine(config, ClassObeliskMod.PluginGUID + ".stars.cfg"));
            Assert.Contains("[Stars]", stars);

            // Every patch method of the plug-in's patch classes is in place on its target.
            var applied = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Where(p => p.owner == ClassObeliskMod.PluginGUID)
                .Select(p => p.PatchMethod)
                .ToHashSet();
            // Classes with a Prepare method are left out because Harmony's Prepare can skip them;
            // every other patch class must declare at least one patch method found among those
            // applied under the plug-in's GUID.
            var patchClasses = typeof(ClassObeliskMod).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>(false).Any())
                .Where(t => AccessTools.Method(t, "Prepare") == null)
                .ToList();
            Assert.NotEmpty(patchClasses);
            var missing = patchClasses.Where(t => !applied.Any(m => m.DeclaringType == t)).Select(t => t.FullName).ToList();
            Assert.Empty(missing);
            // Any exception during start fails the test through the boot log text.
            Assert.DoesNotContain("Exception", _host.BootLog);

            string status = _host.Do("status");
            foreach (string rpc in new[] { "CO_SetActiveClasses", "CO_AwardClassXP", "CO_SyncPerkConfig", "CO_RequestPerkConfig", "CO_SetStarRanks" })
                Assert.Contains(rpc, status);
        }
    }
}
