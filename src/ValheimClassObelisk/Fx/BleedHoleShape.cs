// The `which` value a thrown weapon's stuck copy is built with (StuckProjectiles.Stick/Build).
namespace ValheimClassObelisk.Fx
{
    internal static class BleedHoleShape
    {
        // For a two-bladed knife pair `which` picks the blade to copy; any other weapon copies
        // every mesh and ignores it. 0 is the default of Stick, so a spear keeps that: the first
        // blade of a pair, and the spear-sized hole that a thrown weapon bleeds from.
        public const int Spear = 0;
    }
}
