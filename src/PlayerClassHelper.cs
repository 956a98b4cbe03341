using System;

/// <summary>
/// Maps the PlayerClass enum to the class names the class data holds ("Sword Master" with a space,
/// every other class by its enum name).
/// </summary>
public static class PlayerClassHelper
{
    /// <summary>
    /// The class a stored or sent name stands for, or null for an unknown name. Spaces and case are
    /// ignored, so "Sword Master", "SwordMaster" and "sword master" all give SwordMaster.
    /// </summary>
    public static PlayerClass? ParseFromInternalName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;
        string compact = name.Replace(" ", string.Empty);
        foreach (PlayerClass playerClass in Enum.GetValues(typeof(PlayerClass)))
        {
            if (string.Equals(playerClass.ToString(), compact, StringComparison.OrdinalIgnoreCase))
                return playerClass;
        }
        return null;
    }

    /// <summary>The name the class data, XP credit and star ids use for a class.</summary>
    public static string GetInternalName(PlayerClass playerClass)
    {
        return playerClass == PlayerClass.SwordMaster ? "Sword Master" : playerClass.ToString();
    }

    /// <summary>The internal name of a known class, or null when the name is no class.</summary>
    internal static string Canonical(string name)
    {
        PlayerClass? parsed = ParseFromInternalName(name);
        return parsed.HasValue ? GetInternalName(parsed.Value) : null;
    }
}
