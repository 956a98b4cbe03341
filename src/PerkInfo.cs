// One perk as the perk window shows it: its unlock level, name and (rewritable) description.
public class PerkInfo
{
    public int Level;
    public string Name;
    // PerkText rewrites this with the live values before each Build.
    public string Description { get; set; }

    public PerkInfo(int level, string name, string description)
    {
        Level = level;
        Name = name;
        Description = description;
    }
}
