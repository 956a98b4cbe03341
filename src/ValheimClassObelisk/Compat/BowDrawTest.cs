using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk.Compat;

/// Holds the local player's attack for a set time, with an optional jump and backward
/// walk, so a bow's draw and shot can be seen and timed.
[HarmonyPatch]
internal static class BowDrawTest
{
    private static bool _active;
    private static float _start;
    private static float _hold;
    private static float _jumpAt;
    private static float _back;

    public static void Start(float hold, float jumpAt, float backSeconds)
    {
        _start = Time.time;
        // The draw lasts 0.1 to 10 seconds. The test ends half a second after it, which leaves
        // time for the shot.
        _hold = Mathf.Clamp(hold, 0.1f, 10f);
        _jumpAt = jumpAt;
        _back = Mathf.Max(0f, backSeconds);
        _active = true;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    [HarmonyPrefix]
    private static void Player_SetControls_Prefix(Player __instance,
        ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool jump)
    {
        if (!_active || __instance != Player.m_localPlayer) return;
        float t = Time.time - _start;
        // Opening the inventory or the menu ends the test at once.
        if (t > _hold + 0.5f || InventoryGui.IsVisible() || Menu.IsVisible())
        { _active = false; return; }

        bool draw = t <= _hold;
        // OR-ed so the player's own input still passes through.
        attack = attack || draw;
        attackHold = attackHold || draw;
        // One 0.1 s window from jumpAt; a negative jumpAt means no jump.
        if (_jumpAt >= 0f && t >= _jumpAt && t < _jumpAt + 0.1f) jump = true;
        if (t < _back) movedir = new Vector3(0f, 0f, -1f); // walk backward
    }
}
