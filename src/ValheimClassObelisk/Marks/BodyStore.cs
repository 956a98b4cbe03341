/*
 * Hands a body's stored loot out through one routed RPC, which Register has to set up before
 * RequestLoot can be answered. The asker's RequestLoot claims an unowned body and sends the body
 * id and its own session id to the owner. There, OnLoot checks who asked and how near they stand,
 * then reads the drops, lodged records and arrows. It clears those stores before spawning anything
 * and throws each spawned item towards the asker with Toss. HasLoot, Cheated and ReadDrops only
 * read the body's ZDO.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Marks;

internal static class BodyStore
{
    private const string RpcLoot = "VWC_BodyLoot";
    private const int CheatedMark = 2;
    /// <summary>
    /// Metres allowed between the asking player and the body point chosen in OnLoot; past this the
    /// request is ignored.
    /// </summary>
    private const float AskReach = 20f;
    private const float PopUp = 0.5f;
    private const float FlightTime = 0.6f;
    /// <summary>
    /// Metres taken off the flat distance, so a throw aims this far short of the player.
    /// </summary>
    private const float ShortOfFeet = 0.8f;
    /// <summary>
    /// Passed to BodyRules.TossTime together with the distance and FlightTime to pick each throw's
    /// flight time.
    /// </summary>
    private const float FastestThrow = 12f;
    private const float Scatter = 0.6f;

    public static void Register()
    {
        // The generic arguments match the arguments RequestLoot sends: the body id, then the
        // asker's session id.
        ZRoutedRpc.instance.Register<ZDOID, long>(RpcLoot, OnLoot);
    }

    /// <summary>
    /// True when the body still holds drops, readable lodged weapons or arrows.
    /// </summary>
    public static bool HasLoot(ZDO zdo) =>
        zdo != null && zdo.IsValid() && (zdo.GetInt(ZDOVars.s_drops, 0) > 0 ||
                                         LodgedStore.Revision(zdo) != 0 &&
                                         LodgedStore.CountReadable(zdo) > 0 ||
                                         ArrowStore.Holds(zdo));

    /// <summary>
    /// Only an exact match with CheatedMark counts; any other stored value, or a missing one, reads
    /// as false.
    /// </summary>
    public static bool Cheated(ZDO zdo) =>
        zdo != null && zdo.IsValid() && zdo.GetInt(ZDOVars.s_cheated, 0) == CheatedMark;

    public static List<KeyValuePair<GameObject, int>> ReadDrops(ZDO zdo)
    {
        List<KeyValuePair<GameObject, int>> drops = new List<KeyValuePair<GameObject, int>>();
        if (zdo == null || !zdo.IsValid() || ZNetScene.instance == null)
        {
            return drops;
        }

        // The count bounds the loop, so per-index keys beyond it are never read; OnLoot zeroes
        // only this count when it empties the body.
        int count = zdo.GetInt(ZDOVars.s_drops, 0);
        for (int i = 0; i < count; i++)
        {
            // A hash no prefab matches, or an amount of zero or less, is skipped rather than
            // added.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetInt("drop_hash" + i, 0));
            int amount = zdo.GetInt("drop_amount" + i, 0);
            if (prefab != null && amount > 0)
            {
                drops.Add(new KeyValuePair<GameObject, int>(prefab, amount));
            }
        }

        return drops;
    }

    /// <summary>
    /// Asks the body's owner to hand out its loot to this player; a body with no owner is taken over first.
    /// </summary>
    public static void RequestLoot(KeptBody body)
    {
        ZDO zdo = body != null ? body.Zdo : null;
        if (zdo == null || !zdo.IsValid() || ZRoutedRpc.instance == null)
        {
            return;
        }

        // An owner of zero means nobody holds the body, so this peer claims it and the RPC is
        // routed back to itself.
        long owner = zdo.GetOwner();
        if (owner == 0L)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            owner = zdo.GetOwner();
        }

        // The asker names itself as taker; OnLoot compares this with the real sender and refuses a
        // request made on someone else's behalf.
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcLoot, zdo.m_uid, ZDOMan.GetSessionID());
    }

    /// <summary>
    /// Runs on the body's owner: empties the body's stores and throws what they held towards the
    /// player who asked, as long as that player asked for themselves and stands near the body.
    /// </summary>
    private static void OnLoot(long sender, ZDOID id, long taker)
    {
        // Only the current owner acts, so a request that reaches a peer that has since lost
        // ownership is dropped.
        ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        if (zdo == null || !zdo.IsValid() || !zdo.IsOwner())
        {
            return;
        }

        Player player = PlayerOf(taker);
        KeptBody body = BodyOf(zdo);
        // The throw starts from the body part nearest the taker, or from the body's centre when
        // the taker isn't found. With no loaded KeptBody it starts from the ZDO position.
        Vector3 from = body == null ? zdo.GetPosition() : (player != null ? body.NearestPart(player.transform.position) : body.Centre);

        // Only someone stood at the body can take this, and only for themselves.
        if (sender != taker || (player != null && Vector3.Distance(player.transform.position, from) > AskReach))
        {
            return;
        }

        List<KeyValuePair<GameObject, int>> drops;
        List<LodgedRecord> lodged;
        Dictionary<string, int> arrows;
        bool cheated;
        try
        {
            drops = ReadDrops(zdo);
            lodged = LodgedStore.Read(zdo);
            arrows = ArrowStore.Read(zdo);
            cheated = Cheated(zdo);
            // Nothing to hand out, so the stores are left untouched.
            if (drops.Count == 0 && lodged.Count == 0 && arrows.Count == 0)
            {
                return;
            }

            // Emptied before anything is spawned, so nothing is handed out twice.
            LodgedStore.TakeAll(zdo);
            ArrowStore.TakeAll(zdo);
            zdo.Set(ZDOVars.s_drops, 0);
        }
        catch (Exception error)
        {
            Jotunn.Logger.LogWarning("[Marks] a body's loot could not be taken out; it stays in the body: " + error.Message);
            return;
        }

        // Items start 0.5 m above the chosen point and are jittered within 0.15 m, so the copies
        // of a stack don't spawn inside each other.
        Vector3 centre = from + Vector3.up * PopUp;
        Vector3? pickup = player != null ? player.transform.position : (Vector3?)null;
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            for (int left = 0; left < drop.Value; left++)
            {
                try
                {
                    GameObject item = UnityEngine.Object.Instantiate(
                        drop.Key,
                        centre + UnityEngine.Random.insideUnitSphere * 0.15f,
                        Quaternion.Euler(0.0f, UnityEngine.Random.Range(0.0f, 360.0f), 0.0f));
                    ItemDrop dropped = item.GetComponent<ItemDrop>();
                    if (dropped != null)
                    {
                        // Each spawned item carries the world level and the body's cheated flag.
                        dropped.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                        dropped.m_itemData.m_cheated = cheated;
                    }

                    Toss(item, centre, pickup);
                }
                catch (Exception error)
                {
                    Jotunn.Logger.LogError("[Marks] loot from a body could not be put into the world and is lost (" + drop.Key.name + "): " + error);
                }
            }
        }

        foreach (LodgedRecord record in lodged)
        {
            try
            {
                ItemDrop weapon = LodgedStore.ToGround(record.Item, centre);
                if (weapon != null)
                {
                    Toss(weapon.gameObject, centre, pickup);
                }
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogError("[Marks] a weapon from a body could not be put into the world and is lost: " + error);
            }
        }

        try
        {
            foreach (ItemDrop arrow in ArrowStore.ToGround(arrows, centre))
            {
                Toss(arrow.gameObject, centre, pickup);
            }
        }
        catch (Exception error)
        {
            Jotunn.Logger.LogError("[Marks] arrows from a body could not be put into the world and are lost: " + error);
        }
    }

    /// <summary>An item without a rigidbody gets no toss and stays where it was spawned.</summary>
    private static void Toss(GameObject item, Vector3 from, Vector3? to)
    {
        Rigidbody body = item == null ? null : item.GetComponent<Rigidbody>();
        if (body == null)
        {
            return;
        }

        // Thrown so it lands a little short of the player's feet; with no player it is just popped up.
        float gravity = Mathf.Abs(Physics.gravity.y);
        float seconds = FlightTime;
        // The vertical speed is solved from y = vy·t − ½g·t², so the item reaches the target
        // height after `seconds`. For example, with a player 5 m away on level ground and a 0.6 s
        // flight, the distance is 5 − 0.8 = 4.2 m. That gives 7 m/s sideways and ½·9.81·0.6 ≈ 2.94
        // m/s up.
        Vector3 throwVelocity;
        if (to.HasValue)
        {
            Vector3 flat = to.Value - from;
            flat.y = 0f;
            // A player closer than 0.8 m gets a distance of zero, so the item only rises to their
            // height.
            float distance = Mathf.Max(0f, flat.magnitude - ShortOfFeet);
            // A player straight above gives a near-zero flat vector, and the heading is zeroed
            // rather than normalised.
            Vector3 heading = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.zero;
            seconds = BodyRules.TossTime(distance, FlightTime, FastestThrow);
            throwVelocity = heading * (distance / seconds);
            throwVelocity.y = (to.Value.y - from.y + 0.5f * gravity * seconds * seconds) / seconds;
        }
        else
        {
            // With no target, the item goes straight up and comes back to its start height after
            // FlightTime.
            throwVelocity = new Vector3(0.0f, 0.5f * gravity * seconds, 0.0f);
        }

        // The jitter grows as the flight gets shorter (0.6 m/s at most for 0.6 s). Its y is made
        // positive so the jitter never drives an item downwards.
        Vector3 scatter = UnityEngine.Random.insideUnitSphere * (0.36f / seconds);
        scatter.y = Mathf.Abs(scatter.y);
        body.linearVelocity = throwVelocity + scatter;
    }

    /// <summary>Found by the owner's session id.</summary>
    private static Player PlayerOf(long session)
    {
        // Returns the first player whose network owner is that session, or null when none is
        // loaded here.
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p != null && p.GetOwner() == session)
            {
                return p;
            }
        }

        return null;
    }

    private static KeptBody BodyOf(ZDO zdo)
    {
        // Null when the body isn't instantiated on this peer.
        GameObject instance = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo.m_uid);
        return instance == null ? null : instance.GetComponent<KeptBody>();
    }
}
