// The Lancer perk levels by name.
namespace ValheimClassObelisk
{
    internal static class LancerPerks
    {
        internal const int BalancedGrip = 20;
    }
}
