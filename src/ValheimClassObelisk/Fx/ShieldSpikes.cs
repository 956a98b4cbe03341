// The Thorns proc: bronze spikes thrust out of the held shield toward the attacker and draw back.
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal static class ShieldSpikes
    {
        private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");

        private const float Life = 0.35f;

        /// <summary>Where the last Play put its spikes, for the effects debug.</summary>
        public static string LastPlacement = "never played";

        /// <summary>
        /// The spikes come out of the shield's middle (its drawn bounds, else the item itself),
        /// pointing along facing flattened to the ground. Without a shield they come from the
        /// chest, half a metre ahead.
        /// </summary>
        public static void Play(Player player, Vector3 facing)
        {
            if (player == null)
            {
                LastPlacement = "no player";
                return;
            }
            facing.y = 0f;
            facing = facing.sqrMagnitude > 1e-4f ? facing.normalized : player.transform.forward;

            VisEquipment visual = player.GetComponent<VisEquipment>();
            GameObject shield = visual != null && LeftItem != null ? LeftItem.GetValue(visual) as GameObject : null;
            Transform follow = shield != null ? shield.transform : player.transform;
            Vector3 at;
            string where;
            Renderer drawn = shield != null ? shield.GetComponentInChildren<Renderer>() : null;
            if (drawn != null)
            {
                at = drawn.bounds.center;
                where = "on shield " + shield.name;
            }
            else if (shield != null)
            {
                at = shield.transform.position;
                where = "on shield item " + shield.name;
            }
            else
            {
                at = Fxh.Chest(player) + facing * 0.5f;
                where = "no shield, before the chest";
            }
            // Out a little from the face, so the spikes start on the shield rather than inside it.
            at += facing * 0.05f;

            GameObject root = Fx.Root("shield_spikes", at, Life + 0.2f, follow);
            if (root == null)
            {
                LastPlacement = where + ": not shown (effects off or over budget)";
                return;
            }
            root.transform.rotation = Quaternion.LookRotation(facing);
            // Short, fast streaks that stop dead: a thrust out and a fade back.
            Fx.Layer(root, new FxSpec
            {
                Name = "spikes", Texture = "fx_shard", Burst = 7, World = false,
                LifeMin = Life * 0.8f, LifeMax = Life,
                SpeedMin = 2.2f, SpeedMax = 2.8f, Drag = 8f,
                SizeMin = 0.05f, SizeMax = 0.08f,
                ColorA = Pal.Bronze, ColorB = Pal.Gold,
                Shape = FxShape.ConeForward, ConeAngle = 35f, ShapeRadius = 0.18f,
                Render = ParticleSystemRenderMode.Stretch, LengthScale = 3f, VelocityScale = 0.04f,
                OverLife = Fx.FadeInOut(0.03f, 0.6f), SizeOverLife = Fx.PopShrink(),
                Intensity = 1.3f, MaxScreenSize = 3f,
            });
            LastPlacement = where + " at " + at.ToString("F2") + " toward " + facing.ToString("F2");
        }
    }
}
