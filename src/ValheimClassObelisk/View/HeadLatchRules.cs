using System;
using ValheimClassObelisk.Compat;

namespace ValheimClassObelisk.View;

internal static class HeadLatchRules
{
    /// Turning releases. Within the landing settle time only a known good reading
    /// over a settled pose is lent; anything else is released. After that, the
    /// reading is left held.
    public static HeadLatchAction Decide(
        bool turning, float secondsSinceAirborne, float landSettle,
        bool goodKnown, bool poseSettled)
    {
        // Turning is checked first, so it releases even long after landing.
        if (turning) return HeadLatchAction.Release;
        // For example, with landSettle 0.3, at 0.1 s after landing only a good reading over a
        // settled pose is lent. From 0.3 s on, the reading is held.
        if (secondsSinceAirborne >= landSettle) return HeadLatchAction.Leave;
        // Landing: lend the settled reading only while that settled pose holds;
        // anything rougher is forgotten rather than flickered over.
        return goodKnown && poseSettled ? HeadLatchAction.Lend : HeadLatchAction.Release;
    }

    /// The forward lead toward the aim: the turn made in the given seconds at the
    /// given speed, capped by the distance to the aim and by the neck's travel, with
    /// the aim's sign.
    public static float Lead(float toAim, float seconds, float speed, float neck)
    {
        // With no time or no speed there is no lead.
        if (seconds <= 0f || speed <= 0f) return 0f;
        // For example, toAim -30, 0.2 s at speed 90, neck 20: min(30, 18, 20) = 18, returned as
        // -18.
        float magnitude = Math.Min(Math.Min(Math.Abs(toAim), speed * seconds), neck);
        return toAim < 0f ? -magnitude : magnitude;
    }

    /// Only a reading that is left held may be remembered.
    public static bool MayRemember(HeadLatchAction action) => action == HeadLatchAction.Leave;
}
