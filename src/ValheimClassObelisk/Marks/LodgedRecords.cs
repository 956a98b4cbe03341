using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk.Marks
{
    /// <summary>One weapon which has been put into a creature and has not been taken back out.
    /// The item is carried as a whole, so that getting it back out gets back the thing which
    /// went in. The bone is kept by its path below the creature, and the entry is remembered as
    /// an offset from the bone rather than as a place in the world, so that it stays where it was
    /// after the creature has turned round. `Projectile` keeps how the weapon arrived.</summary>
    internal sealed class LodgedRecord
    {
        // Has nothing to do with the shape of the item inside. A change to how the rest is laid
        // out goes with a new version.
        private const int Version = 1;

        /// <summary>
        /// Never zero. Zero means "no record" to Decode, ReadId and TryFind.
        /// </summary>
        public int Id;
        public ItemDrop.ItemData Item;
        /// <summary>The slash-joined names of the bones from the root down, and nothing for the
        /// creature's own transform.</summary>
        public string Bone = "";
        /// <summary>Where it went in, and which way it was going in, both relative to the bone.</summary>
        public Vector3 Local;
        public Vector3 LocalDir;
        public float Through;
        public int Projectile;

        /// <summary>A hash identifying the lodged item, so that effects can be chosen without
        /// reading the whole item.</summary>
        public int ItemHash;

        public long Thrower;

        /// <summary>The item's name token, localized where it is shown.</summary>
        public string ItemName => Item != null && Item.m_shared != null ? Item.m_shared.m_name : "";

        public static int NewId()
        {
            int id;
            // The upper bound of Random.Range for ints is exclusive, so int.MaxValue never comes
            // up, and zero is drawn again.
            do { id = UnityEngine.Random.Range(int.MinValue, int.MaxValue); }
            while (id == 0);
            return id;
        }

        /// <summary>Records made from something which has gone in.</summary>
        public static LodgedRecord At(Character target, BodyAnchors.Anchor struck, Vector3 direction, ItemDrop.ItemData item, int projectile, int itemHash, long thrower)
        {
            return OnBone(target.transform, struck.Bone, BodyAnchors.Point(struck), direction, struck.Through, item, projectile, itemHash, thrower);
        }

        /// <summary>Records for a weapon placed on a given bone at a given entry point, with the
        /// offset measured from that bone.</summary>
        public static LodgedRecord OnBone(Transform root, Transform bone, Vector3 entry, Vector3 direction, float through, ItemDrop.ItemData item, int projectile, int itemHash, long thrower)
        {
            // Both the entry and the direction are stored in the bone's space. The direction is
            // normalized first, so LocalDir has length one.
            return new LodgedRecord
            {
                Id = NewId(),
                Item = item,
                Bone = PathOf(bone, root),
                Local = bone.InverseTransformPoint(entry),
                LocalDir = bone.InverseTransformDirection(direction.normalized),
                Through = through,
                Projectile = projectile,
                ItemHash = itemHash,
                Thrower = thrower
            };
        }

        /// <summary>Everything except the item itself, packed together with it into the one string
        /// which is handed around - so that the whole thing holds together without having to
        /// agree on how the item is laid out separately.</summary>
        public string Encode()
        {
            // The item is saved through a one-slot inventory so that the game's own item format is
            // used. Decode reads it back through the same 1x1 box.
            Inventory box = new Inventory("vwc_lodged", null, 1, 1);
            box.AddItem(Item);
            ZPackage items = new ZPackage();
            box.Save(items);

            // The order of writes must match Decode field for field. Version and id come first, so
            // ReadId can stop after two ints.
            ZPackage package = new ZPackage();
            package.Write(Version);
            package.Write(Id);
            package.Write(Bone ?? "");
            package.Write(Local);
            package.Write(LocalDir);
            package.Write(Through);
            package.Write(Projectile);
            package.Write(ItemHash);
            package.Write(Thrower);
            package.Write(items.GetArray());
            // Base64 lets the record sit in a ZDO string and travel as an RPC string argument.
            return package.GetBase64();
        }

        public static LodgedRecord Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                ZPackage package = new ZPackage(text);
                // A record of another version is treated as unreadable and left out of Read.
                if (package.ReadInt() != Version) return null;

                LodgedRecord record = new LodgedRecord
                {
                    Id = package.ReadInt(),
                    Bone = package.ReadString(),
                    Local = package.ReadVector3(),
                    LocalDir = package.ReadVector3(),
                    Through = package.ReadSingle(),
                    Projectile = package.ReadInt(),
                    ItemHash = package.ReadInt(),
                    Thrower = package.ReadLong()
                };

                Inventory box = new Inventory("vwc_lodged", null, 1, 1);
                box.Load(new ZPackage(package.ReadByteArray()));
                List<ItemDrop.ItemData> items = box.GetAllItems();
                // A record with id zero is unreadable. So is one whose item has no drop prefab,
                // since ToGround could not put that item down.
                if (record.Id == 0 || items.Count == 0 || items[0] == null || items[0].m_dropPrefab == null) return null;

                record.Item = items[0];
                return record;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[Marks] a lodged weapon's record could not be read: " + e.Message);
                return null;
            }
        }

        /// <summary>The id of a record, read without building the item in it; zero where the text
        /// is empty, of another version or cannot be read.</summary>
        internal static int ReadId(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            try
            {
                ZPackage package = new ZPackage(text);
                // Only the version and the id are read, so finding a record never builds its item.
                return package.ReadInt() == Version ? package.ReadInt() : 0;
            }
            catch (Exception) { return 0; }
        }

        public static string PathOf(Transform bone, Transform root)
        {
            // An empty path stands for the root. A bone outside the root also gives an empty path,
            // and the record is then kept relative to the root.
            if (bone == null || root == null || bone == root || !bone.IsChildOf(root)) return "";
            List<string> names = new List<string>();
            // For example, a bone at Armature/Hips/Spine under root R gives "Armature/Hips/Spine".
            for (Transform t = bone; t != null && t != root; t = t.parent) names.Add(t.name);
            names.Reverse();
            return string.Join("/", names.ToArray());
        }

        public static Transform BoneAt(Transform root, string path)
        {
            // If the path is no longer found, the root stands in, and Local is applied relative to
            // it.
            if (root == null || string.IsNullOrEmpty(path)) return root;
            Transform bone = root.Find(path);
            return bone != null ? bone : root;
        }
    }

    /// <summary>Where lodged weapons are remembered: in the creature's ZDO, one entry per slot,
    /// with a list of the slots in use and a revision that changes whenever the list does. Each
    /// record carries an id of its own, and taking one out looks for that id.</summary>
    internal static class LodgedStore
    {
        // Routed calls to and from the creature's owner.
        private const string RpcLodge = "VWC_Lodge";
        private const string RpcTake = "VWC_LodgedTake";
        private const string RpcGiven = "VWC_LodgedGiven";
        private const string RpcLodgeOk = "VWC_LodgeOk";

        // How old a lodge request may be when the owner receives it, and how long the sender waits
        // for it to show up before putting the weapon on the ground instead.
        private const double LodgeAcceptSeconds = 2.0;
        private const float LodgeGiveUpSeconds = 4.0f;

        /// <summary>
        /// Stable hashes give the same keys on every machine.
        /// </summary>
        private static readonly int ListKey =
            StringExtensionMethods.GetStableHashCode("vwc_lodged");
        private static readonly int RevKey =
            StringExtensionMethods.GetStableHashCode("vwc_lodged_rev");
        private static readonly List<Sent> Waiting = new List<Sent>();

        /// <summary>How many records in the ZDO can be read, cached for as long as the ZDO's data
        /// revision and the object database stay the same.</summary>
        public static int CountReadable(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return 0;

            // The entry is keyed by the ZDO object, so its uid is checked as well. The count also
            // depends on ObjectDB for drop prefabs, so a new ObjectDB makes it stale.
            if (ReadCounts.TryGetValue(zdo, out ReadCount cached)
                && cached.Id == zdo.m_uid && cached.Revision == zdo.DataRevision
                && cached.Database == ObjectDB.instance)
                return cached.Count;

            int count = Read(zdo).Count;

            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first. Nothing is cached while ObjectDB is missing.
            ReadCounts.Remove(zdo);
            if (ObjectDB.instance != null)
                ReadCounts.Add(zdo, new ReadCount { Id = zdo.m_uid, Revision = zdo.DataRevision, Database = ObjectDB.instance, Count = count });
            return count;
        }

        /// <summary>
        /// One cached count and the state it was read against.
        /// </summary>
        private sealed class ReadCount
        {
            public ZDOID Id;
            public uint Revision;
            public ObjectDB Database;
            public int Count;
        }

        /// <summary>
        /// Weak keys let a ZDO be collected without the cache holding on to it.
        /// </summary>
        private static readonly ConditionalWeakTable<ZDO, ReadCount> ReadCounts = new ConditionalWeakTable<ZDO, ReadCount>();

        /// <summary>A lodged weapon being issued to whoever was taking it out, once the creature
        /// has confirmed it from where it is. It is possible for the creature to have gone
        /// somewhere else, or gone away completely, between the time of taking something out of
        /// it and the time of being told about it.</summary>
        public static event Action<Character, LodgedRecord> Given;

        public static void Register()
        {
            // Requests left from an earlier session are forgotten, not put on the ground.
            Waiting.Clear();
            ZRoutedRpc.instance.Register<ZDOID, string, long>(RpcLodge, OnLodge);
            ZRoutedRpc.instance.Register<ZDOID, int, long>(RpcTake, OnTake);
            ZRoutedRpc.instance.Register<ZDOID, string>(RpcGiven, OnGiven);
            ZRoutedRpc.instance.Register<ZDOID, int>(RpcLodgeOk, OnLodgeOk);
        }

        /// <summary>Whether weapons can be put into a creature at all: a living creature other
        /// than a player, with a valid persistent ZDO.</summary>
        public static bool CanHold(Character target)
        {
            if (target == null || target is Player || target.IsDead()) return false;
            ZDO zdo = ZdoOf(target);
            return zdo != null && zdo.Persistent;
        }

        /// <summary>How many times the list of lodged weapon on this creature has been changed.
        /// This is the number which is looked at to decide whether what is shown about the
        /// creature has to be made again.</summary>
        public static int Revision(Character target)
        {
            return Revision(ZdoOf(target));
        }

        public static int Revision(ZDO zdo)
        {
            // Zero both without a ZDO and for a creature that has never had anything lodged.
            return zdo == null ? 0 : zdo.GetInt(RevKey);
        }

        public static List<LodgedRecord> Read(Character target)
        {
            return Read(ZdoOf(target));
        }

        /// <summary>What is lodged in this creature, in the order of its slot list.</summary>
        public static List<LodgedRecord> Read(ZDO zdo)
        {
            List<LodgedRecord> records = new List<LodgedRecord>();
            if (zdo == null) return records;

            // Unreadable records are skipped, so the result can be shorter than the slot list.
            foreach (int id in IdList.Parse(zdo.GetString(ListKey)))
            {
                LodgedRecord record = LodgedRecord.Decode(zdo.GetString(ItemKey(id)));
                if (record != null) records.Add(record);
            }

            return records;
        }

        /// <summary>Asks for one weapon to be put into a creature. The owner stores it directly;
        /// anybody else sends it to the owner and waits. If it has not arrived in time, the weapon
        /// is put on the ground instead.</summary>
        public static void Lodge(Character target, LodgedRecord record)
        {
            Lodge(ZdoOf(target), record, target != null ? target.GetCenterPoint() : Vector3.zero);
        }

        /// <summary>Puts every record into a creature this machine owns.</summary>
        public static void PutAll(ZDO zdo, List<LodgedRecord> records)
        {
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || records == null) return;
            foreach (LodgedRecord record in records)
                if (record != null && record.Item != null) Add(zdo, record.Id, record.Encode());
        }

        public static void Lodge(ZDO zdo, LodgedRecord record, Vector3 at)
        {
            if (zdo == null || record == null || record.Item == null) return;

            // A creature without an owner is claimed by whoever is lodging into it.
            long owner = zdo.GetOwner();
            // A ZDO with no owner is claimed here, so the record is stored directly just below.
            if (owner == 0)
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                owner = zdo.GetOwner();
            }

            string text = record.Encode();
            if (zdo.IsOwner()) { Add(zdo, record.Id, text); return; }

            // The record keeps its item, so it can go on the ground at `at` if no confirmation
            // comes within LodgeGiveUpSeconds.
            Sent sent = new Sent { Creature = zdo.m_uid, Record = record, At = at, GiveUpAt = Time.time + LodgeGiveUpSeconds };
            Waiting.Add(sent);
            try
            {
                // The send time lets the owner turn away a request older than LodgeAcceptSeconds.
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcLodge, zdo.m_uid, text, NowMs());
            }
            catch (Exception)
            {
                // If the send fails, the request stops waiting so Tick will not drop the weapon
                // later. The exception goes back to the caller.
                Waiting.Remove(sent);
                throw;
            }
        }

        /// <summary>Asks the owner for one of the weapons in a creature to be taken out of it and
        /// sent to the person who asked. The weapon is named by its id, so weapons lodged in the
        /// meantime do not change which one comes out.</summary>
        public static void RequestTake(Character target, int id)
        {
            RequestTake(ZdoOf(target), id);
        }

        public static void RequestTake(ZDO zdo, int id)
        {
            if (zdo == null || ZRoutedRpc.instance == null) return;

            long owner = zdo.GetOwner();
            if (owner == 0)
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                owner = zdo.GetOwner();
            }

            // The asker's session id goes along, so the owner can send the weapon back to it.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcTake, zdo.m_uid, id, ZDOMan.GetSessionID());
        }

        /// <summary>Everything in a creature goes onto the ground, done by the creature's
        /// owner.</summary>
        public static void DropAll(Character target, Vector3 at)
        {
            DropAll(ZdoOf(target), at);
        }

        public static void DropAll(ZDO zdo, Vector3 at)
        {
            // Only the owner clears and drops, so each weapon lands once however many machines see
            // the death.
            if (zdo == null || !zdo.IsOwner()) return;

            string list = zdo.GetString(ListKey);
            List<int> slots = IdList.Parse(list);
            if (slots.Count == 0) return;

            foreach (int id in slots)
            {
                LodgedRecord record = LodgedRecord.Decode(zdo.GetString(ItemKey(id)));
                // Each slot is cleared even when its record cannot be read; nothing is dropped for
                // such a slot.
                zdo.Set(ItemKey(id), "");
                if (record != null) ToGround(record.Item, at);
            }

            zdo.Set(ListKey, "");
            // The revision is bumped so that the shown weapons are rebuilt.
            zdo.Set(RevKey, zdo.GetInt(RevKey) + 1);
        }

        /// <summary>Everything in one creature, taken out of it, for handing somewhere else.
        /// Nothing is put on the ground.</summary>
        public static List<LodgedRecord> TakeAll(ZDO zdo)
        {
            List<LodgedRecord> records = new List<LodgedRecord>();
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return records;

            string list = zdo.GetString(ListKey);
            List<int> slots = IdList.Parse(list);
            if (slots.Count == 0) return records;

            foreach (int id in slots)
            {
                LodgedRecord record = LodgedRecord.Decode(zdo.GetString(ItemKey(id)));
                zdo.Set(ItemKey(id), "");
                if (record != null) records.Add(record);
            }

            zdo.Set(ListKey, "");
            zdo.Set(RevKey, zdo.GetInt(RevKey) + 1);
            return records;
        }

        /// <summary>Checks every lodged weapon which is still waiting to be heard from, in case
        /// the owner has not said anything since the question was asked.</summary>
        public static void Tick()
        {
            // The loop runs backwards because entries are removed while iterating.
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                Sent sent = Waiting[i];

                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(sent.Creature) : null;
                // Finding the id in the synced ZDO confirms the lodge without RpcLodgeOk having
                // arrived.
                if (zdo != null
                    && TryFind(zdo, IdList.Parse(zdo.GetString(ListKey)), sent.Record.Id, out int slot, out string _))
                {
                    Waiting.RemoveAt(i);
                }
                else if (Time.time >= sent.GiveUpAt)
                {
                    Waiting.RemoveAt(i);
                    Jotunn.Logger.LogInfo("[Marks] a lodged weapon did not reach its creature and was put on the ground");
                    ToGround(sent.Record.Item, sent.At);
                }
            }
        }

        /// <summary>Puts a weapon onto the ground just above the given point, turned at
        /// random.</summary>
        public static ItemDrop ToGround(ItemDrop.ItemData item, Vector3 at)
        {
            if (item == null || item.m_dropPrefab == null) return null;

            return ItemDrop.DropItem(item, 1, at + Vector3.up * 0.3f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }

        private static void OnLodge(long sender, ZDOID creature, string text, long sentMs)
        {
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(creature) : null;
            // A request that arrives too late is ignored; the sender will have put the weapon on
            // the ground by then.
            if (zdo == null || !zdo.IsOwner() || NowMs() - sentMs > (long)(LodgeAcceptSeconds * 1000)) return;

            UnityEngine.GameObject asked = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(creature) : null;
            Character creatureNow = asked != null ? asked.GetComponent<Character>() : null;
            // A dead creature takes nothing new. The sender puts the weapon on the ground once it
            // gives up.
            if (creatureNow != null && creatureNow.IsDead()) return;

            LodgedRecord record = LodgedRecord.Decode(text);
            if (record != null)
            {
                // Add ignores an id that is already there, so a repeated request does not lodge
                // the weapon twice.
                Add(zdo, record.Id, text);
                if (ZNetScene.instance != null && ZNetScene.instance.HaveInstance(zdo))
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcLodgeOk, creature, record.Id);
            }
        }

        private static void OnLodgeOk(long sender, ZDOID creature, int id)
        {
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                if (Waiting[i].Creature == creature && Waiting[i].Record.Id == id) { Waiting.RemoveAt(i); return; }
            }
        }

        private static void OnTake(long sender, ZDOID creature, int id, long taker)
        {
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(creature) : null;
            if (zdo == null || !zdo.IsOwner()) return;

            string list = zdo.GetString(ListKey);
            // A second take of the same id finds nothing, so each weapon is handed out only once.
            if (!TryFind(zdo, IdList.Parse(list), id, out int slot, out string text)) return;

            // The slot is cleared and the revision bumped before the weapon is sent.
            zdo.Set(ItemKey(slot), "");
            zdo.Set(ListKey, IdList.Remove(list, slot));
            zdo.Set(RevKey, zdo.GetInt(RevKey) + 1);

            ZRoutedRpc.instance.InvokeRoutedRPC(taker, RpcGiven, creature, text);
        }

        private static void OnGiven(long sender, ZDOID creature, string text)
        {
            LodgedRecord record = LodgedRecord.Decode(text);
            if (record == null) { Jotunn.Logger.LogWarning("[Marks] a weapon was taken out of a creature but its record could not be read"); return; }

            UnityEngine.GameObject asked = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(creature) : null;
            Character target = asked != null ? asked.GetComponent<Character>() : null;

            Action<Character, LodgedRecord> handler = Given;
            // With no subscriber the weapon goes on the ground at the local player, or at the
            // origin without one.
            if (handler != null) { handler(target, record); return; }

            Player player = Player.m_localPlayer;
            ToGround(record.Item, player != null ? player.transform.position : Vector3.zero);
        }

        /// <summary>Putting in something which is already there does nothing, so that it cannot
        /// make the same weapon appear twice in somebody's hand if the result of asking is
        /// handled more than once.</summary>
        private static void Add(ZDO zdo, int id, string text)
        {
            string list = zdo.GetString(ListKey);
            List<int> slots = IdList.Parse(list);

            if (TryFind(zdo, slots, id, out int _, out string _)) return;

            // The lowest free slot number is used.
            int slot = 1;
            while (slots.Contains(slot)) slot++;

            zdo.Set(ItemKey(slot), text);
            zdo.Set(ListKey, IdList.Add(list, slot));
            zdo.Set(RevKey, zdo.GetInt(RevKey) + 1);
        }

        /// <summary>The slot whose record carries this id, and its text. An id of zero matches
        /// nothing.</summary>
        private static bool TryFind(ZDO zdo, List<int> slots, int recordId, out int slot, out string text)
        {
            // An id of zero never matches, even against a slot whose text cannot be read.
            if (recordId != 0)
                foreach (int candidate in slots)
                {
                    string candidateText = zdo.GetString(ItemKey(candidate));
                    if (LodgedRecord.ReadId(candidateText) != recordId) continue;
                    slot = candidate;
                    text = candidateText;
                    return true;
                }

            slot = 0;
            text = null;
            return false;
        }

        private static ZDO ZdoOf(Character target)
        {
            if (target == null) return null;
            ZNetView view = target.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        private static int ItemKey(int id)
        {
            // One ZDO key per slot, e.g. slot 2 uses the hash of "vwc_lodged_2".
            return StringExtensionMethods.GetStableHashCode("vwc_lodged_" + id);
        }

        private static long NowMs()
        {
            return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000d) : 0;
        }

        private sealed class Sent
        {
            public ZDOID Creature;
            public LodgedRecord Record;
            public Vector3 At;
            public float GiveUpAt;
        }
    }
}
