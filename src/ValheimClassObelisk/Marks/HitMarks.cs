using System;
using HarmonyLib;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk.Marks;

/// <summary>
/// A slashing or piercing hit on a living creature that is not immune to it leaves a wound where it
/// landed, unless the creature blocked it. Gated by <see cref="MarksConfig"/>.
/// </summary>
[HarmonyPatch]
internal static class HitMarks
{
    /// <summary>Set after the first failure, so the warning is logged once.</summary>
    private static bool _failed;

    /// <summary>
    /// A postfix, so it runs after Damage and draws only from the hit data.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyPostfix]
    private static void Character_Damage_Postfix(Character __instance, HitData hit)
    {
        // Players never get wounds, and both settings must be on.
        if (__instance == null || hit == null || __instance is Player || !MarksConfig.HitWounds || !MarksConfig.ShowWounds)
        {
            return;
        }

        try
        {
            if (__instance.IsDead())
            {
                return;
            }
            if (!HitMarks.Kind(__instance, hit, out float hole, out Vector3 point))
            {
                return;
            }

            // Zero means the hit gave no direction, so no wound is drawn.
            Vector3 direction = Fxh.Dir(hit, Vector3.zero);
            if (direction == Vector3.zero || HitMarks.Blocked(__instance, hit, direction))
            {
                return;
            }

            StatusVisuals.HitWound(__instance, point, direction, hole);
        }
        catch (Exception error)
        {
            // Logged once. Later failures stay silent.
            if (!_failed)
            {
                _failed = true;
                Jotunn.Logger.LogWarning("[Marks] a hit left no wound: " + error.Message);
            }
        }
    }

    /// <summary>A blockable hit the target is blocking, coming from in front of it, leaves no wound.</summary>
    private static bool Blocked(Character target, HitData hit, Vector3 direction)
    {
        // Counts as from the front unless the hit travels within 60° of where the target faces
        // (cos 60° = 0.5).
        return hit.m_blockable && target.IsBlocking() &&
               Vector3.Dot(direction, target.transform.forward) <= 0.5f;
    }

    private static bool Kind(Character target, HitData hit, out float hole, out Vector3 point)
    {
        hole = 0.0f;
        point = hit.m_point;
        HitData.DamageModifiers modifiers = target.GetDamageModifiers(null);

        // Slash wins over pierce where a hit carries both; a thrown knife counts as pierce.
        bool thrown = hit.m_ranged && hit.m_skill == Skills.SkillType.Knives;
        if (!thrown && hit.m_damage.m_slash > 0.0f)
        {
            point = Fxh.Front(hit);
            // An immune slash gives no wound even if the hit also pierces. Slash keeps a hole of
            // 0.
            return HitMarks.Hurts(modifiers.GetModifier(HitData.DamageType.Slash));
        }

        if ((thrown || hit.m_damage.m_pierce > 0.0f) && HitMarks.Hurts(modifiers.GetModifier(HitData.DamageType.Pierce)))
        {
            bool arrow = hit.m_skill == Skills.SkillType.Bows ||
                         hit.m_skill == Skills.SkillType.Crossbows;
            // Bows and crossbows use the arrow hole, thrown knives the knife hole, anything else
            // the spear hole.
            hole = arrow ? BodyFxTune.BleedHoleArrow : thrown ? BodyFxTune.BleedHoleKnife : BodyFxTune.BleedHoleSpear;
            return true;
        }

        return false;
    }

    private static bool Hurts(HitData.DamageModifier modifier) =>
        modifier != HitData.DamageModifier.Immune && modifier != HitData.DamageModifier.Ignore;
}
