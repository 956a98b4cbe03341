// The example host's verbs for the perks: block [perfect], dodge, jump, crouch on|off, sneak SECONDS,
// look PITCH, stamina, attack TARGET secondary and order SUMMON TARGET, each the player's input as the game reads it.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ClassObeliskHost
{
    public partial class HostSession
    {
        partial void AddPerksVerbs()
        {
            _verbs["block"] = Block;
            _verbs["dodge"] = args => Controls(dodge: true);
            _verbs["jump"] = args => Controls(jump: true);
            _verbs["crouch"] = args => Controls(crouch: args.Length == 0 || !args[0].Equals("off", StringComparison.OrdinalIgnoreCase));
            _verbs["look"] = Look;
            _verbs["stamina"] = args => StaminaText(Player.m_localPlayer);
            _verbs["hud"] = Hud;
            _verbs["attack"] = AttackVerb;
            _verbs["sneak"] = Sneak;
            _verbs["order"] = Order;
        }

        /// <summary>
        /// attack TARGET [secondary] [from METERS]: the player's attack (<see cref="AttackOnce"/>) from close by, or METERS
        /// away; prints the damage, the stamina (and eitr) the attack cost, how long the attack played at which animation speed,
        /// the draw and the reload.
        /// </summary>
        private string AttackVerb(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (args.Length == 0) return Swing(p);
            Character target = Find(args[0]);
            if (target == null || target.IsDead()) return "nothing alive named " + args[0];
            int from = Array.FindIndex(args, a => a.Equals("from", StringComparison.OrdinalIgnoreCase));
            return AttackOnce(p, target, args.Any(a => a.Equals("secondary", StringComparison.OrdinalIgnoreCase)),
                from > 0 ? float.Parse(args[from + 1], CultureInfo.InvariantCulture) : (float?)null, true);
        }

        /// <summary>sneak SECONDS: the player crouch-walks forward that long; prints the speed and the stamina it cost.</summary>
        private string Sneak(string[] args)
        {
            Player p = Player.m_localPlayer;
            float seconds = float.Parse(args[0], CultureInfo.InvariantCulture), stamina = p.GetStamina();
            p.SetControls(Vector3.forward, false, false, false, false, false, false, false, true, false, false);
            for (int i = 0; i < Mathf.RoundToInt(seconds / FrameSeconds); i++) EngineLoop.Step(FrameSeconds);
            float speed = HarmonyLib.Traverse.Create(p).Field<float>("m_currentSpeed").Value;
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            return "sneaked " + N(seconds) + " s at speed " + N(speed) + ": stamina " + N(stamina) + " -> " + N(p.GetStamina());
        }

        /// <summary>order SUMMON TARGET: the player's summon (or any creature) attacks the target once; prints the hit and the player's health.</summary>
        private string Order(string[] args)
        {
            Player p = Player.m_localPlayer;
            Character summon = Find(args[0]);
            if (summon == null || summon.IsDead()) return "nothing alive named " + args[0];
            float health = p.GetHealth();
            return Hit(summon, args.Skip(1).ToArray()) + "; " + Describe(p) + " health " + N(health) + " -> " + N(p.GetHealth());
        }

        /// <summary>attack (no target): the attack button, swung where the player looks; prints the lean the attack wrote (vwc_aim).</summary>
        private string Swing(Player p)
        {
            if (p.GetCurrentWeapon() is ItemDrop.ItemData weapon) WaitToAttack(p, weapon.m_shared.m_attack);
            int key = "vwc_aim".GetStableHashCode();
            ZDO zdo = p.GetComponent<ZNetView>().GetZDO();
            p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            float peak = 0f;
            for (int i = 0; i < 50; i++)
            {
                EngineLoop.Step(FrameSeconds);
                float aim = zdo.GetFloat(key, 0f);
                if (Mathf.Abs(aim) > Mathf.Abs(peak)) peak = aim;
            }
            return "swing looking " + N((float)Math.Asin(p.GetLookDir().y) * Mathf.Rad2Deg) + " degrees: vwc_aim peaked at " + N(peak) +
                   " degrees, now " + N(zdo.GetFloat(key, 0f));
        }

        /// <summary>hud [TARGET]: the status icons on the player's (or a creature's) HUD: effect, text, icon, time left.</summary>
        private string Hud(string[] args)
        {
            Character who = args.Length > 0 ? Find(args[0]) : Player.m_localPlayer;
            if (who == null) return "nothing named " + args[0];
            string icons = Effects(who, true);
            return "status icons of " + Describe(who) + (icons.Length == 0 ? ": none" : ":" + icons);
        }

        private static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        private static string StaminaText(Player p) => "stamina " + N(p.GetStamina()) + "/" + N(p.GetMaxStamina());

        /// <summary>One frame of input (crouch held as set), then half a second of play.</summary>
        private string Controls(bool dodge = false, bool jump = false, bool? crouch = null)
        {
            Player p = Player.m_localPlayer;
            bool crouching = crouch ?? p.IsCrouching();
            float stamina = p.GetStamina();
            p.SetControls(Vector3.zero, false, false, false, false, false, false, jump, crouching, false, false, dodge);
            bool dodged = false, invincible = false;
            float lowest = p.GetStamina();
            for (int i = 0; i < 25; i++)
            {
                EngineLoop.Step(FrameSeconds);
                lowest = Mathf.Min(lowest, p.GetStamina());
                dodged |= p.InDodge();
                invincible |= p.IsDodgeInvincible();
            }
            string what = dodge ? (dodged ? "dodged" + (invincible ? " (invincible)" : "") : "no dodge")
                : jump ? "jumped" : crouching ? "crouching, crouch speed " + N(p.m_crouchSpeed) : "standing";
            return what + "; stamina " + N(stamina) + " -> " + N(lowest) + (lowest < p.GetStamina() ? " (now " + N(p.GetStamina()) + ")" : "");
        }

        /// <summary>look PITCH: the player looks up (positive degrees) or down along its facing.</summary>
        private static string Look(string[] args)
        {
            Player p = Player.m_localPlayer;
            float pitch = float.Parse(args[0], CultureInfo.InvariantCulture);
            Vector3 flat = p.transform.forward;
            flat.y = 0f;
            p.SetLookDir(flat.normalized * Mathf.Cos(pitch * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(pitch * Mathf.Deg2Rad));
            return "looking " + N(pitch) + " degrees, look dir " + p.GetLookDir();
        }

        /// <summary>
        /// block [perfect] [CREATURE]: the player raises the held shield or weapon toward the creature
        /// (by default the nearest one) and it attacks: a half-second block, or with "perfect" the
        /// attack lands a frame after the block went up (a parry).
        /// </summary>
        private string Block(string[] args)
        {
            Player p = Player.m_localPlayer;
            bool perfect = args.Length > 0 && args[0].Equals("perfect", StringComparison.OrdinalIgnoreCase);
            string name = args.Skip(perfect ? 1 : 0).FirstOrDefault();
            EngineLoop.Step(FrameSeconds); // a creature spawned just now takes up its weapon on its first frame
            Character attacker = name != null ? Find(name) : Character.GetAllCharacters()
                .Where(c => c != p && !c.IsDead() && !(c is Player) && c is Humanoid h && h.GetCurrentWeapon() != null)
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();
            if (!(attacker is Humanoid humanoid) || attacker.IsDead() || humanoid.GetCurrentWeapon() == null) return "no armed creature to block";
            Vector3 towards = attacker.transform.position - p.transform.position;
            towards.y = 0f;
            if (towards.sqrMagnitude < 0.0001f || towards.magnitude > 1.5f)
            {
                towards = towards.sqrMagnitude < 0.0001f ? Vector3.forward : towards.normalized;
                attacker.transform.position = p.transform.position + towards.normalized * (attacker.GetRadius() + 0.6f);
            }
            p.transform.rotation = Quaternion.LookRotation(towards.normalized);
            attacker.transform.rotation = Quaternion.LookRotation(-towards.normalized);
            attacker.SetLookDir(p.GetCenterPoint() - attacker.GetCenterPoint());
            float health = p.GetHealth();
            p.SetControls(Vector3.zero, false, false, false, false, true, true, false, false, false, false);
            for (int i = 0; i < (perfect ? 1 : 25); i++) EngineLoop.Step(FrameSeconds);
            float stamina = p.GetStamina();
            bool started = humanoid.StartAttack(p, false);
            string after = ": health " + N(health) + " -> " + N(p.GetHealth()) + ", stamina " + N(stamina) + " -> " + N(p.GetStamina()) +
                           (attacker.IsStaggering() ? "; " + Describe(attacker) + " staggers" : "");
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            for (int i = 0; i < 25; i++) EngineLoop.Step(FrameSeconds);
            if (!started) return Describe(attacker) + "'s attack did not start";
            return Describe(p) + (perfect ? " parries " : " blocks ") + Describe(attacker) + "'s attack with " +
                   (p.GetCurrentBlocker()?.m_dropPrefab?.name ?? "bare hands") + after;
        }
    }
}
