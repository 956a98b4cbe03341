/*
 * Keeps perk balance values in step between a Valheim server and its clients over two routed RPCs,
 * and adds three small unrelated Harmony and Unity helpers. PerkConfigSync indexes the ConfigEntry
 * objects on PerkConfig's public static fields by config key. The server serializes their values
 * into one "key=value;..." string and sends it from PushTo, PushToAll, a client request, or a
 * local config edit. A client applies that string as PerkConfig overrides, after which its own
 * edits stop changing them. Register must run first, since it clears old overrides and registers
 * the RPC handlers. The remaining classes hide a rage effect once rage ends, optionally stop the
 * local player's hits from damaging structures, and hand each character to AnimationSpeedManager
 * after its animation fixed update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk
{
    /// <summary>
    /// Server-authoritative perk balance. The server owns the perk ConfigEntry values; every
    /// connecting client receives that snapshot as overrides for its perk settings.
    /// </summary>
    internal static class PerkConfigSync
    {
        /// <summary>
        /// Server and client must use the same RPC names, since both sides register this pair in
        /// Register.
        /// </summary>
        internal const string RpcSync = "CO_SyncPerkConfig";
        private const string RpcRequest = "CO_RequestPerkConfig";

        /// <summary>
        /// Filled lazily by ByKey and never rebuilt. Keys compare ordinally, so keys that differ
        /// only in case count as different keys.
        /// </summary>
        private static Dictionary<string, ConfigEntryBase> _byKey;
        /// <summary>
        /// Set only when a server payload applied at least one value. It blocks local edits in
        /// OnSettingChanged and repeat requests in RequestFromServer until Register clears it.
        /// </summary>
        private static bool _receivedValues;
        /// <summary>
        /// True once a SettingChanged handler is attached, so repeated Register calls do not
        /// subscribe twice.
        /// </summary>
        private static bool _watching;

        private static Dictionary<string, ConfigEntryBase> ByKey()
        {
            // The reflection scan runs once per process.
            if (_byKey != null) return _byKey;
            var map = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);
            foreach (FieldInfo fi in typeof(PerkConfig).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // Fields of other types are skipped, and so are null entries below. If two entries
                // share a Definition.Key, the later field replaces the earlier one in the map.
                if (!typeof(ConfigEntryBase).IsAssignableFrom(fi.FieldType)) continue;
                var entry = fi.GetValue(null) as ConfigEntryBase;
                if (entry != null) map[entry.Definition.Key] = entry;
            }
            _byKey = map;
            return _byKey;
        }

        internal static void Register()
        {
            try
            {
                // Clearing first means a new session runs on local values until the server's
                // payload arrives.
                PerkConfig.ClearOverrides();
                _receivedValues = false;
                WatchEntries();
                // Without a routed RPC instance, only local watching is set up. A later Register
                // call can still register the handlers.
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<string>(RpcSync, OnReceiveValues);
                ZRoutedRpc.instance.Register<string>(RpcRequest, OnReceiveRequest);
            }
            catch (Exception e)
            {
                Debug.LogError("[ValheimWeaponClasses] PerkConfigSync.Register failed: " + e);
            }
        }

        /// <summary>
        /// Subscribes to the ConfigFile of the first entry that has one, then stops, so entries
        /// held in a different ConfigFile raise no events here. If no entry has a file, _watching
        /// stays false and the next Register call tries again.
        /// </summary>
        private static void WatchEntries()
        {
            if (_watching) return;
            foreach (ConfigEntryBase entry in ByKey().Values)
            {
                if (entry.ConfigFile == null) continue;
                entry.ConfigFile.SettingChanged += OnSettingChanged;
                _watching = true;
                return;
            }
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            try
            {
                ConfigEntryBase changed = args?.ChangedSetting;
                // SettingChanged fires for every entry in the shared ConfigFile. The
                // ReferenceEquals check ignores entries that only share a key with a perk entry,
                // such as one in another section.
                // Once server values have arrived, local edits do not replace them.
                if (_receivedValues || changed == null || !ByKey().TryGetValue(changed.Definition.Key, out ConfigEntryBase entry) || !ReferenceEquals(entry, changed)) return;
                // A null value is not stored as an override, but the push below still happens.
                object v = entry.BoxedValue;
                // Uses the same naming rule as Apply: NameOf, falling back to the config key when
                // it returns null. Both paths therefore write the same override name.
                if (v != null) PerkConfig.SetOverride(PerkConfig.NameOf(entry) ?? changed.Definition.Key, v);
                // On a client, PushToAll returns at its server check, so only a server broadcasts
                // the edit.
                PushToAll();
            }
            catch (Exception e)
            {
                Debug.LogError("[ValheimWeaponClasses] PerkConfigSync.OnSettingChanged failed: " + e.Message);
            }
        }

        /// <summary>Pushes the host-authored perk values to all currently connected clients.</summary>
        internal static void PushToAll()
        {
            try
            {
                // Only the server sends values.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
                string payload = Serialize();
                // The payload is empty only when every entry's value is null. Nothing is sent
                // then, and clients keep whatever they had.
                if (string.IsNullOrEmpty(payload)) return;
                int n = 0;
                foreach (ZNetPeer p in ZNet.instance.GetPeers())
                {
                    if (p == null) continue;
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, RpcSync, payload);
                    n++;
                }
                // The reported count is the number of known perk entries, which includes any whose
                // null value was left out of the payload.
                if (n > 0) Debug.Log("[ValheimWeaponClasses] Sent " + ByKey().Count + " perk settings to " + n + " client(s).");
            }
            catch (Exception e) { Debug.LogError("[ValheimWeaponClasses] PerkConfigSync.PushToAll failed: " + e); }
        }

        /// <summary>Sends the host perk values to one peer that just connected (id known at connect).</summary>
        internal static void PushTo(long peerId)
        {
            try
            {
                // A zero id is treated as no peer.
                if (peerId == 0) return;
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
                string payload = Serialize();
                if (!string.IsNullOrEmpty(payload)) ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcSync, payload);
            }
            catch (Exception e) { Debug.LogError("[ValheimWeaponClasses] PerkConfigSync.PushTo failed: " + e); }
        }

        /// <summary>Client backstop for the connect-time push (request when not yet received).</summary>
        internal static void RequestFromServer()
        {
            try
            {
                // After values have arrived, later logins do not ask again until Register clears
                // the flag.
                if (_receivedValues || ZNet.instance == null || ZRoutedRpc.instance == null) return;
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server == null || server.m_uid == 0L) return;
                // The request carries no data. The server replies with RpcSync addressed to this
                // client's uid.
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcRequest, string.Empty);
                Debug.Log("[ValheimWeaponClasses] Requested perk settings from the host.");
            }
            catch (Exception e) { Debug.LogError("[ValheimWeaponClasses] PerkConfigSync.RequestFromServer failed: " + e); }
        }

        private static void OnReceiveRequest(long sender, string unused)
        {
            try
            {
                // A client that receives a request ignores it.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
                string payload = Serialize();
                if (string.IsNullOrEmpty(payload)) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSync, payload);
                Debug.Log("[ValheimWeaponClasses] Answered perk settings request from peer " + sender + ".");
            }
            catch (Exception e) { Debug.LogError("[ValheimWeaponClasses] PerkConfigSync.OnReceiveRequest failed: " + e); }
        }

        // Invariant culture both ways so a comma decimal separator cannot corrupt the payload.
        private static string Serialize()
        {
            // Example: two entries holding 1.5f and true give "A=1.5;B=True". Entries with null
            // values are left out, and pair order follows the dictionary's enumeration.
            var parts = new List<string>();
            foreach (KeyValuePair<string, ConfigEntryBase> kv in ByKey())
            {
                object v = kv.Value.BoxedValue;
                if (v != null) parts.Add(kv.Key + "=" + Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            return string.Join(";", parts.ToArray());
        }

        private static void OnReceiveValues(long sender, string payload)
        {
            try
            {
                ZNetPeer server = ZNet.instance?.GetServerPeer();
                // Payloads from any peer other than the server peer are dropped, so only the
                // server's values are applied.
                if (server == null || sender != server.m_uid) return;
                // Apply clears existing overrides for any non-empty payload. If no pair parses, n
                // is 0: no overrides remain and _receivedValues stays unchanged.
                int n = Apply(payload);
                if (n > 0)
                {
                    _receivedValues = true;
                    Debug.Log("[ValheimWeaponClasses] Server controls perk balance: applied " + n + " value(s); your local cfg is ignored for these.");
                }
            }
            catch (Exception e) { Debug.LogError("[ValheimWeaponClasses] PerkConfigSync.OnReceiveValues failed: " + e); }
        }

        /// <summary>Parses the payload (replacing any previous overrides wholesale). Returns the
        /// number of values applied; malformed pairs are skipped silently.</summary>
        private static int Apply(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return 0;
            PerkConfig.ClearOverrides();
            Dictionary<string, ConfigEntryBase> map = ByKey();
            int n = 0;
            // Empty segments from ";;" or a trailing ';' are dropped here.
            foreach (string part in payload.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int at = part.IndexOf('=');
                // Traced cases: "=5" has at 0 and is skipped. "A=" has at 1 and length 2, so at+1
                // equals length and it is skipped. "A=b=c" splits at the first '=', giving key A
                // and raw "b=c".
                if (at <= 0 || at + 1 >= part.Length) continue;
                string key = part.Substring(0, at);
                string raw = part.Substring(at + 1);
                // Keys with no local entry are ignored, so extra server-side entries do not stop
                // the others from applying.
                if (!map.TryGetValue(key, out ConfigEntryBase entry)) continue;
                try
                {
                    // Raw "1.5" for a float setting becomes 1.5f whatever the local decimal
                    // separator is. A value that cannot convert throws, and the catch below skips
                    // it without counting it.
                    object v = Convert.ChangeType(raw, entry.SettingType, CultureInfo.InvariantCulture);
                    PerkConfig.SetOverride(PerkConfig.NameOf(entry) ?? key, v);
                    n++;
                }
                catch (Exception) { /* Skip values that do not fit the local ConfigEntry type. */ }
            }
            return n;
        }
    }

    /// <summary>Requests the host's perk values whenever THIS process logs into a world as a client.</summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SetCharacterID))]
    internal static class PerkConfigClientSync
    {
        [HarmonyPostfix]
        public static void Postfix(ZDOID __0)
        {
            // __0 is SetCharacterID's first argument. A none id skips the request, and so does a
            // server, since it already owns the values.
            if (!__0.IsNone() && ZNet.instance != null && !ZNet.instance.IsServer()) PerkConfigSync.RequestFromServer();
        }
    }

    // Hides the rage effect and removes itself once the owner's rage has ended.
    internal class RageShellRunner : MonoBehaviour
    {
        /// <summary>
        /// Until is compared with Time.time only for a non-local owner. Left at float.MaxValue,
        /// such a shell ends only when Owner becomes null.
        /// </summary>
        public Player Owner;
        public float Until = float.MaxValue;
        /// <summary>
        /// Starts at 0, so the first Update checks at once; after that, checks run at most every
        /// 0.2 seconds.
        /// </summary>
        private float _nextCheck;

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.2f;
            // Any exception during the check also destroys the runner, so a failing shell stops
            // being polled.
            try
            {
                // Unity's overloaded == makes a destroyed Player compare equal to null, so a
                // destroyed owner ends the shell.
                bool local = Owner != null && Owner == Player.m_localPlayer;
                bool ended = Owner == null
                    || (local ? !BrawlerPerkManager.IsRageActivePublic(Owner) : Time.time > Until);
                if (ended)
                {
                    BrawlerBundledFx.HideRage(Owner);
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
            catch (Exception) { UnityEngine.Object.Destroy(gameObject); }
        }
    }

    /// <summary>Recording aid. SetBuildingsSafe(on) toggles "own hits don't harm own structures".
    /// Client-side Harmony prefix on WearNTear.Damage while the flag is on: local player attacker ->
    /// skip. Flag resets each session.</summary>
    [HarmonyPatch]
    internal static class RecordingGuard
    {
        /// <summary>
        /// Static field, false at process start, changed only through SetBuildingsSafe.
        /// </summary>
        private static bool _buildingsSafe;
        /// <summary>
        /// Returns status text, for example "buildings safe from own hits: True", since bool
        /// concatenation prints True or False.
        /// </summary>
        public static string SetBuildingsSafe(bool on) { _buildingsSafe = on; return "buildings safe from own hits: " + on; }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        [HarmonyPrefix]
        private static bool WearNTear_Damage(HitData hit)
        {
            // Returning true lets the original WearNTear.Damage run; returning false skips it.
            if (!_buildingsSafe || hit == null) return true;
            Character attacker = hit.GetAttacker();
            // Skip only the local player's own attack; enemies / other players still damage.
            return attacker == null || attacker != Player.m_localPlayer;
        }
    }

    /// <summary>Applies animation speed changes to each character after CharacterAnimEvent.CustomFixedUpdate.</summary>
    [HarmonyPatch]
    internal static class AnimationSpeedManagerPatches
    {
        /// <summary>
        /// Built once, so each fixed update reads the private m_character field without a new
        /// reflection lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character>
            _characterRef = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
        [HarmonyPostfix]
        private static void CharacterAnimEvent_CustomFixedUpdate_Postfix(CharacterAnimEvent __instance)
        {
            Character character = null;
            try
            {
                // If this read throws, the error is logged on that call and character stays null,
                // so ApplyIfNeeded is not called.
                character = _characterRef(__instance);
            }
            catch
            {
                Jotunn.Logger.LogError("Unable to convert instance to character");
            }

            if (character != null)
                AnimationSpeedManager.ApplyIfNeeded(character);
        }
    }
}
