// The example host's verbs for the combat marks: throw (the equipped weapon's thrown attack), hold
// (the use key held on a body or creature), walk (the player walks to a point or onto a body, picking
// up what lies in reach on the way), rain on|off, put
// (a rock or roof from the scene's prefabs), and marks (the kept bodies, standing arrows and
// thrown drops with the values the plug-in keeps on them).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ClassObeliskHost
{
    public partial class HostSession
    {
        partial void AddMarksVerbs()
        {
            _verbs["throw"] = Throw;
            _verbs["hold"] = Hold;
            _verbs["walk"] = Walk;
            _verbs["rain"] = args =>
            {
                bool on = args.Length == 0 || !args[0].Equals("off", StringComparison.OrdinalIgnoreCase);
                EnvMan.instance.m_currentEnv = new EnvSetup { m_name = on ? "Rain" : "Clear", m_isWet = on };
                return "weather " + EnvMan.instance.m_currentEnv.m_name;
            };
            _verbs["put"] = Put;
            _verbs["marks"] = Marks;
            _verbs["restart"] = Restart;
        }

        /// <summary>
        /// restart: the world's drops go as a session end takes them (their ZDOs stored, as a world save keeps them)
        /// and come back from those ZDOs as loading the world brings them; says whether each was dressed again.
        /// </summary>
        private string Restart(string[] args)
        {
            var stored = new System.Collections.Generic.List<ZDO>();
            foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>().Where(d => d.gameObject.activeInHierarchy))
            {
                ZDO zdo = drop.GetComponent<ZNetView>()?.GetZDO();
                ZNetScene.instance.Unload(drop.gameObject);
                if (zdo != null && zdo.Persistent) stored.Add(zdo);
            }
            EngineLoop.Step(FrameSeconds);
            var sb = new StringBuilder("the drops went with the session: " + stored.Count);
            foreach (ZDO zdo in stored)
            {
                GameObject go = ZNetScene.instance.CreateObject(zdo);
                if (go == null)
                {
                    sb.Append("\nno prefab for a stored drop (" + zdo.GetPrefab() + ")");
                    continue;
                }
                bool dressed = go.GetComponents<MonoBehaviour>().Any(c => c.GetType().Name == "ThrownItem");
                Rigidbody rb = go.GetComponent<Rigidbody>();
                sb.Append("\nre-created " + go.name + " @" + FxVec(go.transform.position) + (dressed ? " dressed" : " plain") +
                          (zdo.GetInt("vwc_stand") != 0 ? " standing" : " lying") + (rb != null && rb.isKinematic ? " kinematic" : "") +
                          (go.GetComponentsInChildren<Transform>().Any(t => t.name.Contains("thrown_glow")) ? " glowing" : ""));
            }
            return sb.ToString();
        }

        /// <summary>throw TARGET|ground: the player faces the target from 8 m (or the ground ahead) and throws the equipped weapon.</summary>
        private string Throw(string[] args)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            Attack attack = weapon?.m_shared.m_secondaryAttack;
            if (attack == null || attack.m_attackType != Attack.AttackType.Projectile) return "nothing to throw in hand";
            bool ground = args.Length == 0 || args[0].Equals("ground", StringComparison.OrdinalIgnoreCase);
            Character target = ground ? null : Find(args[0]);
            if (!ground && (target == null || target.IsDead())) return "nothing alive named " + args[0];
            Vector3 aim = AimFrom8m(player, target);
            WaitToAttack(player, attack);
            var before = FxEverything();
            if (!player.StartAttack(target, true)) return "the throw with " + weapon.m_dropPrefab?.name + " did not start";
            string made = FxMade(before);
            for (int i = 0; i < 60; i++)
            {
                EngineLoop.Step(FrameSeconds);
                made += FxMade(before);
            }
            return player.GetPlayerName() + " throws " + weapon.m_dropPrefab?.name + " at " + (ground ? "the ground at " + FxVec(aim) : Describe(target)) +
                   "; in hand: " + (player.GetCurrentWeapon()?.m_dropPrefab?.name ?? "nothing") + ", in the inventory: " + Count(weapon.m_dropPrefab?.name) + made;
        }

        private static int Count(string prefab) =>
            Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>hold NAME SECONDS: the use key pressed on the nearest body or creature of that name and held for SECONDS.</summary>
        private string Hold(string[] args)
        {
            Player player = Player.m_localPlayer;
            float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 1f;
            GameObject target = Named(args[0]);
            if (target == null) return "nothing named " + args[0];
            // A body is used through its grab (a limb's, or the sphere round it), a creature itself.
            Component grab = target.GetComponentsInChildren<MonoBehaviour>().FirstOrDefault(c => c is Interactable && c.enabled && c.GetType().Name.StartsWith("BodyGrab"));
            GameObject used = grab != null ? grab.gameObject : target;
            var items = player.GetInventory().GetAllItems().ToDictionary(i => i, i => i.m_stack);
            player.Interact(used, false, false);
            for (float t = 0f; t < seconds; t += FrameSeconds)
            {
                EngineLoop.Step(FrameSeconds);
                player.Interact(used, true, false);
            }
            EngineLoop.Step(FrameSeconds);
            string got = Got(items);
            return "held use on " + used.name + " for " + N(seconds) + " s; got " + (got.Length > 0 ? got : "nothing");
        }

        /// <summary>What came into the inventory since it held <paramref name="before"/> (item and stack), e.g. "2 DeerHide".</summary>
        private static string Got(System.Collections.Generic.Dictionary<ItemDrop.ItemData, int> before) =>
            string.Join(", ", Player.m_localPlayer.GetInventory().GetAllItems()
                .Where(i => !before.ContainsKey(i) || before[i] != i.m_stack)
                .GroupBy(i => i.m_dropPrefab?.name)
                .Select(g => g.Sum(i => i.m_stack - (before.TryGetValue(i, out int was) ? was : 0)) + " " + g.Key));

        /// <summary>The nearest kept body or creature (not the player) whose name starts with NAME, or the creature spawned as NAME.</summary>
        private GameObject Named(string name)
        {
            Player player = Player.m_localPlayer;
            return Object.FindObjectsOfType<MonoBehaviour>()
                .Where(c => (c is Character || c.GetType().Name == "KeptBody") && c.gameObject != player.gameObject &&
                            (c.name.StartsWith(name, StringComparison.OrdinalIgnoreCase) || _named.TryGetValue(name, out Character n) && n == c))
                .Select(c => c.gameObject)
                .OrderBy(go => Vector3.Distance(go.transform.position, player.transform.position)).FirstOrDefault();
        }

        /// <summary>walk X Z | walk NAME: the player walks there (or onto the nearest body or creature of that name) at walking pace, the host moving it as the physics would.</summary>
        private string Walk(string[] args)
        {
            Player player = Player.m_localPlayer;
            GameObject onto = args.Length == 1 ? Named(args[0]) : null;
            if (args.Length == 1 && onto == null) return "nothing named " + args[0];
            Vector3 to = onto != null ? onto.GetComponentsInChildren<Rigidbody>().Select(r => r.position).DefaultIfEmpty(onto.transform.position).First()
                : new Vector3(float.Parse(args[0], CultureInfo.InvariantCulture), 0f, float.Parse(args[1], CultureInfo.InvariantCulture));
            Rigidbody body = player.GetComponent<Rigidbody>();
            var items = player.GetInventory().GetAllItems().ToDictionary(i => i, i => i.m_stack);
            float highest = player.transform.position.y;
            int frames = 0;
            for (; frames < 5000; frames++)
            {
                Vector3 way = to - player.transform.position;
                way.y = 0f;
                if (way.magnitude < 0.1f) break;
                player.transform.rotation = Quaternion.LookRotation(way.normalized);
                player.SetControls(way.normalized, false, false, false, false, false, false, false, false, false, false);
                EngineLoop.Step(FrameSeconds);
                Vector3 velocity = body != null ? body.linearVelocity : Vector3.zero;
                Vector3 at = player.transform.position + velocity * FrameSeconds;
                // Gravity brings the player back to the ground, and takes a rise out of its speed.
                at.y = Mathf.Max(0f, at.y - (velocity.y > 0f ? 0f : 2f * FrameSeconds));
                if (body != null && velocity.y > 0f) body.linearVelocity = velocity - Vector3.up * Mathf.Min(velocity.y, 9.81f * FrameSeconds);
                player.transform.position = at;
                highest = Mathf.Max(highest, at.y);
            }
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            EngineLoop.Step(FrameSeconds);
            string got = Got(items);
            return "walked to " + FxVec(player.transform.position) + " in " + N(frames * FrameSeconds) + " s, highest " + N(highest) + " m" +
                   (got.Length > 0 ? "; picked up " + got : "");
        }

        /// <summary>put PREFAB [X Z]: a scene prefab (a rock, a roof) at the point, by default where "shoot ground" aims.</summary>
        private string Put(string[] args)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(args[0]);
            if (prefab == null) return "no prefab " + args[0];
            Player player = Player.m_localPlayer;
            Vector3 at = args.Length > 2
                ? new Vector3(float.Parse(args[1], CultureInfo.InvariantCulture), 0f, float.Parse(args[2], CultureInfo.InvariantCulture))
                : player.transform.position + player.transform.forward * 6f;
            at.y = 0f;
            ZNetScene.instance.Spawn(prefab, at, Quaternion.identity);
            return "put " + args[0] + " at " + FxVec(at);
        }

        /// <summary>marks: the kept bodies (rest, loot, arrows, lodged weapons), standing arrows and thrown drops, as their ZDOs hold them.</summary>
        private string Marks(string[] args)
        {
            var sb = new StringBuilder();
            foreach (MonoBehaviour kept in Object.FindObjectsOfType<MonoBehaviour>().Where(c => c.GetType().Name == "KeptBody"))
            {
                ZDO zdo = kept.GetComponent<ZNetView>().GetZDO();
                object resting = kept.GetType().GetProperty("Resting").GetValue(kept);
                // A limp body: its jointed parts (capsules with the radius fitted to the skin), or its puddle or mound.
                MonoBehaviour limp = kept.GetComponents<MonoBehaviour>().FirstOrDefault(c => c.GetType().Name == "LimpBody");
                bool Flag(string name) => (bool)limp.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(limp);
                string shape = limp == null ? "" : Flag("Ooze") ? ", a puddle" : Flag("Ecto") ? ", a mound" :
                    ", " + kept.GetComponentsInChildren<Rigidbody>().Length + " parts, " + kept.GetComponentsInChildren<CharacterJoint>().Length + " joints (" +
                    string.Join(" ", kept.GetComponentsInChildren<CapsuleCollider>().Where(c => c.GetComponent<Rigidbody>() != null).Select(c => c.name + " r" + N(c.radius))) + ")";
                sb.AppendLine("body " + kept.name + " of " + zdo.GetString("vwc_body_name", "?") + " @" + FxVec(kept.transform.position) +
                              " resting " + resting + ", drops " + zdo.GetInt(ZDOVars.s_drops) + ", arrows \"" + zdo.GetString("vwc_arrows", "") + "\"" + shape);
            }
            // Living creatures that carry arrows or lodged weapons on their ZDO.
            foreach (Character creature in Character.GetAllCharacters().Where(c => !(c is Player) && !c.IsDead()))
            {
                ZDO zdo = creature.GetComponent<ZNetView>()?.GetZDO();
                string arrows = zdo?.GetString("vwc_arrows", "") ?? "";
                if (zdo == null || arrows.Length == 0 && zdo.GetInt("vwc_lodged_rev") == 0) continue;
                sb.AppendLine("creature " + (_named.FirstOrDefault(n => n.Value == creature).Key ?? creature.name) + " @" + FxVec(creature.transform.position) +
                              " arrows \"" + arrows + "\", lodged revision " + zdo.GetInt("vwc_lodged_rev"));
            }
            int fired = 0;
            foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>().Where(d => d.gameObject.activeInHierarchy))
            {
                ZDO zdo = drop.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null) continue;
                bool arrow = zdo.GetBool("vwc_arrow"), stands = zdo.GetInt("vwc_stand") != 0;
                long thrower = zdo.GetLong("vwc_thrower");
                if (!arrow && !stands && thrower == 0) continue;
                if (arrow) fired++;
                Rigidbody rb = drop.GetComponent<Rigidbody>();
                sb.AppendLine((arrow ? "arrow " : "thrown ") + drop.name + " @" + FxVec(drop.transform.position) + (stands ? " standing" : " lying") +
                              (thrower != 0 ? " thrower " + thrower : "") + (drop.GetComponentsInChildren<Transform>().Any(t => t.name.Contains("thrown_glow")) ? " glowing" : "") +
                              (rb != null && rb.linearVelocity.sqrMagnitude > 0f ? " sliding " + FxVec(rb.linearVelocity) + " m/s" : ""));
            }
            if (fired > 0) sb.AppendLine("fired arrows in the world: " + fired);
            return sb.Length == 0 ? "no marks" : sb.ToString().TrimEnd();
        }
    }
}
