// The example host's verbs for the Bulwark, Crusher, Executioner, Warlock and Wizard perks: chop a
// tree or log, eat a food, the inventory's weight, and the player's numbers (stats).
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ClassObeliskHost
{
    public partial class HostSession
    {
        partial void AddUpkeepVerbs()
        {
            _verbs["chop"] = Chop;
            _verbs["eat"] = Eat;
            _verbs["weight"] = Weight;
            _verbs["stats"] = Stats;
            _verbs["behind"] = Behind;
        }

        /// <summary>
        /// chop PREFAB [heavy]: a tree or log (Beech1, BeechLog) stands in front of the player, who
        /// swings the equipped weapon at it through the game's attack.
        /// </summary>
        private static string Chop(string[] args)
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance.GetPrefab(args[0]);
            if (prefab == null || prefab.GetComponent<Wood>() == null) return "no tree " + args[0];
            Vector3 at = player.transform.position + Vector3.forward * 1.2f + Vector3.right * 30f;
            player.transform.position = at - Vector3.forward * 1.2f;
            player.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            player.SetLookDir(Vector3.forward);
            GameObject tree = ZNetScene.instance.Spawn(prefab, at, Quaternion.identity);
            Func<float> health = () => tree.GetComponent<Wood>().m_health;
            float before = health();
            bool heavy = args.Length > 1 && args[1].Equals("heavy", StringComparison.OrdinalIgnoreCase);
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            bool started = player.StartAttack(null, heavy);
            for (int i = 0; i < 25; i++) EngineLoop.Step(FrameSeconds);
            string result = player.GetPlayerName() + (started ? " chops " : " could not swing at ") + args[0] + " with " +
                            (weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : weapon.m_shared.m_name) + ": health " + N(before) + " -> " + N(health());
            ZNetScene.instance.Destroy(tree);
            return result;
        }

        /// <summary>eat FOOD: the food comes from the item database into the inventory and the player eats it.</summary>
        private static string Eat(string[] args)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(args[0]);
            if (prefab == null) return "no item " + args[0];
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData food = player.GetInventory().AddItem(prefab, 1);
            if (!player.EatFood(food)) return "cannot eat " + args[0];
            player.GetInventory().RemoveItem(food, 1);
            player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            return "ate " + args[0] + ": max health " + N(hp) + ", max stamina " + N(stamina) + ", max eitr " + N(eitr) +
                   ", foods " + string.Join(", ", player.GetFoods().Select(f => f.m_item.m_shared.m_name));
        }

        /// <summary>weight: the inventory's total weight and what each item weighs.</summary>
        private static string Weight(string[] args)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            return "total weight " + N(inventory.GetTotalWeight()) + ": " +
                   string.Join(", ", inventory.GetAllItems().Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) +
                                                                         (i.m_stack > 1 ? " x" + i.m_stack : "") + " " + N(i.GetWeight())));
        }

        /// <summary>behind TARGET PREFAB NAME: a creature spawns 2.5 m behind the target, as seen from the player.</summary>
        private string Behind(string[] args)
        {
            Character target = Find(args[0]);
            GameObject prefab = ZNetScene.instance.GetPrefab(args[1]);
            if (target == null || prefab == null || prefab.GetComponent<Character>() == null) return "no " + args[0] + " or creature " + args[1];
            Vector3 away = target.transform.position - Player.m_localPlayer.transform.position;
            away.y = 0f;
            Vector3 at = target.transform.position + (away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward) * 2.5f;
            Character creature = ZNetScene.instance.Spawn(prefab, at, Quaternion.identity).GetComponent<Character>();
            _named[args[2]] = creature;
            return "spawned " + args[1] + " as " + args[2] + " (health " + N(creature.GetMaxHealth()) + ") behind " + args[0] + " at " + at;
        }

        /// <summary>
        /// stats NAME: a creature's health and status effects. stats: the player's health, stamina, eitr, armour, and walking speed (one frame walking
        /// forward), with the equipment's movement modifier and the status effects on the player.
        /// </summary>
        private string Stats(string[] args)
        {
            if (args.Length > 0)
            {
                Character c = Find(args[0]);
                if (c == null) return "nothing named " + args[0];
                return Describe(c) + " health " + N(c.GetHealth()) + "/" + N(c.GetMaxHealth()) + (c.IsDead() ? " (dead)" : "") + Effects(c);
            }
            Player player = Player.m_localPlayer;
            player.SetControls(Vector3.forward, false, false, false, false, player.IsBlocking(), player.IsBlocking(), false, false, false, false);
            EngineLoop.Step(FrameSeconds);
            float speed = Traverse.Create(player).Field<float>("m_currentSpeed").Value;
            player.SetControls(Vector3.zero, false, false, false, false, player.IsBlocking(), player.IsBlocking(), false, false, false, false);
            float armor = Traverse.Create(player).Method("GetBodyArmor").GetValue<float>();
            var sb = new StringBuilder("health " + N(player.GetHealth()) + "/" + N(player.GetMaxHealth()) + ", stamina " + N(player.GetStamina()) + "/" +
                                       N(player.GetMaxStamina()) + ", eitr " + N(player.GetEitr()) + "/" + N(player.GetMaxEitr()) + ", armor " + N(armor) +
                                       ", speed " + N(speed) + " (equipment " + N(player.GetEquipmentMovementModifier()) + ")");
            return sb + Effects(player);
        }

        /// <summary>The status effects on the character, a line each; with <paramref name="hud"/>, as the HUD shows them (localized, with the icon).</summary>
        private static string Effects(Character c, bool hud = false)
        {
            var sb = new StringBuilder();
            string Text(string text) => hud ? Localization.instance.Localize(text) : text;
            foreach (StatusEffect se in c.GetSEMan().GetStatusEffects())
                sb.Append("\n  " + se.name + " \"" + Text(se.m_name) + "\"" + (hud ? " icon " + (se.m_icon != null ? se.m_icon.name : "none") : "") +
                          (se.m_ttl > 0f ? (hud ? ", " : " ") + N(se.GetRemaningTime()) + " s left" : "") +
                          (string.IsNullOrEmpty(se.m_tooltip) ? "" : hud ? " (" + Text(se.m_tooltip) + ")" : ": " + se.m_tooltip));
            return sb.ToString();
        }
    }
}
