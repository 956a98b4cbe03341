// The example host's verbs for the effects: shoot (bow or crossbow), cast (a staff, optionally paid
// in health), burn / poison / frost / spirit / shock (a hit carrying that element), and peer send
// (an effect message another peer drew, arriving here). Each prints the objects the action made and
// the effect messages this machine sent, field by field.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ClassObeliskHost
{
    public partial class HostSession
    {
        private const string FxRpc = "VWC_ClassFx";
        private static readonly Type FxIds = typeof(ClassObeliskMod).Assembly.GetType("ValheimClassObelisk.Fx.FxId");
        /// <summary>The plug-in's effect message: its fields in the order FxNet sends and reads them (the id a byte, the list a count and its ids).</summary>
        private static readonly FieldInfo[] FxFieldOrder = FxIds.Assembly.GetType("ValheimClassObelisk.Fx.FxMsg").GetFields();

        partial void AddEffectsVerbs()
        {
            _verbs["shoot"] = args => FxFire(args, "shoot");
            _verbs["cast"] = args => FxFire(args, "cast");
            foreach (string element in new[] { "burn", "poison", "frost", "spirit", "shock" })
            {
                string name = element;
                _verbs[name] = args => FxElementHit(name, args);
            }
            // "peer send" is added to the peer verb; the rest stays as it was.
            Func<string[], string> peer = _verbs["peer"];
            _verbs["peer"] = args => args.Length > 0 && args[0].Equals("send", StringComparison.OrdinalIgnoreCase) ? FxPeerSend(args) : peer(args);
        }

        private static string FxVec(Vector3 v) => "(" + N(v.x) + ", " + N(v.y) + ", " + N(v.z) + ")";

        /// <summary>The player faces the target from 8 m, or with no target looks at the ground 6 m ahead; returns the point aimed at.</summary>
        private static Vector3 AimFrom8m(Player player, Character target)
        {
            Vector3 aim = player.transform.position + player.transform.forward * 6f;
            if (target != null)
            {
                Vector3 away = player.transform.position - target.transform.position;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = Vector3.back;
                player.transform.position = target.transform.position + away.normalized * 8f;
                player.transform.rotation = Quaternion.LookRotation(-away.normalized);
                aim = target.GetCenterPoint();
            }
            player.SetLookDir(aim - player.GetEyePoint());
            return aim;
        }

        /// <summary>
        /// shoot TARGET|ground, cast TARGET|ground [health COST]: the player stands 8 m from the target
        /// (or looks at the ground 6 m ahead) and attacks with the equipped bow, crossbow or staff;
        /// the projectile flies through the game's projectile path until it lands.
        /// </summary>
        private string FxFire(string[] args, string how)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            Attack attack = weapon?.m_shared.m_attack;
            if (attack == null || attack.m_attackType != Attack.AttackType.Projectile) return "no bow, crossbow or staff in hand";
            bool ground = args.Length == 0 || args[0].Equals("ground", StringComparison.OrdinalIgnoreCase);
            Character target = ground ? null : Find(args[0]);
            if (!ground && (target == null || target.IsDead())) return "nothing alive named " + args[0];
            float cost = args.Length > 2 && args[1].Equals("health", StringComparison.OrdinalIgnoreCase)
                ? float.Parse(args[2], CultureInfo.InvariantCulture) : 0f;

            Vector3 aim = AimFrom8m(player, target);
            WaitToAttack(player, attack);

            int mark = ZRoutedRpc.instance.m_sent.Count;
            HashSet<GameObject> before = FxEverything();
            float health = target != null ? target.GetHealth() : 0f, own = player.GetHealth();
            float costBefore = attack.m_attackHealth;
            attack.m_attackHealth = cost;
            bool started;
            try { started = player.StartAttack(target, false); }
            finally { attack.m_attackHealth = costBefore; }
            if (!started) return "the " + how + " with " + weapon.m_dropPrefab?.name + " did not start";
            // Looked at frame by frame, so what lives only a moment (the flight, the shatter) is seen.
            string made = FxMade(before);
            for (int i = 0; i < 60; i++)
            {
                EngineLoop.Step(FrameSeconds);
                made += FxMade(before);
            }

            var sb = new StringBuilder(player.GetPlayerName() + " " + (how == "cast" ? "casts" : "shoots") + " " + weapon.m_dropPrefab?.name +
                                       " at " + (ground ? "the ground at " + FxVec(aim) : Describe(target) + " from 8 m"));
            if (cost > 0f) sb.Append("; the cast cost " + N(cost) + " health (" + N(own) + " -> " + N(player.GetHealth()) + ")");
            if (target != null)
                sb.Append("; " + Describe(target) + " health " + N(health) + " -> " + N(target.GetHealth()) + "; stuck in it: " +
                          target.GetComponentsInChildren<Transform>(true).Count(t => t.name == "ClassFx_stuck"));
            return sb + made + FxSends(mark);
        }

        /// <summary>
        /// burn|poison|frost|spirit TARGET DPS: a hit carrying that element, as much of it as the
        /// game's status spreads over its 5 s at DPS a second. shock TARGET DPS: a hit of DPS
        /// lightning and the game's Lightning status.
        /// </summary>
        private string FxElementHit(string element, string[] args)
        {
            Character target = args.Length > 1 ? Find(args[0]) : null;
            if (target == null || target.IsDead()) return "nothing alive named " + (args.Length > 0 ? args[0] : "?");
            float dps = float.Parse(args[1], CultureInfo.InvariantCulture);
            var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = Vector3.forward };
            float total = dps * 5f;
            switch (element)
            {
                case "burn": hit.m_damage.m_fire = total; break;
                case "poison": hit.m_damage.m_poison = total; break;
                case "frost": hit.m_damage.m_frost = total; break;
                case "spirit": hit.m_damage.m_spirit = total; break;
                default: hit.m_damage.m_lightning = total = dps; break;
            }
            int mark = ZRoutedRpc.instance.m_sent.Count;
            HashSet<GameObject> before = FxEverything();
            float health = target.GetHealth();
            target.Damage(hit);
            if (element == "shock") target.GetSEMan().AddStatusEffect(SEMan.s_statusEffectLightning, true);
            EngineLoop.Step(FrameSeconds);
            var sb = new StringBuilder(Describe(target) + " takes a hit carrying " + N(total) + " " + element + " (health " + N(health) + " -> " +
                                       N(target.GetHealth()) + ")");
            foreach (StatusEffect se in target.GetSEMan().GetStatusEffects())
                sb.Append("; status " + se.name + " " + N(se.GetRemaningTime()) + " s left, start effects: " +
                          string.Join(", ", se.m_startEffects.m_effectPrefabs.Select(e => e.m_prefab.name)));
            return sb + FxMade(before) + FxSends(mark);
        }

        /// <summary>
        /// peer send NAME ID [A=x,y,z] [B=x,y,z] [Z1=WHO] [Z2=WHO] [F1=n] [F2=n] [I1=n] [I2=n] [Flag=1] [Many=WHO,WHO]:
        /// the effect message that peer's game drew and sent (VWC_ClassFx), arriving here. Z1 is the
        /// peer's player and A a point 1 m above it unless given.
        /// </summary>
        private string FxPeerSend(string[] args)
        {
            if (args.Length < 3 || !_peers.TryGetValue(args[1], out ZNetPeer peer)) return "peer send NAME ID [FIELD=VALUE ...]";
            Player sender = Player.GetAllPlayers().First(p => p.GetPlayerName() == args[1] && p != Player.m_localPlayer);
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in args.Skip(3))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                fields[kv[0]] = kv.Length > 1 ? kv[1] : "1";
            }
            string Get(string key, string fallback) => fields.TryGetValue(key, out string v) ? v : fallback;
            Vector3 Vec(string key, Vector3 fallback)
            {
                if (!fields.TryGetValue(key, out string v)) return fallback;
                if (Find(v) is Character c) return c.GetCenterPoint();
                float[] n = v.Trim('(', ')').Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(n[0], n[1], n[2]);
            }
            ZDOID Id(string key, Character fallback)
            {
                Character c = fields.TryGetValue(key, out string who) ? Find(who) : fallback;
                return c != null ? c.GetZDOID() : ZDOID.None;
            }
            var pkg = new ZPackage();
            foreach (FieldInfo field in FxFieldOrder)
            {
                string key = field.Name;
                if (field.FieldType == FxIds) pkg.Write(Convert.ToByte(Enum.Parse(FxIds, args[2], true)));
                else if (field.FieldType == typeof(Vector3)) pkg.Write(Vec(key, key == "A" ? sender.transform.position + Vector3.up : Vector3.zero));
                else if (field.FieldType == typeof(ZDOID)) pkg.Write(Id(key, key == "Z1" ? sender : null));
                else if (field.FieldType == typeof(bool)) pkg.Write(Get(key, "0") == "1" || Get(key, "").Equals("true", StringComparison.OrdinalIgnoreCase));
                else if (field.FieldType != typeof(List<ZDOID>)) pkg.WriteObject(Convert.ChangeType(Get(key, "0"), field.FieldType, CultureInfo.InvariantCulture));
                else
                {
                    string[] many = Get(key, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    pkg.Write(many.Length);
                    foreach (string who in many) pkg.Write(Find(who)?.GetZDOID() ?? ZDOID.None);
                }
            }

            int mark = ZRoutedRpc.instance.m_sent.Count;
            HashSet<GameObject> before = FxEverything();
            string fieldsText = FxFields(new ZPackage(pkg.GetArray()));
            bool delivered = ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, FxRpc, new ZPackage(pkg.GetArray()));
            EngineLoop.Step(FrameSeconds);
            return (delivered ? FxRpc + " from " + args[1] + ": " + fieldsText : "no handler for " + FxRpc) + FxMade(before) + FxSends(mark);
        }

        /// <summary>The fields of an effect message, in the order they travel.</summary>
        private string FxFields(ZPackage pkg)
        {
            pkg.SetPos(0);
            var sb = new StringBuilder();
            foreach (FieldInfo field in FxFieldOrder)
            {
                if (field.FieldType == FxIds) sb.Append(Enum.GetName(FxIds, pkg.ReadByte()));
                else if (field.FieldType != typeof(List<ZDOID>))
                {
                    object v = pkg.ReadObject(field.FieldType);
                    sb.Append(" " + field.Name + "=" + (v is Vector3 vec ? FxVec(vec) : v is ZDOID id ? FxWho(id) : v is float f ? N(f) : v));
                }
                else if (pkg.ReadInt() is int count && count > 0)
                    sb.Append(" " + field.Name + "=" + string.Join(",", Enumerable.Range(0, count).Select(i => FxWho(pkg.ReadZDOID()))));
            }
            return sb.ToString();
        }

        private string FxWho(ZDOID id)
        {
            if (id.IsNone()) return "none";
            GameObject go = ZNetScene.instance.FindInstance(id);
            Character c = go != null ? go.GetComponent<Character>() : null;
            return c != null ? Describe(c) : go != null ? go.name : id.ToString();
        }

        /// <summary>The effect messages this machine sent to the others since the mark, field by field.</summary>
        private string FxSends(int mark)
        {
            var sb = new StringBuilder();
            foreach (ZRoutedRpc.RoutedCall call in ZRoutedRpc.instance.m_sent.Skip(mark).Where(c => c.Method == FxRpc))
                sb.Append("\n  sent to " + (call.Target == 0L ? "everybody" : call.Target.ToString()) + ": " + FxRpc + " " +
                          FxFields(new ZPackage(((ZPackage)call.Args[0]).GetArray())));
            return sb.ToString();
        }

        private static HashSet<GameObject> FxEverything()
        {
            var all = new HashSet<GameObject>();
            foreach (GameObject root in EngineLoop.Roots())
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    all.Add(t.gameObject);
            return all;
        }

        /// <summary>
        /// The objects made since the snapshot (each new subtree once, with where it hangs, what is in
        /// it and the level of a class look); they join the snapshot.
        /// </summary>
        private static string FxMade(HashSet<GameObject> before)
        {
            var sb = new StringBuilder();
            List<GameObject> made = FxEverything().Where(g => !before.Contains(g)).ToList();
            foreach (GameObject go in made)
            {
                Transform parent = go.transform.parent;
                if (parent != null && !before.Contains(parent.gameObject)) continue;
                string components = string.Join(", ", go.GetComponents<Component>().Where(c => !(c is Transform)).Select(c =>
                    c.GetType().Name + (c.GetType().Name == "FxAttachment" ? " level " + c.GetType().GetProperty("Level").GetValue(c) : "")));
                string inside = string.Join(", ", go.GetComponentsInChildren<Transform>(true).Skip(1).Select(t => t.name).Distinct().Take(8));
                sb.Append("\n  made " + go.name + " @" + FxVec(go.transform.position) + (parent != null ? " on " + FxPath(parent) : "") +
                          (components.Length > 0 ? " [" + components + "]" : "") + (inside.Length > 0 ? " holding " + inside : ""));
            }
            before.UnionWith(made);
            return sb.ToString();
        }

        private static string FxPath(Transform t) => t.parent == null ? t.name : FxPath(t.parent) + "/" + t.name;
    }
}
