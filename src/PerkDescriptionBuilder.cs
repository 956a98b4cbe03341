// Builds the perk window text of a class for the viewer's level.
using System.Collections.Generic;
using System.Text;

public static class PerkDescriptionBuilder
{
    /// <summary>
    /// One line a perk: name and description once the class has reached its level, "???" before.
    /// Patched by name (PerkDescriptionRefreshPatch binds the perk list as __1).
    /// </summary>
    public static string Build(string className, List<PerkInfo> perks, int level)
    {
        StringBuilder text = new StringBuilder(Loc.T("Passive Perks by Level:"));
        if (perks == null)
            return text.ToString();
        foreach (PerkInfo perk in perks)
        {
            text.Append('\n');
            text.Append(level >= perk.Level
                ? Loc.F("<color=#E8B45A>• Lv{0} – {1}:</color> {2}", perk.Level, Loc.T(perk.Name), Loc.T(perk.Description))
                : Loc.F("<color=#E8B45A>• Lv{0}</color> – ???", perk.Level));
        }
        return text.ToString();
    }
}
