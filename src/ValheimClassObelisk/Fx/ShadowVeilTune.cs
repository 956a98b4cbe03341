using UnityEngine;

namespace ValheimClassObelisk.Fx;

/// Live tuning for the Shadow Veil shells - the Cloak of Veil and the Veil
/// Mist - which want rather more nudging by eye than anything else here.
public static class ShadowVeilTune
{
    /// When set, the local player's own shells are drawn as others see them,
    /// by SeenByOthers, rather than as fully seen.
    public static bool PreviewAsOther;

    /// How seen the wearer is, for the shells. The local player counts as
    /// seen unless PreviewAsOther is set; everyone else reads SeenByOthers.
    public static float Seen(Character player)
    {
        // A null player never matches the local player, so it falls through to SeenByOthers.
        if (player != null && player == Player.m_localPlayer && !PreviewAsOther) return 1f;
        // Clamped here, so a tuning value nudged past 0 or 1 still gives a valid fraction. The
        // field itself keeps whatever was set.
        return Mathf.Clamp01(SeenByOthers);
    }

    // Opacity of the two Shadow Veil shells, for eyeballing. CoreOpacity is
    // the body shell; CloakOpacity is the cloak; MistOpacity is the Veil
    // Mist. Cloak and mist each have a full set of knobs - push, flare, hood,
    // billow, edge softness, tatter, tear and glow.
    public static float CoreOpacity = 0.82f;
    /// Softness of the body shell's edge; 0 holds the flat edge.
    public static float CoreEdgeSoft = 0.4f;
    /// <summary>
    /// These fields are public and unguarded, so each can be changed at run time. This file bounds
    /// none of them, apart from SeenByOthers inside Seen.
    /// </summary>
    public static float CloakOpacity = 0.94f;
    public static float CloakPush = 0.025f;
    public static float CloakFlare = 0.2f;
    public static float CloakHood = 0.035f;
    public static float CloakBillow = 0.045f;
    public static float CloakEdgeSoft = 0.5f;
    public static float CloakTatter = 0.5f;
    public static float CloakTatterDepth = 0.8f;
    public static float CloakTear = 0.12f;
    public static float CloakGlow = 0.6f;
    public static float MistOpacity = 0.45f;
    public static float MistPush = 0.07f;
    public static float MistFlare = 0.34f;
    public static float MistHood = 0.06f;
    public static float MistBillow = 0.09f;
    public static float MistEdgeSoft = 0.85f;
    public static float MistTatter = 0.85f;
    public static float MistTatterDepth = 0.9f;
    public static float MistTear = 0.5f;
    public static float MistGlow = 0.25f;
    public static float Shoulders = 0.8f;
    public static float Strips = 6f;
    public static float Stretch = 3f;
    public static float Flow = 0.3f;
    // BillowScale is the billow's scale across the garments; BillowSpeed how
    // fast it drifts.
    public static float BillowScale = 2.2f;
    public static float BillowSpeed = 0.9f;
    public static float DriftSeconds = 0.14f;
    public static float DriftMost = 0.55f;
    public static float DriftSmooth = 8f;
    public static float FadeIn = 0.25f;
    public static float FadeOut = 0.4f;
    // How seen the mantle reads to others; the local player reads 1 unless
    // previewing, so it only bites on other people's capes.
    public static float SeenByOthers = 0.3f;
    // Where the mask's eyes go: ±EyeSide across the face, EyeUp up,
    // EyeForward out; EyeSize their size.
    public static float HeadTilt = 22f;
    public static float EyeSide = 0.039f;
    public static float EyeUp = 0.12f;
    public static float EyeForward = 0.105f;
    public static float EyeSize = 0.05f;
}
