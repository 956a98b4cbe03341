// Tells what kind of surface a projectile or thrown weapon struck: water, a body, soft ground or wood, or something hard.
using UnityEngine;

namespace ValheimClassObelisk.Marks
{
    internal static class Surfaces
    {
        /// <summary>
        /// Water first, then a creature or a kept body (a hard-named body is Hard), then the
        /// terrain (Soft), then the struck object by its name and its parents' names. Nothing
        /// struck at all is None.
        /// </summary>
        public static SurfaceKind Of(Collider collider, Vector3 point, Vector3 normal, bool water, Character character, KeptBody body)
        {
            if (water) return SurfaceKind.Water;
            if (character != null) return SurfaceKind.Body;
            if (body != null) return SurfaceRules.NameIsHard(body.CreatureName) ? SurfaceKind.Hard : SurfaceKind.Body;
            if (collider == null) return SurfaceKind.None;
            if (collider.GetComponentInParent<Heightmap>() != null) return SurfaceKind.Soft;
            for (Transform at = collider.transform; at != null; at = at.parent)
            {
                bool? hard = SurfaceRules.NameIsHardThing(at.name);
                if (hard.HasValue) return hard.Value ? SurfaceKind.Hard : SurfaceKind.Soft;
            }
            // Nothing in the names tells: like the ground, an arrow bites into it.
            return SurfaceKind.Soft;
        }
    }
}
