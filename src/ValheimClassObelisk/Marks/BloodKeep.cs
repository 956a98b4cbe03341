using System;
using System.Collections.Generic;
using HarmonyLib;
using ValheimClassObelisk.Fx;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimClassObelisk.Marks;

// Keeps the blood a splat effect paints on the ground. The stain is held back until the effect
// would have ended, and is then handed to whoever bled it.
[HarmonyPatch]
internal static class BloodKeep
{
    /// <summary>
    /// How long, in seconds, an orphaned stain waits for a body to claim it before Tick releases
    /// it.
    /// </summary>
    internal const float ClaimSeconds = 10f;

    /// <summary>
    /// A creature farther than this, in metres, from the blood is not taken as its bleeder.
    /// </summary>
    private const float CreatureReach = 1.5f;
    /// <summary>
    /// A kept body farther than this from the blood is not taken as its bleeder.
    /// </summary>
    private const float BodyReach = 3f;
    /// <summary>
    /// A body claims orphaned stains only within this distance of where they were left.
    /// </summary>
    private const float ClaimReach = 8f;
    /// <summary>
    /// Cap keeps at most this many stains per owner and releases the oldest first.
    /// </summary>
    private const int MostPerOwner = 30;
    // Key for loose puddles among the players' blood. Long.MinValue cannot be a Player ID.
    private const long PuddleKey = long.MinValue;
    private const string RagdollEnd = "_ragdoll";
    private const float BodyLength = 30f;
    private static bool _warned;

    // Whether a prefab is an effect that carries a splat, by prefab hash.
    private static readonly Dictionary<int, bool> HasSplats = new();

    [HarmonyPatch(typeof(ZNetView), "Awake")]
    [HarmonyPostfix]
    private static void ZNetView_Awake_Postfix(ZNetView __instance)
    {
        try
        {
            // Awake runs for every net object, so nothing is caught when no bodies are kept, blood
            // keeping is off, or nothing renders.
            if (MarksConfig.BodiesKept <= 0 || !MarksConfig.KeepBlood || __instance == null || Headless()) return;
            var zdo = __instance.GetZDO();
            if (zdo == null) return;

            // Results are cached per prefab, so the child walk runs once per prefab and not once
            // per spawn. CarriesSplats fills the same cache, keyed by the name's stable hash.
            int prefab = zdo.GetPrefab();
            if (!HasSplats.TryGetValue(prefab, out var has))
            {
                has = IsEffect(__instance.gameObject) && Splats(__instance.gameObject).Count > 0;
                HasSplats[prefab] = has;
            }
            // At most one catcher per object, even if Awake runs again.
            if (has && __instance.GetComponent<SplatCatch>() == null)
                __instance.gameObject.AddComponent<SplatCatch>();
        }
        catch (Exception e)
        {
            // A kept puddle is a nicety; losing it must never be what stops an effect playing.
            if (!_warned)
            {
                // Only the first failure is logged, and later ones are silent.
                _warned = true;
                Jotunn.Logger.LogWarning(
                    "[Marks] blood on the ground could not be kept (the game's way is used): " + e.Message);
            }
        }
    }

    // A dedicated server renders nothing, so there is no ground to keep blood on.
    private static int _headless = -1;
    private static bool Headless()
    {
        // -1 means not yet read, 1 means headless, 0 means rendering. The device type is read once
        // and then reused.
        if (_headless < 0) _headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? 1 : 0;
        return _headless == 1;
    }

    // Whether the prefab is an effect that carries a splat.
    public static bool CarriesSplats(GameObject? prefab)
    {
        if (prefab == null) return false;
        int prefabName = Utils.GetPrefabName(prefab).GetStableHashCode();
        if (!HasSplats.TryGetValue(prefabName, out bool has))
        {
            has = IsEffect(prefab) && Splats(prefab).Count > 0;
            HasSplats[prefabName] = has;
        }
        return has;
    }

    public static bool IsSplat(string? name) =>
        !string.IsNullOrEmpty(name) && (name.StartsWith("blob_splat", StringComparison.OrdinalIgnoreCase) ||
            (name.IndexOf("decal", StringComparison.OrdinalIgnoreCase) >= 0 &&
             name.IndexOf("blood", StringComparison.OrdinalIgnoreCase) >= 0));

    // An effect: it has a timed destruction or an effect's name.
    private static bool IsEffect(GameObject root) =>
        root.GetComponent<TimedDestruction>() != null || root.name.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase) ||
        root.name.StartsWith("fx_", StringComparison.OrdinalIgnoreCase);

    // The effect's own splats. A system below another splat is its child and already travels with
    // it, and one that carries a ZNetView is left to the game's own net sync.
    private static List<ParticleSystem> Splats(GameObject root)
    {
        var list = new List<ParticleSystem>();
        foreach (ParticleSystem candidate in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            // The root is the effect itself, not a splat inside it.
            if (candidate == null || !IsSplat(candidate.name) || candidate.gameObject == root ||
                candidate.GetComponentInChildren<ZNetView>(true) != null) continue;
            bool nested = false;
            // GetComponentsInChildren lists parents before their children, so a nested splat finds
            // its parent already in the list.
            foreach (ParticleSystem kept in list)
                if (candidate.transform.IsChildOf(kept.transform)) { nested = true; break; }
            if (!nested) list.Add(candidate);
        }
        return list;
    }

    // Bakes the effect's splats into a stain and gives it to whoever bled.
    internal static void Keep(GameObject effect, float splashLeft, Bleeder bleeder)
    {
        // A bleeder not found at Start is looked up again now. If nobody is near, nothing is kept
        // and the blood ends with the effect.
        if (!bleeder.Found)
        {
            bleeder = WhoBled(effect.transform.position);
            if (!bleeder.Found) return;
        }

        var stains = Splats(effect);
        if (stains.Count == 0) return;

        // FromSplats may return null, and then nothing is handed out.
        var ground = KeptStain.FromSplats(stains, splashLeft, GroundBlood(bleeder));
        if (ground != null) Give(ground, bleeder);
    }

    // The ground colour of what bled, or none for the painting's own look.
    private static Color? GroundBlood(Bleeder bleeder)
    {
        Character? creature = bleeder.Creature != null ? bleeder.Creature :
            bleeder.Body != null ? BodyLodge.CreatureOf(bleeder.Body) :
            BodyLodge.CreatureNamed(bleeder.Name);
        if (creature == null) return null;
        var look = Blood.Of(creature);
        if (!look.Bleeds) return null;
        // Red ground blood falls back to the dark colour. A creature that does not bleed gets
        // null, which keeps the painting's own look.
        return look.HasGround && !Blood.IsRed(look.Bright) ? look.Ground : look.Dark;
    }

    // Who made the blood here: the nearest creature, or else the nearest kept body.
    internal static Bleeder WhoBled(Vector3 at)
    {
        Character? nearestCreature = null;
        float nearestCreatureSearch = float.MaxValue;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null) continue;
            // The bounding box drops the far ones before the exact distance is taken
            CapsuleCollider? hull = character.GetCollider();
            float distance;
            if (hull != null && hull.enabled && hull.gameObject.activeInHierarchy)
            {
                // Any box farther than the best distance so far is skipped. At first,
                // float.MaxValue squared overflows to +Infinity, so the first box always passes.
                if (hull.bounds.SqrDistance(at) > nearestCreatureSearch * nearestCreatureSearch) continue;
            }
            if (hull != null && hull.enabled) distance = Vector3.Distance(hull.ClosestPoint(at), at);
            else distance = Vector3.Distance(character.GetCenterPoint(), at);
            if (distance < nearestCreatureSearch) { nearestCreatureSearch = distance; nearestCreature = character; }
        }

        KeptBody? nearestBody = null;
        float nearestBodySearch = float.MaxValue;
        var bodies = KeptBody.All;
        for (int i = 0; i < bodies.Count; i++)
        {
            KeptBody? body = bodies[i];
            // Bodies more than 33 m away are culled cheaply. A null entry gets float.MaxValue,
            // which is never below the best, so it is never chosen.
            if (body != null && (body.Centre - at).sqrMagnitude > 33f * 33f) continue;
            float distance = body != null ? Vector3.Distance(body.NearestPart(at), at) : float.MaxValue;
            if (distance < nearestBodySearch) { nearestBodySearch = distance; nearestBody = body; }
        }

        // A creature is chosen before a body when it is at least as near.
        if (nearestCreature != null && nearestCreatureSearch <= CreatureReach && nearestCreatureSearch <= nearestBodySearch)
        {
            var player = nearestCreature as Player;
            // Give reads Player 0 as "not a player", so a player with ID 0 counts as nobody and
            // nothing is kept.
            if (player != null && player.GetPlayerID() == 0L) return default;
            return new Bleeder
            {
                Found = true, Creature = nearestCreature,
                Player = player != null ? player.GetPlayerID() : 0L,
                Name = player != null ? null : Utils.GetPrefabName(nearestCreature.gameObject),
                At = at,
            };
        }
        // Reached only when no creature is within CreatureReach, or a body is strictly nearer.
        if (nearestBody != null && nearestBodySearch <= BodyReach) return new Bleeder { Found = true, Body = nearestBody, At = at };
        return default;
    }

    // Hands the stain to the player, the living creature, the body of its kind, or the waiting orphans.
    private static void Give(KeptStain stain, Bleeder bleeder)
    {
        if (bleeder.Player != 0L) { AddPlayerBlood(bleeder.Player, stain); return; }

        Character? creature = bleeder.Creature;
        // A creature that is dead goes on to the body of its kind, or to the orphans.
        if (creature != null && !creature.IsDead()) { BloodOwner.Of(creature).Add(stain); return; }

        if (bleeder.Name != null)
        {
            KeptBody? body = BodyFor(bleeder.At, bleeder.Name);
            if (body != null) body.HoldStain(stain);
            else Orphan(new List<KeptStain> { stain }, bleeder.At, bleeder.Name);
            return;
        }
        if (bleeder.Body != null) bleeder.Body.HoldStain(stain);
        else stain.Release();
    }

    // The nearest body of the same kind within the claim reach.
    private static KeptBody? BodyFor(Vector3 at, string creature)
    {
        KeptBody? nearest = null;
        float edge = float.MaxValue;
        foreach (KeptBody body in KeptBody.All)
        {
            if (body == null || !SameKind(body, creature)) continue;
            float distance = Vector3.Distance(body.NearestPart(at), at);
            // On equal distance the body found first is kept.
            if (distance <= ClaimReach && distance < edge) { edge = distance; nearest = body; }
        }
        return nearest;
    }
    // The creature kind named by a body's name.
    internal static string KindOf(string bodyName)
    {
        // Example: "vwc_body:Boar_ragdoll" gives "Boar". The prefix is removed wherever it
        // appears, and the suffix is matched in any case.
        string kind = bodyName.Replace("vwc_body:", "");
        if (kind.EndsWith(RagdollEnd, StringComparison.OrdinalIgnoreCase))
            kind = kind.Substring(0, kind.Length - RagdollEnd.Length);
        return kind;
    }

    private static bool SameKind(KeptBody body, string creature) =>
        string.Equals(body.CreatureKind, creature, StringComparison.OrdinalIgnoreCase);

    private static void AddPlayerBlood(long player, KeptStain stain)
    {
        if (!PlayersBlood.TryGetValue(player, out var list)) PlayersBlood[player] = list = new List<KeptStain>();
        list.Add(stain);
        // Each key's list stays at MostPerOwner. All loose puddles share the PuddleKey list, so at
        // most 30 of them are kept.
        Cap(list);
    }

    public static int PlayerBloodCount
    {
        get
        {
            int total = 0;
            // Stains already destroyed stay in the lists until the next tick, so they are left out
            // of the count.
            foreach (var list in PlayersBlood.Values) total += list.FindAll(stain => stain != null).Count;
            return total;
        }
    }

    // Releases player blood that every player and the server have left behind.
    private static void LeavePlayerBlood()
    {
        if (PlayersBlood.Count == 0) return;
        var players = Player.GetAllPlayers();
        // The server's reference position counts as one more onlooker. Without ZNet, only players
        // count.
        bool withServer = ZNet.instance != null;
        Vector3 server = withServer ? ZNet.instance.GetReferencePosition() : Vector3.zero;

        Bled.Clear();
        foreach (var kv in PlayersBlood)
        {
            // Destroyed stains are dropped before their transforms are read.
            kv.Value.RemoveAll(stain => stain == null);
            // The loop runs backwards so that RemoveAt does not skip the next stain.
            for (int i = kv.Value.Count - 1; i >= 0; i--)
            {
                Vector3 at = kv.Value[i].transform.position;
                Distances.Clear();
                // Distances holds one entry per onlooker for this stain alone.
                if (withServer) Distances.Add(Vector3.Distance(server, at));
                foreach (Player seen in players)
                    if (seen != null) Distances.Add(Vector3.Distance(seen.transform.position, at));
                if (BodyRules.LeftBehind(Distances, 70f))
                {
                    kv.Value[i].Release();
                    kv.Value.RemoveAt(i);
                }
            }
            if (kv.Value.Count == 0) Bled.Add(kv.Key);
        }
        // Keys are removed after the loop, because the dictionary cannot change while it is being
        // enumerated.
        foreach (long player in Bled) PlayersBlood.Remove(player);
    }
    public static void Cap(List<KeptStain> stains)
    {
        // A held stain the game already cleaned up is nothing to keep and nothing to count
        stains.RemoveAll(stain => stain == null);
        // A stuck pool (an object that never dies) could otherwise grow without end
        while (stains.Count > MostPerOwner)
        {
            // Index 0 is the oldest. Example: adding a 31st stain releases the first one added.
            stains[0].Release();
            stains.RemoveAt(0);
        }
    }

    // Keeps the stains as loose puddles, under the player-blood rule.
    public static void KeepAsPuddle(List<KeptStain> stains)
    {
        foreach (var stain in stains)
            if (stain != null) AddPlayerBlood(PuddleKey, stain);
    }

    // Nothing claimed the stains: they stay as a puddle, or wait for a body to claim them.
    public static void Orphan(List<KeptStain> stains, Vector3 at, string creature)
    {
        // FindAll makes a new list, so a caller that clears its own list afterwards leaves the
        // waiting stains intact.
        var kept = stains.FindAll(stain => stain != null);
        if (kept.Count == 0) return;
        // Kinds that leave a puddle keep their blood at once and never wait for a body.
        if (LimpBody.LeavesPuddle(creature))
        {
            foreach (var stain in kept) AddPlayerBlood(PuddleKey, stain);
            return;
        }
        Orphans.Add(new Waiting { Stains = kept, At = at, Creature = creature, Since = Time.time });
    }

    // The body takes the nearest waiting stains within reach, its own kind first.
    public static void Claim(KeptBody body)
    {
        Waiting? waiting = null;
        float nearest = float.MaxValue;
        foreach (var candidate in Orphans)
        {
            // An entry whose stains are all destroyed is passed over here and stays until Tick
            // ages it out.
            if (!candidate.Stains.Exists(stain => stain != null)) continue;
            float distance = Vector3.Distance(body.NearestPart(candidate.At), candidate.At);
            if (distance > ClaimReach) continue;
            // The same kind is weighed nearer
            float weighed = SameKind(body, candidate.Creature) ? distance - ClaimReach : distance;
            if (weighed < nearest) { nearest = weighed; waiting = candidate; }
        }
        if (waiting == null) return;
        // Removed before handing over, so no other body can claim the same stains.
        Orphans.Remove(waiting);
        body.HoldStains(waiting.Stains);
    }

    public static void Clear() { Orphans.Clear(); PlayersBlood.Clear(); }

    // Stains waiting for a body to claim them.
    private sealed class Waiting
    {
        public List<KeptStain> Stains = null!;
        public Vector3 At;
        public string Creature = null!;
        public float Since;
    }
    private static readonly List<Waiting> Orphans = new();
    private static readonly Dictionary<long, List<KeptStain>> PlayersBlood = new();

    public static bool AnyWaiting => Orphans.Count > 0;
    public static int WaitingCount => Orphans.Count;

    // Player blood left behind is released, and orphans waiting too long are discarded.
    private static readonly List<float> Distances = new();
    private static readonly List<long> Bled = new();
    public static void Tick()
    {
        LeavePlayerBlood();
        // The loop runs backwards so that RemoveAt does not skip the next entry.
        for (int i = Orphans.Count - 1; i >= 0; i--)
        {
            // Entries younger than ClaimSeconds keep waiting.
            if (Time.time - Orphans[i].Since < ClaimSeconds) continue;
            foreach (var stain in Orphans[i].Stains) if (stain != null) stain.Release();
            Orphans.RemoveAt(i);
        }
    }

    // Who bled, and where.
    internal struct Bleeder
    {
        /// <summary>
        /// False means nobody. The default value is what "no bleeder" looks like.
        /// </summary>
        public bool Found;
        public Character? Creature;
        /// <summary>
        /// 0 means the bleeder is not a player.
        /// </summary>
        public long Player;
        public string? Name;
        public KeptBody? Body;
        public Vector3 At;
    }
}

// Rides a splat effect and keeps its blood shortly before the effect ends.
internal sealed class SplatCatch : MonoBehaviour
{
    private const float CatchAfter = 2.5f;
    private const float BeforeTimer = 1f;
    private const float LeastWait = 0.3f;
    private const float SpreadUntil = 0.5f;

    private float _catchAt;
    private BloodKeep.Bleeder _bleeder;
    private bool _given;
    private float _endsAt = float.MaxValue;
    private static int _readFrame = -1;

    // Who bled, given by the caller instead of looked up at Start.
    internal void From(BloodKeep.Bleeder bleeder) { _bleeder = bleeder; _given = true; }

    private void Start()
    {
        if (!_given) _bleeder = BloodKeep.WhoBled(transform.position);
        var timer = GetComponent<TimedDestruction>();
        // Example: a 5 s timer gives a 4 s wait, and the catch comes after min(2.5, 4) = 2.5 s. A
        // 1 s timer gives max(0.3, 0) = 0.3 s. With no timer the catch comes after 2.5 s.
        float wait = timer != null ? Mathf.Max(LeastWait, timer.m_timeout - BeforeTimer) : CatchAfter;
        _catchAt = Time.time + Mathf.Min(CatchAfter, wait);
        // Without a timer, _endsAt stays float.MaxValue and is passed to Keep as an unknown end.
        if (timer != null) _endsAt = Time.time + timer.m_timeout;
    }

    private void Update()
    {
        if (Time.time < _catchAt) return;
        // One keep per frame; an effect about to end within SpreadUntil is kept anyway.
        if (_readFrame == Time.frameCount && (_endsAt == float.MaxValue || _endsAt - Time.time > SpreadUntil)) return;
        _readFrame = Time.frameCount;

        try
        {
            BloodKeep.Keep(gameObject, _endsAt == float.MaxValue ? float.MaxValue : _endsAt - Time.time, _bleeder);
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogDebug("[Marks] a splat could not be kept: " + e.Message);
        }
        // The catcher removes itself after one try, whether or not the keep worked. The effect
        // itself plays on.
        Destroy(this);
    }
}

// Holds the stains a living creature bled; when it goes, they are handed on as orphans.
internal sealed class BloodOwner : MonoBehaviour
{
    private readonly List<KeptStain> _stains = new();
    public IReadOnlyList<KeptStain> Stains => _stains;

    public static BloodOwner Of(Character creature)
    {
        var owner = creature.GetComponent<BloodOwner>();
        // One owner per creature. A second call returns the same component.
        return owner != null ? owner : creature.gameObject.AddComponent<BloodOwner>();
    }

    public void Add(KeptStain stain) { _stains.Add(stain); BloodKeep.Cap(_stains); }

    // Nothing is handed on while the world itself is being torn down.
    private void OnDestroy()
    {
        // OnDestroy also runs when the world unloads, and handing stains on then would strand
        // them.
        if (ZNetScene.instance == null || Game.instance == null || Game.instance.IsShuttingDown()) return;
        BloodKeep.Orphan(_stains, transform.position, Utils.GetPrefabName(gameObject));
        // Orphan has already copied the stains, so clearing here only stops them being handed on
        // twice.
        _stains.Clear();
    }
}
