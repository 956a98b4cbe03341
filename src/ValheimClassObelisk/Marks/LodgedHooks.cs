using System;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk.Marks
{
    // Weapons lodged in a creature can be pulled back out. Looking at the creature adds a prompt
    // naming the weapon nearest the aim (or the newest one) to its hover text; holding the use
    // button longer than an ordinary tap asks the creature's owner to hand that weapon over, and
    // it goes into the local player's inventory.
    [HarmonyPatch]
    internal static class LodgedHooks
    {
        /// <summary>How long the use button has to stay down, in seconds.</summary>
        public const float HoldSeconds = 0.2f;

        // Lodged weapons are refreshed at most twice a second rather than every frame.
        private const float LookEvery = 0.5f;
        private static float _nextLook;

        /// <summary>The creature the use key is being held on, and since when.</summary>
        private static HoldPress _press;

        /// <summary>Subscribes to weapons being handed back out of a creature.</summary>
        public static void Listen()
        {
            // Removing before adding keeps OnGiven subscribed only once, even if Listen runs more
            // than once.
            LodgedStore.Given -= OnGiven;
            LodgedStore.Given += OnGiven;
        }

        /// <summary>Per-frame upkeep of thrown weapons and arrow shots, and the periodic refresh of
        /// pending lodges and of the weapons shown in nearby creatures.</summary>
        [HarmonyPatch(typeof(Game), "Update")]
        [HarmonyPostfix]
        private static void Game_Update_Postfix()
        {
            // A failure in the per-frame upkeep is logged and does not stop the twice-a-second
            // refresh below.
            try
            {
                ThrownWeapons.Tick();
                ArrowShots.Tick();
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[Marks] thrown weapons could not be looked after this frame: " + e.Message); }

            // _nextLook starts at zero, so the first frame refreshes straight away.
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + LookEvery;

            try
            {
                LodgedStore.Tick();
                ArrowStands.Trim();

                foreach (Character character in Character.GetAllCharacters())
                {
                    if (character == null || character is Player) continue;
                    LodgedWeapons lodged = LodgedWeapons.Of(character);
                    // A creature with no LodgedWeapons and a revision of zero has never had
                    // anything lodged, so no component is made for it.
                    if (lodged == null && LodgedStore.Revision(character) == 0) continue;
                    (lodged ?? LodgedWeapons.For(character)).Refresh();
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[Marks] looking at lodged weapons failed: " + e.Message); }
        }

        /// <summary>Appends a prompt naming the weapon that would be pulled out, so that the
        /// creature's own name stays where it was.</summary>
        [HarmonyPatch(typeof(Character), "GetHoverText")]
        [HarmonyPostfix]
        private static void Character_GetHoverText_Postfix(Character __instance, ref string __result)
        {
            try
            {
                LodgedWeapons lodged = LodgedWeapons.Of(__instance);
                LodgedRecord showing = lodged != null ? Aimed(lodged) : null;
                if (showing == null || Localization.instance == null) return;

                string line = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ")
                              + Loc.F("hold: pull out {0}", Localization.instance.Localize(showing.ItemName));
                // Empty hover text gets only the prompt; otherwise the prompt goes on a new line
                // under the creature's text.
                __result = string.IsNullOrEmpty(__result) ? line : __result + "\n" + line;
            }
            catch (Exception) { }
        }

        /// <summary>Using a creature with lodged weapons starts a hold; a long enough hold asks for
        /// the aimed-at weapon. The ordinary interaction is skipped for such creatures.</summary>
        [HarmonyPatch(typeof(Player), "Interact")]
        [HarmonyPrefix]
        private static bool Player_Interact_Prefix(Player __instance, GameObject go, bool hold)
        {
            try
            {
                // Only the local player's own interactions are taken over; for anyone else the
                // game's Interact runs as usual.
                if (__instance != Player.m_localPlayer || go == null) return true;

                Character character = go.GetComponentInParent<Character>();
                LodgedWeapons lodged = LodgedWeapons.Of(character);
                if (lodged == null || lodged.Count == 0) return true;
                // While attacking or dodging, both the pull and the ordinary interaction are
                // suppressed.
                if (__instance.InAttack() || __instance.InDodge()) return false;

                int id = character.GetInstanceID();
                // The first call, with hold false, notes the press on this creature's id. The
                // later hold calls ask for the weapon once _press.Held agrees for the same id and
                // HoldSeconds.
                if (!hold) _press.Press(id, Time.time);
                else if (_press.Held(id, Time.time, HoldSeconds))
                {
                    LodgedRecord record = Aimed(lodged);
                    if (record != null) LodgedStore.RequestTake(character, record.Id);
                }

                // The ordinary interaction is skipped even before the hold is long enough.
                return false;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[Marks] taking a lodged weapon failed: " + e.Message);
                // If anything here fails, the game's own interaction still runs.
                return true;
            }
        }

        /// <summary>The creature has to go with its weapons in it, whichever way it went.</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        private static void Character_OnDeath_Prefix(Character __instance)
        {
            // If a creature dies and is later destroyed, Drop runs twice. The second time finds an
            // empty list and drops nothing.
            Drop(__instance);
        }

        /// <summary>A creature removed from the scene without dying drops its weapons too.</summary>
        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        [HarmonyPrefix]
        private static void ZNetScene_Destroy_Prefix(GameObject go)
        {
            // Runs before the scene removes the object, while its ZNetView can still be read.
            if (go == null) return;
            Drop(go.GetComponent<Character>());
        }

        /// <summary>Drops every weapon lodged in the creature onto the ground.</summary>
        private static void Drop(Character character)
        {
            try
            {
                // A creature that never had anything lodged has revision zero and is skipped
                // without reading its records.
                if (character != null && !(character is Player) && LodgedStore.Revision(character) != 0)
                    LodgedStore.DropAll(character, character.GetCenterPoint());
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[Marks] dropping a creature's lodged weapons failed: " + e.Message); }
        }

        /// <summary>The showing nearest to where the player is aimed at the creature, and otherwise
        /// the one most recently put there. This is the one which can be taken out.</summary>
        private static LodgedRecord Aimed(LodgedWeapons lodged)
        {
            if (GameCamera.instance != null)
            {
                Transform aim = GameCamera.instance.transform;
                if (lodged.TryAimed(aim.position, aim.forward, out LodgedRecord record)) return record;
            }

            return lodged.Newest;
        }

        /// <summary>The weapon has come out to whoever was taking it out.</summary>
        private static void OnGiven(Character target, LodgedRecord record)
        {
            Player player = Player.m_localPlayer;

            try
            {
                if (target != null)
                {
                    // Failing to draw the rip does not keep the weapon from being handed over.
                    LodgedWeapons.PlaceOf(target, record, out Vector3 place, out Vector3 up);
                    MarksFx.Rip(target, place, up, BodyFxTune.BleedHoleSpear * 1.4f, record.Projectile, record.ItemHash);
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[Marks] the rip could not be drawn: " + e.Message); }

            // Without a local player the weapon goes onto the ground where the creature was.
            if (player == null)
            {
                // If the creature is gone too, the weapon lands at the world origin.
                LodgedStore.ToGround(record.Item, target != null ? target.GetCenterPoint() : Vector3.zero);
                return;
            }

            Give(player, record.Item);
        }

        internal static void Give(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return;

            Inventory inventory = player.GetInventory();
            // CanAddItem is checked first, so a full inventory puts the item down 0.4 in front of
            // the player and 0.5 up instead.
            if (inventory == null || !inventory.CanAddItem(item, -1) || !inventory.AddItem(item))
                ItemDrop.DropItem(item, 1, player.transform.position + player.transform.forward * 0.4f + Vector3.up * 0.5f, player.transform.rotation);

            // The item has already been placed by now, so a failing message is ignored.
            try { player.Message(MessageHud.MessageType.TopLeft, Loc.F("{0} pulled out", Localization.instance.Localize(item.m_shared.m_name)), 0, null); }
            catch (Exception) { }
        }
    }
}
