// The example host's verbs for fighting and class progression: spawn, equip, hit, kill, respawn,
// save, load, peer (join, rpc, hit), config, and class / star (the calls the obelisk panels make).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ClassObeliskHost
{
    public partial class HostSession
    {
        private readonly Dictionary<string, Character> _named = new Dictionary<string, Character>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ZNetPeer> _peers = new Dictionary<string, ZNetPeer>(StringComparer.OrdinalIgnoreCase);
        private static int _spawned;

        partial void AddProgressionVerbs()
        {
            _verbs["spawn"] = Spawn;
            _verbs["equip"] = Equip;
            _verbs["hit"] = args => Hit(Player.m_localPlayer, args);
            _verbs["kill"] = Kill;
            _verbs["respawn"] = Respawn;
            _verbs["save"] = Save;
            _verbs["load"] = Load;
            _verbs["peer"] = Peer;
            _verbs["config"] = ConfigSet;
            _verbs["class"] = ClassVerb;
            _verbs["star"] = Star;
        }

        /// <summary>A creature from the scene's prefabs, a few metres from the player; each new one stands apart from the last.</summary>
        private string Spawn(string[] args)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(args[0]);
            if (prefab == null || prefab.GetComponent<Character>() == null) return "no creature " + args[0];
            Player player = Player.m_localPlayer;
            Vector3 at = new Vector3(10f * ++_spawned, 0f, player != null ? player.transform.position.z + 4f : 4f);
            Character creature = ZNetScene.instance.Spawn(prefab, at, Quaternion.identity).GetComponent<Character>();
            int stars = args.Length > 2 ? int.Parse(args[2]) : 0;
            creature.SetLevel(stars + 1);
            string name = args.Length > 1 ? args[1] : creature.name;
            _named[name] = creature;
            return "spawned " + args[0] + " as " + name + " (" + stars + " star(s), health " + creature.GetMaxHealth() + ") at " + at;
        }

        /// <summary>Takes the item from the item database into the inventory and equips it; ammunition goes into the inventory.</summary>
        private static string Equip(string[] args)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(args[0]);
            if (prefab == null) return "no item " + args[0];
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
            if (item.m_shared.m_skillType == Skills.SkillType.Unarmed)
            {
                // Fists are the player's own unarmed weapon: empty hands.
                player.m_unarmedWeapon = item.Clone();
                player.m_unarmedWeapon.m_dropPrefab = prefab;
                player.UnequipItem(player.RightItem, false);
                player.UnequipItem(player.LeftItem, false);
                return "equipped fists (" + item.m_shared.m_skillType + ")";
            }
            int amount = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ? 50 : 1;
            // A weapon or piece of gear the player already carries is taken from the pack.
            ItemDrop.ItemData added = (amount > 1 ? null : player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared == item.m_shared)) ??
                                      player.GetInventory().AddItem(prefab, amount);
            if (added == null) return "no room for " + args[0];
            if (amount > 1) return "put " + amount + " " + args[0] + " in the inventory";
            return player.EquipItem(added) ? "equipped " + args[0] + " (" + item.m_shared.m_skillType + ", " + item.m_shared.m_itemType + ")" : "cannot equip " + args[0];
        }

        private Character Find(string name)
        {
            if (_named.TryGetValue(name, out Character named) && named != null) return named;
            Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            return Character.GetAllCharacters()
                .Where(c => c != null && (c.name.StartsWith(name, StringComparison.OrdinalIgnoreCase) ||
                                          c is Player p && p.GetPlayerName().Equals(name, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(c => c.IsDead()).ThenBy(c => Vector3.Distance(c.transform.position, from))
                .FirstOrDefault();
        }

        private static string Describe(Character c) => c is Player p ? p.GetPlayerName() : c.name;

        /// <summary>hit TARGET [heavy]: the attacker's attack (<see cref="AttackOnce"/>), printing the class bonus, the health after and who appeared.</summary>
        private string Hit(Character attacker, string[] args)
        {
            Character target = args.Length > 0 ? Find(args[0]) : null;
            if (target == null || target.IsDead()) return "nothing alive named " + (args.Length > 0 ? args[0] : "?");
            return AttackOnce(attacker, target, args.Length > 1 && args[1].Equals("heavy", StringComparison.OrdinalIgnoreCase), null, false);
        }

        /// <summary>
        /// The attack path of hit and attack: the attacker faces the target (METERS north of it, or close by from a side where no one
        /// else stands), waits until it may attack, and attacks once with the equipped weapon (a bow is held until drawn, then let go);
        /// the attack plays until it is over and its damage has landed (a projectile's when it arrives), then a crossbow reloads.
        /// With <paramref name="measured"/> it prints what attack prints, else what hit prints.
        /// </summary>
        private string AttackOnce(Character attacker, Character target, bool secondary, float? from, bool measured)
        {
            var humanoid = attacker as Humanoid;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            if (weapon == null) return Describe(attacker) + " has no weapon";
            Attack attack = secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
            if (attack == null) return weapon.m_shared.m_name + " has no " + (secondary ? "heavy" : "light") + " attack";

            float meters = from ?? target.GetRadius() + 0.5f;
            Vector3 towards = target.transform.position - attacker.transform.position;
            towards.y = 0f;
            if (towards.sqrMagnitude < 0.0001f) towards = Vector3.forward;
            towards.Normalize();
            // From afar the attacker stands north of the target, off the row the creatures spawn in, so nothing else is in the way;
            // close by it comes from the other side when someone already stands there, so the swing does not catch them.
            Vector3 spot = target.transform.position - towards * meters;
            if (from != null) towards = Vector3.back;
            else if (Character.GetAllCharacters().Any(c => c != attacker && c != target && !c.IsDead() && Utils.DistanceXZ(c.transform.position, spot) < 2f))
                towards = -towards;
            attacker.transform.position = target.transform.position - towards * meters;
            attacker.transform.rotation = Quaternion.LookRotation(towards);
            // The player's swing is aimed from the body, where its melee attack measures from; a shot or throw, and a creature (as its AI looks), from the eye.
            attacker.SetLookDir(target.GetCenterPoint() - (attacker is Player && attack.m_attackType != global::Attack.AttackType.Projectile ? attacker.GetCenterPoint() : attacker.GetEyePoint()));
            WaitToAttack(humanoid, attack);

            var player = attacker as Player;
            bool draw = player != null && attack.m_bowDraw;
            float health = target.GetHealth(), drew = 0f;
            for (int i = 0; i < 500 && draw && player.GetAttackDrawPercentage() < 1f; i++, drew += FrameSeconds)
            {
                player.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false);
                EngineLoop.Step(FrameSeconds);
            }
            float stamina = player?.GetStamina() ?? 0f, eitr = player?.GetEitr() ?? 0f;
            string targetName = Describe(target), name = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : weapon.m_shared.m_name;
            int characters = Character.GetAllCharacters().Count;
            float multiplier = player != null ? ClassCombatManager.GetClassDamageMultiplier(player, weapon) : 1f;
            if (draw) player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            if (!(draw ? player.InAttack() : humanoid.StartAttack(target, secondary)))
                return (measured ? "the attack" : Describe(attacker) + "'s attack") + " with " + weapon.m_shared.m_name + " did not start";
            float cost = stamina - (player?.GetStamina() ?? 0f), eitrCost = eitr - (player?.GetEitr() ?? 0f);
            float seconds = 0f, speed = 1f, after = target.GetHealth();
            Animator animator = attacker.GetComponentInChildren<Animator>();
            // The damage is read the moment it lands (a swing's at once, a projectile's when it arrives), before burning ticks.
            for (int i = 0; i < 200 && (humanoid.InAttack() || (target != null && after == health)); i++)
            {
                EngineLoop.Step(FrameSeconds);
                if (humanoid.InAttack()) seconds += FrameSeconds;
                if (animator != null && animator.speed != 1f) speed = animator.speed;
                if (target != null && after == health) after = target.GetHealth();
            }
            float reload = 0f;
            for (int i = 0; i < 1000 && attack.m_requiresReload && !humanoid.IsWeaponLoaded(); i++, reload += FrameSeconds) EngineLoop.Step(FrameSeconds);
            EngineLoop.Step(FrameSeconds);
            string dead = target == null || target.IsDead() ? " (dead)" : "";
            if (measured)
                return Describe(attacker) + (secondary ? " secondary-attacks " : " attacks ") + targetName + " from " + N(meters) + " m with " + name +
                       ": health " + N(health) + " -> " + N(after) + dead + ", stamina cost " + N(cost) + (eitrCost > 0f ? ", eitr cost " + N(eitrCost) : "") +
                       ", attack lasted " + N(seconds) + " s at animation speed " + N(speed) + (attack.m_bowDraw ? ", drew the bow " + N(drew) + " s" : "") +
                       (attack.m_requiresReload ? ", reloaded in " + N(reload) + " s" : "");
            var sb = new StringBuilder(Describe(attacker) + (secondary ? " heavy-attacks " : " attacks ") + targetName + " with " + name + " (" +
                                       weapon.m_shared.m_skillType + ", class bonus x" + multiplier.ToString("0.###", CultureInfo.InvariantCulture) +
                                       "): health " + N(health) + " -> " + N(target.GetHealth()) + dead);
            foreach (Character made in Character.GetAllCharacters().Skip(characters))
                sb.Append("; " + made.name + " appeared");
            return sb.ToString();
        }

        /// <summary>Plays on (a minute at the most) until the character may attack again: its last attack over, its weapon loaded, the stamina and eitr there.</summary>
        private static void WaitToAttack(Humanoid humanoid, Attack attack)
        {
            for (int i = 0; i < 3000 && (humanoid.InAttack() || attack.m_requiresReload && !humanoid.IsWeaponLoaded() || !humanoid.HaveStamina(attack.m_attackStamina) ||
                                         attack.m_attackEitr > 0f && !humanoid.HaveEitr(attack.m_attackEitr)); i++)
                EngineLoop.Step(FrameSeconds);
        }

        /// <summary>
        /// With a killer (a creature, e.g. a summon): it attacks until the target dies. Without: the
        /// game's kill command, damage with no attacker.
        /// </summary>
        private string Kill(string[] args)
        {
            int mark = ZRoutedRpc.instance.m_sent.Count;
            Character target = Find(args[0]);
            if (target == null || target.IsDead()) return "nothing alive named " + args[0];
            if (args.Length > 1)
            {
                Character killer = Find(args[1]);
                if (killer == null) return "nothing named " + args[1];
                string last = "";
                for (int i = 0; i < 200 && target != null && !target.IsDead(); i++) last = Hit(killer, new[] { args[0] });
                return last + (target == null || target.IsDead() ? "; " + args[0] + " is dead" : "") + Sends(mark);
            }
            var hit = new HitData { m_point = target.GetCenterPoint() };
            hit.m_damage.m_damage = 1E+10f;
            target.Damage(hit);
            EngineLoop.Step(FrameSeconds);
            return (target == null || target.IsDead() ? args[0] + " killed" : args[0] + " survived") + Sends(mark);
        }

        /// <summary>The dead local player comes back: a new player object for the same character, as the game spawns it.</summary>
        private string Respawn(string[] args)
        {
            Player old = Player.m_localPlayer;
            if (old == null || !old.IsDead()) return "the player is not dead";
            string name = old.GetPlayerName();
            ZNetScene.instance.Destroy(old.gameObject);
            EngineLoop.Step(FrameSeconds);
            LocalPlayer = GameWorld.SpawnLocalPlayer(name);
            EngineLoop.Step(FrameSeconds);
            return name + " respawned, health " + LocalPlayer.GetHealth();
        }

        private static string CharacterFile(string name) => Path.Combine(Paths.GameRootPath, "characters", name + ".fch");

        /// <summary>Writes the local character (Player.Save) to its character file.</summary>
        private static string Save(string[] args)
        {
            Player player = Player.m_localPlayer;
            string file = CharacterFile(args.Length > 0 ? args[0] : player.GetPlayerName());
            var pkg = new ZPackage();
            player.Save(pkg);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, pkg.GetArray());
            string backup = (string)typeof(ClassObeliskMod).Assembly.GetType("ValheimClassObelisk.ClassDataBackup").GetMethod("PathFor", Inside)
                .Invoke(null, new object[] { player.GetPlayerID() });
            return "saved " + player.GetPlayerName() + " to " + file + " (" + pkg.GetArray().Length + " bytes); class backup " +
                   (File.Exists(backup) ? backup + ": " + File.ReadAllText(backup) : "none");
        }

        /// <summary>A new session for the saved character: the player object is spawned again and loads its file (Player.Load).</summary>
        private string Load(string[] args)
        {
            Player old = Player.m_localPlayer;
            string name = old != null ? old.GetPlayerName() : "Host";
            string file = CharacterFile(args.Length > 0 ? args[0] : name);
            if (!File.Exists(file)) return "no character file " + file;
            if (old != null) ZNetScene.instance.Destroy(old.gameObject);
            EngineLoop.Step(FrameSeconds);
            LocalPlayer = GameWorld.SpawnLocalPlayer(name);
            LocalPlayer.Load(new ZPackage(File.ReadAllBytes(file)));
            EngineLoop.Step(FrameSeconds);
            return "loaded " + name + " from " + file + "\n" + Status(new string[0]).Split('\n').Where(l => l.StartsWith("  ")).Aggregate("", (a, l) => a + l + "\n").TrimEnd() +
                   StarSummary(LocalPlayer);
        }

        private static string StarSummary(Player player)
        {
            PlayerClassData data = PlayerClassManager.GetPlayerData(player);
            var ranks = new StringBuilder();
            foreach (string cls in data.activeClasses)
            {
                ranks.Append("\n  " + cls + ": " + data.GetStarCycles(cls) + " cycle(s), " + ClassStarManager.GetAvailablePoints(data, cls) + " point(s)");
                foreach (string group in ClassStarManager.RankableGroupsFor(cls).Where(g => data.GetStarRank(cls, g) > 1))
                    ranks.Append(", " + group + " rank " + data.GetStarRank(cls, group));
            }
            return ranks.ToString();
        }

        /// <summary>
        /// peer join NAME: a second player's client connects and its player spawns (it tells the
        /// server its character id). peer rpc NAME METHOD ARGS: a routed RPC as sent by that peer
        /// (numbers with a dot are floats, whole numbers longs). peer hit NAME TARGET: that player's
        /// attack with its fists reaching this server, which owns the target.
        /// </summary>
        private string Peer(string[] args)
        {
            if (args.Length < 2) return "peer join NAME | peer rpc NAME METHOD ARGS | peer hit NAME TARGET";
            int mark = ZRoutedRpc.instance.m_sent.Count;
            string what;
            if (args[0].Equals("join", StringComparison.OrdinalIgnoreCase))
            {
                var peer = new ZNetPeer { m_uid = 90001 + _peers.Count, m_playerName = args[1] };
                _peers[args[1]] = peer;
                ZNet.instance.AddPeer(peer);
                var go = new GameObject("Player");
                go.transform.position = new Vector3(-20f - 5f * _peers.Count, 0f, 0f);
                go.AddComponent<ZNetView>();
                Player remote = go.AddComponent<Player>();
                remote.SetPlayerID(3000 + _peers.Count, args[1]);
                remote.m_unarmedWeapon = ObjectDB.instance.GetItemPrefab("PlayerUnarmed").GetComponent<ItemDrop>().m_itemData.Clone();
                go.GetComponent<ZNetView>().GetZDO().SetOwner(peer.m_uid);
                ZNet.instance.RPC_CharacterID(peer.m_rpc, remote.GetZDOID());
                what = "peer " + args[1] + " joined (uid " + peer.m_uid + ", player id " + remote.GetPlayerID() + ")";
            }
            else if (!_peers.TryGetValue(args[1], out ZNetPeer peer)) return "no peer " + args[1];
            else if (args[0].Equals("rpc", StringComparison.OrdinalIgnoreCase))
            {
                // A "quoted text" is one string argument.
                object[] values = System.Text.RegularExpressions.Regex.Matches(string.Join(" ", args.Skip(3)), "\"[^\"]*\"|\\S+")
                    .Select(m => m.Value).Select(a => a.StartsWith("\"") ? (object)a.Trim('"') :
                    a.Contains('.') && float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? (object)f :
                    long.TryParse(a, out long l) ? l : (object)a).ToArray();
                what = ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, args[2], values)
                    ? args[2] + " from " + args[1] + " delivered" : "no handler for " + args[2];
            }
            else
            {
                Player remote = Player.GetAllPlayers().First(p => p.GetPlayerName() == args[1] && p != Player.m_localPlayer);
                what = Hit(remote, args.Skip(2).ToArray());
            }
            return what + Sends(mark);
        }

        /// <summary>What this peer sent to others since the mark.</summary>
        private string Sends(int mark)
        {
            var sb = new StringBuilder();
            foreach (ZRoutedRpc.RoutedCall call in ZRoutedRpc.instance.m_sent.Skip(mark))
            {
                string to = call.Target == 0L ? "everybody" : _peers.Values.FirstOrDefault(p => p.m_uid == call.Target)?.m_playerName ?? call.Target.ToString();
                string text = string.Join(", ", call.Args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)));
                if (call.Method == "CO_SyncPerkConfig") text = text.Split(';').Length + " values: " + text;
                if (text.Length > 300) text = text.Substring(0, 300) + "...";
                sb.Append("\n  sent to " + to + ": " + call.Method + "(" + text + ")");
            }
            return sb.ToString();
        }

        /// <summary>config KEY VALUE: edits the key's line in the plug-in's .cfg file and reloads it, as after editing the file.</summary>
        private string ConfigSet(string[] args)
        {
            string path = Plugin.Config.ConfigFilePath;
            string key = string.Join(" ", args.Take(args.Length - 1)), value = args[args.Length - 1];
            string[] lines = File.ReadAllLines(path);
            int at = Array.FindIndex(lines, l => l.Split('=')[0].Trim() == key);
            if (at < 0) return "no key " + key + " in " + Path.GetFileName(path);
            lines[at] = key + " = " + value;
            File.WriteAllLines(path, lines);
            int mark = ZRoutedRpc.instance.m_sent.Count;
            Plugin.Config.Reload();
            string snapshots = string.Concat(ZRoutedRpc.instance.m_sent.Skip(mark).Where(c => c.Method == "CO_SyncPerkConfig").Select(c =>
                "\n  the snapshot to " + (_peers.Values.FirstOrDefault(p => p.m_uid == c.Target)?.m_playerName ?? c.Target.ToString()) + " holds " +
                ((string)c.Args[0]).Split(';').FirstOrDefault(pair => pair.StartsWith(key + "="))));
            return "set " + key + " = " + value + " in " + Path.GetFileName(path) + Sends(mark) + snapshots;
        }

        /// <summary>
        /// class CLASS activates a class, class off CLASS drops it, class none drops all: the calls
        /// the obelisk's class panel makes (PlayerClassManager.ActivateClass / DeactivateClass).
        /// </summary>
        private string ClassVerb(string[] args)
        {
            Player player = Player.m_localPlayer;
            int mark = ZRoutedRpc.instance.m_sent.Count;
            string what;
            if (args[0].Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string cls in PlayerClassManager.GetPlayerData(player).activeClasses.ToList())
                    PlayerClassManager.DeactivateClass(player, cls);
                what = "no class active";
            }
            else if (args[0].Equals("off", StringComparison.OrdinalIgnoreCase))
                what = string.Join(" ", args.Skip(1)) + (PlayerClassManager.DeactivateClass(player, string.Join(" ", args.Skip(1))) ? " dropped" : " was not active");
            else
                what = string.Join(" ", args) + ": " + PlayerClassManager.ActivateClass(player, string.Join(" ", args));
            return what + "; active: " + string.Join(", ", PlayerClassManager.GetPlayerData(player).activeClasses) + Sends(mark);
        }

        /// <summary>
        /// star CLASS: cycles, points and ranks; star CLASS GROUP RANK: sets a group's rank; star
        /// reset CLASS: the paid reset. These are the star panel's calls (ClassStarManager).
        /// </summary>
        private string Star(string[] args)
        {
            Player player = Player.m_localPlayer;
            PlayerClassData data = PlayerClassManager.GetPlayerData(player);
            int mark = ZRoutedRpc.instance.m_sent.Count;
            string message;
            if (args[0].Equals("reset", StringComparison.OrdinalIgnoreCase))
            {
                string cls = string.Join(" ", args.Skip(1));
                ClassStarManager.TryResetClass(player, cls, out message);
            }
            else if (args.Length >= 3)
            {
                string group = args[args.Length - 2];
                string cls = string.Join(" ", args.Take(args.Length - 2));
                ClassStarManager.TrySetRank(player, cls, group, int.Parse(args[args.Length - 1]), out message);
            }
            else
            {
                string cls = string.Join(" ", args);
                message = cls + ": level " + data.GetClassLevel(cls) + ", xp " + data.GetClassXP(cls).ToString("0", CultureInfo.InvariantCulture) +
                          ", " + data.GetStarCycles(cls) + " cycle(s), " + ClassStarManager.GetAvailablePoints(data, cls) + " point(s), spare xp " +
                          ClassStarManager.GetSpareXp(player, cls).ToString("0", CultureInfo.InvariantCulture) + "; ranks " +
                          string.Join(", ", ClassStarManager.RankableGroupsFor(cls).Select(g => g + "=" + ClassStarManager.GetGroupRank(player, cls, g)));
            }
            return message + Sends(mark);
        }
    }
}
