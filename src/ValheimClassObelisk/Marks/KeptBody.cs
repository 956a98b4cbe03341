using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk.Marks
{
    /// <summary>
    /// One Ragdoll that has been taken to look after: its record, its parts, its rest,
    /// its marks and its loot glow. Added beside the Ragdoll.
    /// </summary>
    internal sealed class KeptBody : MonoBehaviour
    {
        /// <summary>
        /// The speed in metres a second under which a body counts as still.
        /// </summary>
        internal static float StillSpeed = 0.25f;
        /// <summary>
        /// Seconds of unbroken stillness before a body rests.
        /// </summary>
        private const float StillSeconds = 2f;
        /// <summary>
        /// A body whose every part is more than this many metres above ground is hanging.
        /// </summary>
        private const float HangingGap = 0.6f;
        private const float LookDown = 8f;
        private const float NudgeSpeed = 1f;
        /// <summary>
        /// Topples and nudges together are capped at this many between wakes.
        /// </summary>
        private const int MostWakes = 4;
        private const float UprightLeast = 0.8f;
        private const float UprightShare = 1.2f;
        private const float ToppleSpeed = 2.5f;
        private const float UprightSlow = 1.5f;
        private const float UprightAfter = 4f;
        /// <summary>
        /// The most arrow copies a body keeps.
        /// </summary>
        private const int MostArrows = 12;
        /// <summary>
        /// What counts as resting ground: Default, static_solid, Default_small, piece,
        /// terrain and vehicle, as a layer mask.
        /// </summary>
        private static int _supportMask;
        /// <summary>
        /// How much of a second passes between looks at the body.
        /// </summary>
        private const float LookEvery = 0.25f;
        /// <summary>
        /// How far above the body's middle the water may reach for it to count as in the water.
        /// </summary>
        private const float WaterNear = 0.5f;
        /// <summary>
        /// How much above the body its loot is dropped, so it does not land on the body.
        /// </summary>
        private const float DropUp = 0.75f;
        /// <summary>
        /// The radius the drop is scattered within.
        /// </summary>
        private const float DropArea = 0.5f;
        /// <summary>
        /// How far the rigidbody a body rests on must have moved before that ground is
        /// read as gone.
        /// </summary>
        private const float SupportMoved = 0.15f;
        /// <summary>
        /// How long a lodged copy held on a body this computer does not own waits for its
        /// record before it is taken down.
        /// </summary>
        private const float LodgedWait = 4.5f;
        public static IReadOnlyList<KeptBody> All => Loaded;



        private Ragdoll _ragdoll;
        public Ragdoll Ragdoll => _ragdoll;
        private ZNetView _view;
        private ZDO _zdo;
        private ZDOID _uid;
        private Rigidbody[] _bodies;
        // What the body came to rest on, read as it settled: the collider, its rigidbody,
        // and where that rigidbody was then.
        private readonly List<Collider> _restOn = new List<Collider>();
        private readonly List<Rigidbody> _restOnBody = new List<Rigidbody>();
        private readonly List<Vector3> _restOnAt = new List<Vector3>();
        private float _stillSince = -1f;
        private readonly Queue<GameObject> _arrows = new Queue<GameObject>();
        private readonly List<KeptStain> _stains = new List<KeptStain>();
        // Projectile copies lodged in the body, keyed by their record's id, and those
        // still waiting for their record to arrive.
        private readonly Dictionary<int, GameObject> _lodgedCopies = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, float> _lodgedWaiting = new Dictionary<int, float>();
        private readonly HashSet<int> _lodgedSeen = new HashSet<int>();
        private readonly List<int> _lodgedGone = new List<int>();
        private readonly List<GameObject> _carriedMarks = new List<GameObject>();
        /// <summary>
        /// int.MinValue stands for never read, so the first look always reads the record.
        /// </summary>
        private int _lodgedRevision = int.MinValue;
        private bool _marksHidden;

        private static readonly System.Reflection.MethodInfo DestroyNow =
            AccessTools.Method(typeof(Ragdoll), "DestroyNow");

        /// <summary>
        /// This buffer is shared by every body. Hits beyond its 16 slots are not seen.
        /// </summary>
        private static readonly RaycastHit[] SupportHits = new RaycastHit[16];
        private static readonly List<Collider> ShapeBuffer = new List<Collider>();
        private static readonly int BornKey = "vwc_body_born".GetStableHashCode();

        private static readonly List<KeptBody> Loaded = new List<KeptBody>();
        private string _creatureName;
        private string _creatureKind;
        private Vector3 _centre;
        private float _restReach;
        private float _nextLook;
        private int _wakes;
        private float _adoptedAt;
        private static int _solidLayer = -1;
        private int[] _ownLayers;
        /// <summary>
        /// Until when the body is held awake even where it is.
        /// </summary>
        private float _awakeUntil;
        /// <summary>
        /// The part speed beyond which a look counts as a knock rather than the body's own motion.
        /// </summary>
        private const float WildSpeed = 25f;
        /// <summary>
        /// How many such knocks in a row before the body is stiffened where it is.
        /// </summary>
        private const int WildLooks = 3;
        private Vector3 _lastCentre;
        private int _wildLooks;
        private bool _removed;
        /// <summary>
        /// How near the local player must be for the loot sparkle to be lit.
        /// </summary>
        private const float GlowLightRange = 30f;
        private GameObject _lootGlow;
        private ParticleSystem _lootSparkle;
        private bool _sparkleLit;
        private bool _hasLoot;
        private float _glowLift;
        /// <summary>
        /// Seconds an ecto body takes to go out after it has nothing left to give.
        /// </summary>
        private const float EvaporateSeconds = 3f;
        /// <summary>
        /// Seconds after adoption before an ecto body that never had loot is read as empty.
        /// </summary>
        private const float EctoEmptySeconds = 12f;
        private LimpBody _limp;
        private bool _limpRead;
        private bool _hadLoot;
        private Vector3[] _ectoScales;
        private float _evaporateFrom = -1f;

        /// <summary>
        /// How long after it settles a body's skins are put to sleep (LimpRig.SleepSkins).
        /// </summary>
        private const float SkinsSleepAfter = 1f;
        private float _restedAt;
        private bool _skinsAsleep;

        /// <summary>
        /// Whether another player was near the body at the last look; a body going out of
        /// the world then is left to them rather than destroyed.
        /// </summary>
        private bool _otherNear;
        public bool Resting { get; private set; }
        internal bool IsOoze => _limp != null && _limp.Ooze;
        /// <summary>
        /// Whether an ecto body has gone out and the body is taking itself away.
        /// </summary>
        public bool Evaporating => _evaporateFrom >= 0f;

        public double Born { get; private set; }

        /// <summary>
        /// Null once the record object no longer carries this body's id.
        /// </summary>
        public ZDO Zdo => _zdo != null && _zdo.m_uid == _uid ? _zdo : null;

        /// <summary>
        /// The fastest part's speed this last look, and whether the body is in the water.
        /// </summary>
        public float TopSpeed { get; private set; }
        public bool InWater { get; private set; }



        public Vector3 Centre => _centre;

        /// <summary>
        /// This body's moving parts.
        /// </summary>
        public Rigidbody[] Parts => _bodies ?? new Rigidbody[0];

        /// <summary>
        /// The stains currently held on the body, kept within the caps of BloodKeep.
        /// </summary>
        public IReadOnlyList<KeptStain> Stains => _stains;
        public void HoldStain(KeptStain stain)
        {
            if (stain == null) return;
            _stains.Add(stain);
            BloodKeep.Cap(_stains);
        }
        public void HoldStains(IEnumerable<KeptStain> stains)
        {
            foreach (var stain in stains)
            {
                if (stain != null) _stains.Add(stain);
            }
            BloodKeep.Cap(_stains);
        }
        /// <summary>
        /// The centre of mass of the body's part nearest to a point, or the body's middle
        /// when it has no parts.
        /// </summary>
        public Vector3 NearestPart(Vector3 to)
        {
            Vector3 best = _centre;
            float bestSq = float.MaxValue;
            if (_bodies != null)
            {
                foreach (Rigidbody rb in _bodies)
                {
                    if (rb == null) continue;
                    Vector3 at = rb.worldCenterOfMass;
                    float sq = (at - to).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; best = at; }
                }
            }
            return best;
        }
        /// <summary>
        /// Whether the body may have a part within reach of the point: a resting body is
        /// judged by its middle and its reach, a moving one always may.
        /// </summary>
        public bool MayHavePartNear(Vector3 point, float reach)
        {
            // The 0.001 margin absorbs rounding. For example, with a reach of 1.2 and a query of
            // 0.5, the limit is 1.701, compared squared at about 2.893.
            float limit = _restReach + reach + 0.001f;
            // A moving body's parts are not where its last middle says, so it always may.
            return Resting ? (_centre - point).sqrMagnitude <= limit * limit : true;
        }

        /// <summary>
        /// Whether this computer is the one holding this body — the only one that changes
        /// what is in its record or takes it away.
        /// </summary>
        public bool Owned => _zdo != null && _zdo.m_uid == _uid && _zdo.IsValid() && _zdo.IsOwner();

        public int Drops
        {
            get
            {
                if (_zdo == null || _zdo.m_uid != _uid || !_zdo.IsValid()) return 0;
                return _zdo.GetInt(ZDOVars.s_drops);
            }
        }

        /// <summary>
        /// The creature, read as "vwc_body:" + the LimpBody's creature name, or the prefab's
        /// name when there is no LimpBody.
        /// </summary>
        public string CreatureName
        {
            get
            {
                if (_creatureName != null) return _creatureName;
                LimpBody limp = GetComponent<LimpBody>();
                if (limp == null)
                {
                    _creatureName = Utils.GetPrefabName(gameObject);
                    return _creatureName;
                }
                string name = "vwc_body:" + limp.CreatureName;
                // The name is cached only once the LimpBody has a creature name. Until then it is
                // worked out again at each read.
                if (!string.IsNullOrEmpty(limp.CreatureName)) _creatureName = name;
                return name;
            }
        }
        /// <summary>
        /// The creature's kind as BloodKeep groups it.
        /// </summary>
        public string CreatureKind
        {
            get
            {
                if (_creatureKind != null) return _creatureKind;
                string kind = BloodKeep.KindOf(CreatureName);
                // The kind is cached only when the name it came from is cached.
                if (_creatureName != null) _creatureKind = kind;
                return kind;
            }
        }

        /// <summary>
        /// Reads the body's parts again and sets it moving: releases its push, restores its
        /// layers, wakes its skins, and clears its rest.
        /// </summary>
        public void Refresh()
        {
            _limp = GetComponent<LimpBody>();
            _limpRead = true;
            BodyPush push = GetComponent<BodyPush>();
            if (push != null) push.Release();
            // Unblock must run before _bodies is read again below. It restores layers by index
            // into the old array, and a new array could pair a layer with the wrong part.
            Unblock();
            WakeSkins();
            _bodies = _ragdoll != null
                ? _ragdoll.GetComponentsInChildren<Rigidbody>()
                : new Rigidbody[0];
            _centre = _ragdoll != null
                ? _ragdoll.GetAverageBodyPosition()
                : transform.position;
            Resting = false;
            _stillSince = -1f;
            _wakes = 0;
            ClearSupport();
            if (_ragdoll != null) _ragdoll.enabled = true;
            foreach (Rigidbody rb in _bodies)
            {
                if (rb == null) continue;
                rb.isKinematic = false;
                rb.WakeUp();
            }
        }

        /// <summary>
        /// Whether the body is off its feet: hanging above the ground rather than resting on
        /// it. Reads each part's distance to what is immediately below it, against the
        /// mask the ground is known by.
        /// </summary>
        public bool Hanging()
        {
            if (_bodies == null || _bodies.Length == 0) return false;
            ReadSupportMask();
            float clearance = float.MaxValue;
            foreach (Rigidbody rb in _bodies)
            {
                if (rb == null) continue;
                float gap = LookDown;
                int mask = IsOoze ? LimpRig.OozeGroundMask : _supportMask;
                int n = Physics.RaycastNonAlloc(rb.position + Vector3.up * 0.05f, Vector3.down,
                    SupportHits, LookDown, mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Rigidbody body = SupportHits[i].collider != null
                        ? SupportHits[i].collider.attachedRigidbody : null;
                    // Hits on the body's own parts are ignored. The ray starts 0.05 up so a part
                    // lying right on the ground still hits it, and that 0.05 is taken off the
                    // distance.
                    if (body == null || !body.transform.IsChildOf(transform))
                        gap = Mathf.Min(gap, SupportHits[i].distance - 0.05f);
                }
                clearance = Mathf.Min(clearance, gap);
            }
            // Clearance is the smallest gap over all parts, so the body hangs only if every part
            // is more than HangingGap above ground. With nothing within LookDown, a part's gap is
            // LookDown.
            return clearance > HangingGap;
        }
        private static void ReadSupportMask()
        {
            // A mask of 0 stands for unread, so the layer names are looked up once.
            if (_supportMask == 0)
                _supportMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }
        /// <summary>
        /// Records what is directly below each part as the body comes to rest: the nearest
        /// collider that is not the body's own, its rigidbody, and where that rigidbody was.
        /// </summary>
        private void RecordSupport()
        {
            ClearSupport();
            ReadSupportMask();
            foreach (Rigidbody rb in _bodies)
            {
                if (rb == null) continue;
                int mask = IsOoze ? LimpRig.OozeGroundMask
                    : _supportMask | (1 << rb.gameObject.layer);
                int n = Physics.RaycastNonAlloc(rb.position + Vector3.up * 0.05f, Vector3.down,
                    SupportHits, HangingGap + 0.1f, mask, QueryTriggerInteraction.Ignore);
                // The nearest below, not every hit: the body is read as lying on its own nearest
                // ground and watched only there, not on everything its shadow happens to cross.
                Collider best = null;
                float bestDist = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    Collider col = SupportHits[i].collider;
                    if (col == null) continue;
                    Rigidbody body = col.attachedRigidbody;
                    if (body != null && body.transform.IsChildOf(transform)) continue;
                    if (SupportHits[i].distance < bestDist) { bestDist = SupportHits[i].distance; best = col; }
                }
                if (best != null && !_restOn.Contains(best))
                {
                    Rigidbody body = best.attachedRigidbody;
                    _restOn.Add(best);
                    _restOnBody.Add(body);
                    // All three support lists are kept in step by index. Vector3.zero fills the
                    // slot where there is no rigidbody, and SupportGone never reads that slot.
                    _restOnAt.Add(body != null ? body.position : Vector3.zero);
                }
            }
        }
        /// <summary>
        /// Whether anything recorded as the body came to rest has gone since: destroyed,
        /// its collider switched off, its GameObject inactive, or its rigidbody destroyed
        /// or moved away.
        /// </summary>
        private bool SupportGone()
        {
            for (int i = 0; i < _restOn.Count; i++)
            {
                Collider col = _restOn[i];
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy)
                    return true;
                Rigidbody body = _restOnBody[i];
                // The cast to object separates two cases. A part that rested on a collider with no
                // rigidbody stored a real null and is never judged as moved. A rigidbody that has
                // since been destroyed still passes this check, and Unity's own == then reads it
                // as null below, so it counts as moved.
                if ((object)body != null)
                {
                    bool moved = body == null || (body.position - _restOnAt[i]).sqrMagnitude
                        > SupportMoved * SupportMoved;
                    if (moved) return true;
                }
            }
            return false;
        }
        private void ClearSupport()
        {
            _restOn.Clear();
            _restOnBody.Clear();
            _restOnAt.Clear();
        }

        /// <summary>
        /// Puts the resting body's parts on the Default layer so they are solid, remembering
        /// their own layers; not done for an ooze body or while a player is inside the body.
        /// </summary>
        private void Block()
        {
            if (IsOoze) return;

            // If a player is inside, nothing is recorded, so Update tries again at a later look.
            if (_bodies == null || _bodies.Length == 0 || PlayerInside()) return;
            // -1 stands for unread, so the layer is looked up once.
            if (_solidLayer < 0) _solidLayer = LayerMask.NameToLayer("Default");
            // _ownLayers is indexed like _bodies, and Unblock depends on that. While it is
            // non-null, the body counts as blocked.
            _ownLayers = new int[_bodies.Length];
            for (int i = 0; i < _bodies.Length; i++)
            {
                if (_bodies[i] == null) continue;
                _ownLayers[i] = _bodies[i].gameObject.layer;
                _bodies[i].gameObject.layer = _solidLayer;
            }
        }
        /// <summary>
        /// Gives the body's parts back the layers Block took from them.
        /// </summary>
        private void Unblock()
        {
            if (_ownLayers == null || _bodies == null) { _ownLayers = null; return; }
            for (int i = 0; i < _bodies.Length && i < _ownLayers.Length; i++)
            {
                if (_bodies[i] != null)
                    _bodies[i].gameObject.layer = _ownLayers[i];
            }
            _ownLayers = null;
        }

        /// <summary>
        /// Whether any player's capsule overlaps one of the body's solid colliders.
        /// </summary>
        private bool PlayerInside()
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                CapsuleCollider cap = player != null ? player.GetCollider() : null;
                if (cap == null) continue;
                Bounds box = cap.bounds;
                foreach (Rigidbody rb in _bodies)
                {
                    if (rb == null) continue;
                    rb.GetComponents(ShapeBuffer);
                    foreach (Collider shape in ShapeBuffer)
                    {
                        if (shape != null && !shape.isTrigger
                            && shape.bounds.Intersects(box))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the body's parts stand up in a column rather than lie flat.
        /// </summary>
        private bool Upright()
        {
            if (_bodies == null || _bodies.Length < 2) return false;
            float low = float.MaxValue, high = float.MinValue;
            float side = float.MaxValue, wide = float.MinValue;
            float near = float.MaxValue, far = float.MinValue;
            foreach (Rigidbody rb in _bodies)
            {
                if (rb == null) continue;
                Vector3 at = rb.position;
                low = Mathf.Min(low, at.y); high = Mathf.Max(high, at.y);
                side = Mathf.Min(side, at.x); wide = Mathf.Max(wide, at.x);
                near = Mathf.Min(near, at.z); far = Mathf.Max(far, at.z);
            }
            float height = high - low;
            // For example, parts spanning 1.5 m in height but only 1.0 m and 0.8 m across give 1.5
            // > 0.8 and 1.5 > 1.0 * 1.2, so the body is upright. Fewer than two parts are never
            // upright.
            return height > UprightLeast && height > Mathf.Max(wide - side, far - near) * UprightShare;
        }

        /// <summary>
        /// Pushes the parts above the body's middle sideways in one random direction, so an
        /// upright body falls over.
        /// </summary>
        private void Topple()
        {
            Vector2 around = UnityEngine.Random.insideUnitCircle.normalized;
            Vector3 push = new Vector3(around.x, 0f, around.y);
            foreach (Rigidbody rb in _bodies)
            {
                if (rb == null || rb.isKinematic || rb.position.y <= _centre.y) continue;
                rb.WakeUp();
                // The push grows with height above the middle, up to 1 m. A part 0.4 m up gains
                // 1.0 m/s, and one 1 m or more up gains 2.5 m/s.
                rb.linearVelocity += push * (ToppleSpeed * Mathf.Clamp01(rb.position.y - _centre.y));
            }
        }

        /// <summary>
        /// Gives every moving part a little downward speed, so a hanging body comes free.
        /// </summary>
        private void Nudge()
        {
            foreach (Rigidbody rb in _bodies)
            {
                if (rb == null || rb.isKinematic) continue;
                rb.WakeUp();
                rb.linearVelocity += Vector3.down * NudgeSpeed;
            }
        }

        /// <summary>
        /// Puts an arrow's copy where one struck the kept body: on the lodge's bone when the
        /// hit is found on the skin, otherwise on the struck part's surface. Only the newest
        /// arrows are kept.
        /// </summary>
        public void StickArrow(Collider hit, Vector3 point, Vector3 direction,
                               int projectile, int item, float stub = 1f)
        {
            // A zero-length direction cannot be normalised, so nothing is stuck.
            if (hit == null || direction.sqrMagnitude < 1e-6f) return;
            direction.Normalize();
            BodyLodge.Entry wound;
            bool lodged = BodyLodge.Find(this, hit, point, direction, out wound);
            Transform bone;
            Vector3 head;
            if (lodged && wound.OnSkin && wound.Bone != null)
            {
                bone = wound.Bone;
                head = wound.Point;
            }
            else
            {
                bone = hit.attachedRigidbody != null ? hit.attachedRigidbody.transform : hit.transform;
                head = point;
                foreach (Collider shape in bone.GetComponents<Collider>())
                {
                    if (shape != null && !shape.isTrigger
                        && shape.Raycast(new Ray(point - direction, direction), out RaycastHit inside, 2f))
                    { head = inside.point; break; }
                }
            }
            // A wound is recorded only when the lodge found one.
            if (lodged) BodyLodge.ArrowWound(this, wound);
            GameObject mark = StuckProjectiles.Build(null, bone, head, direction, 0f, projectile, item, false, 0, stub);
            if (mark == null) return;
            mark.SetActive(!_marksHidden);
            _arrows.Enqueue(mark);
            // Only the newest MostArrows arrow copies are kept. The oldest is destroyed first.
            while (_arrows.Count > MostArrows)
            {
                GameObject oldest = _arrows.Dequeue();
                if (oldest != null) Object.Destroy(oldest);
            }
        }
        /// <summary>
        /// Holds the body awake until the time given, never shortening one already asked.
        /// </summary>
        public void HoldAwake(float until)
        {
            if (until > _awakeUntil) _awakeUntil = until;
        }

        /// <summary>
        /// Takes the body out of rest and sets its parts moving again.
        /// </summary>
        public void WakeSolid()
        {
            WakeSkins();
            // Skins are woken even when there are no parts to set moving.
            if (_bodies == null) return;
            Resting = false;
            _stillSince = -1f;
            _wakes = 0;
            ClearSupport();
            if (_ragdoll != null) _ragdoll.enabled = true;
            foreach (Rigidbody rb in _bodies)
            {
                if (rb == null) continue;
                rb.isKinematic = false;
                rb.WakeUp();
            }
        }

        /// <summary>
        /// The skins are put asleep (LimpRig.SleepSkins) once a body has settled, and
        /// woken again here.
        /// </summary>
        private void WakeSkins()
        {
            if (!_skinsAsleep) return;
            _skinsAsleep = false;
            LimpRig.WakeSkins(transform);
        }
        public void Unrest()
        {
            Refresh();
        }

        /// <summary>
        /// Takes a spawned ragdoll under care. Null when there is nothing to look after.
        /// </summary>
        public static KeptBody Adopt(Ragdoll ragdoll)
        {
            ZNetView view = ragdoll != null ? ragdoll.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return null;
            // A ragdoll is only ever kept once. A second call returns null.
            if (ragdoll.GetComponent<KeptBody>() != null) return null;

            KeptBody kept = ragdoll.gameObject.AddComponent<KeptBody>();
            // The ragdoll's own timed removal is called off; the kept body decides when it goes.
            ragdoll.CancelInvoke("DestroyNow");
            kept._ragdoll = ragdoll;
            kept._view = view;
            kept._zdo = view.GetZDO();
            // The id is remembered so that a record object later carrying another id is no longer
            // treated as this body's.
            kept._uid = kept._zdo.m_uid;
            // A body may land partly in the ground; it is lifted out of it as it comes
            // under watch.
            kept._bodies = ragdoll.GetComponentsInChildren<Rigidbody>();
            if (kept._bodies.Length > 0)
            {
                // A failed lift is logged, and the body is still kept.
                try { OutOfGround.LiftWhole(ragdoll.transform, kept._bodies); }
                catch (System.Exception ex)
                {
                    Jotunn.Logger.LogWarning($"[Marks] a body could not be lifted out of the ground; it falls as it is: {ex.Message}");
                }
            }
            kept._centre = ragdoll.transform.position;
            kept._adoptedAt = Time.time;
            try { BodyPush.Add(kept); }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning($"[Marks] a body cannot be pushed: {ex.Message}");
            }

            // 0 means the record carries no birth time yet. Only the owner stamps it and marks the
            // record persistent. Any other computer uses its own clock for this copy without
            // writing it.
            long millis = kept._zdo.GetLong(BornKey);
            if (millis == 0L)
            {
                // Falls back to 1 ms when there is no ZNet, so the stored time is never 0.
                millis = ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000d) : 1L;
                if (view.IsOwner()) { kept._zdo.Persistent = true; kept._zdo.Set(BornKey, millis); }
            }
            kept.Born = millis / 1000d;

            Loaded.Add(kept);
            return kept;
        }

        /// <summary>
        /// Takes the body away with its loot put on the ground, through the ragdoll's own
        /// DestroyNow where it can, otherwise by destroying its record and its object. A body
        /// going with the world has its record made non-persistent first.
        /// </summary>
        public void Remove( bool worldCloses = false )
        {
            // Only the owner removes, and only once. _removed also stops OnDestroy from spilling
            // the loot again.
            if (_removed || !Owned || _ragdoll == null) return;
            _removed = true;
            SpillLoot();
            if (worldCloses)
            {
                // The sector is marked dirty before the record is made non-persistent, so the
                // change is picked up as the world closes.
                if (ZDOMan.instance != null) ZDOMan.instance.SetDirtySector(_zdo);
                _zdo.Persistent = false;
            }
            bool asked = false;
            if (_view != null && _view.IsValid())
            {
                // DestroyNow is called by reflection. asked stays false if the call throws, and
                // the body is then taken down by hand.
                try { DestroyNow.Invoke(_ragdoll, null); asked = true; }
                catch (System.Exception ex)
                {
                    Jotunn.Logger.LogWarning($"[Marks] a body could not be removed by the game's own code: {ex.Message}");
                }
            }
            if (!asked)
            {
                // Ownership is checked again, since the attempt above may have changed it.
                if (ZDOMan.instance != null && Owned) ZDOMan.instance.DestroyZDO(_zdo);
                Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Keeps a projectile copy with the body so that it is hidden and shown with the
        /// body's other marks.
        /// </summary>
        public void HoldMark(GameObject copy)
        {
            if (copy == null) return;
            _carriedMarks.Add(copy);
            copy.SetActive(!_marksHidden);
        }


        /// <summary>
        /// Keeps a lodged projectile copy under the id of its record, replacing an older
        /// copy of the same id. Without an id it is held as a plain mark.
        /// </summary>
        public void HoldLodged(int id, GameObject copy)
        {
            if (id == 0 || copy == null) { HoldMark(copy); return; }
            if (_lodgedCopies.TryGetValue(id, out GameObject old) && old != null && old != copy)
                Object.Destroy(old);
            _lodgedCopies[id] = copy;
            copy.SetActive(!_marksHidden);
            // Where this computer does not own the body, the copy waits a while for the
            // owner's record to arrive before it is taken down.
            if (!Owned) _lodgedWaiting[id] = Time.time + LodgedWait;
            // Resetting to int.MinValue makes the next LookAtLodged read the record again, even if
            // its revision has not changed.
            _lodgedRevision = int.MinValue;
        }

        private void Update()
        {
            // Evaporation runs every frame rather than every look, so the flattening is smooth.
            if (_evaporateFrom >= 0f) Evaporate();
            // The glow follows a moving body every frame. A resting body's glow stays where it was
            // placed.
            if (_lootGlow != null && !Resting && _ragdoll != null)
                _lootGlow.transform.position = _ragdoll.GetAverageBodyPosition() + Vector3.up * _glowLift;

            if (Time.time < _nextLook || _ragdoll == null) return;
            _nextLook = Time.time + LookEvery;
            // While resting, the middle stays where it was when the body settled.
            if (!Resting) _centre = _ragdoll.GetAverageBodyPosition();
            // Only worked out on the owner. OnDestroy uses it to leave a going body to a nearby
            // player.
            _otherNear = Owned && BodyHooks.OtherPlayerNear(_centre);

            LookAtLoot();
            LookAtLodged();
            LookAtMarks();

            // A newly adopted body may claim stains that are waiting for a body.
            if (BloodKeep.AnyWaiting && Time.time - _adoptedAt < 10f)
                BloodKeep.Claim( this );
            // Block runs once per rest. A null _ownLayers means it has not taken yet.
            if (Resting && !IsOoze && _ownLayers == null) Block();
            // Support that has gone restores the body's layers and wakes it, which clears the
            // support; Block runs again at the next rest.
            if (Resting && SupportGone()) { Unblock(); WakeSolid(); }
            if (Resting && !_skinsAsleep
                && _evaporateFrom < 0f
                && Time.time - _restedAt >= SkinsSleepAfter
                && _limp != null)
            {
                _skinsAsleep = true;
                LimpRig.SleepSkins(transform);
            }
            // Everything below judges motion and rest, so a resting body stops here.
            if (Resting || _bodies == null) return;

            float fastest = 0f;
            foreach (Rigidbody rb in _bodies)
            {
                if (rb != null && !rb.isKinematic)
                    fastest = Mathf.Max(fastest, rb.linearVelocity.sqrMagnitude);
            }
            TopSpeed = Mathf.Sqrt(fastest);

            // This is the middle's speed over the last look, with a look every 0.25 s. If the
            // middle moved 0.5 m, travel is 2 m/s, so a part must pass both 25 m/s and 2*3+12.5 =
            // 18.5 m/s to count as a knock.
            float travel = (_centre - _lastCentre).magnitude / LookEvery;
            _lastCentre = _centre;
            // No knocks are counted in the first second after adoption. Any look that is not a
            // knock clears the run.
            if (TopSpeed > WildSpeed && TopSpeed > travel * 3f + 12.5f
                && Time.time - _adoptedAt > 1f)
            {
                // A part speed far beyond what the body's middle has moved at is a knock;
                // several in a row stiffen the body where it is.
                if (++_wildLooks >= WildLooks)
                {
                    _wildLooks = 0;
                    LimpBody limp = GetComponent<LimpBody>();
                    // If Stiffen does not take, the look carries on to the rest checks as usual.
                    if (limp != null && limp.Stiffen()) { _stillSince = -1f; return; }
                }
            }
            else _wildLooks = 0;
            // Only a ragdoll that floats is judged by the water level.
            InWater = _ragdoll.m_float
                && Floating.GetLiquidLevel(_centre, 1f) > _centre.y - WaterNear;
            // A body in the water, or held awake, is not judged for rest.
            if (InWater || Time.time < _awakeUntil) { _stillSince = -1f; return; }
            // Toppling and nudging share the one _wakes count, so there are at most MostWakes
            // tries between them. Only Refresh or WakeSolid resets it. A body is toppled only
            // after UprightAfter seconds and while its fastest part is under UprightSlow.
            if (_wakes < MostWakes && TopSpeed < UprightSlow && Time.time - _adoptedAt > UprightAfter && Upright())
            {
                _wakes++;
                Topple();
                _stillSince = -1f;
                return;
            }
            // A rest needs StillSeconds of unbroken looks under StillSpeed. The first still look
            // only starts the clock, so rest comes at least about 2 s after the body slows.
            if (TopSpeed > StillSpeed) { _stillSince = -1f; return; }
            if (_stillSince < 0f) { _stillSince = Time.time; return; }
            if (Time.time - _stillSince >= StillSeconds)
            {
                // A still body that is hanging is nudged a few times before it may rest.
                if (_wakes < MostWakes && Hanging())
                {
                    _wakes++;
                    Nudge();
                    _stillSince = -1f;
                    return;
                }
                // Parts are frozen and the ragdoll switched off. The reach is the farthest part's
                // centre of mass from the frozen middle, and MayHavePartNear relies on it.
                Resting = true;
                _restedAt = Time.time;
                float reach = 0f;
                foreach (Rigidbody rb in _bodies)
                {
                    if (rb != null)
                    {
                        rb.isKinematic = true;
                        reach = Mathf.Max(reach, (rb.worldCenterOfMass - _centre).sqrMagnitude);
                    }
                }
                _restReach = Mathf.Sqrt(reach);
                // Support is read only after the parts are frozen, so the recorded ground matches
                // where they lie.
                RecordSupport();
                _ragdoll.enabled = false;
            }
        }
        /// <summary>
        /// uint.MaxValue stands for never read, so the first look reads the loot.
        /// </summary>
        private uint _lootRevision = uint.MaxValue;


        #region Loot

        /// <summary>
        /// [Loot]: A body with loot still in its record glows, and its sparkle is lit while
        /// the local player is near. An ecto body that has nothing left to give starts
        /// to evaporate.
        /// </summary>
        private void LookAtLoot()
        {
            ZDO zdo = Zdo;
            // Loot is read again only when the record's data revision changes.
            if (zdo != null && zdo.DataRevision != _lootRevision)
            {
                _lootRevision = zdo.DataRevision;
                _hasLoot = BodyStore.HasLoot( zdo );
            }
            if (!_limpRead) { _limpRead = true; _limp = GetComponent<LimpBody>(); }
            if (_limp != null && _limp.Ecto && zdo != null)
            {
                // An ecto body starts to evaporate once its loot is gone after having had some, or
                // if it never had any after EctoEmptySeconds.
                _hadLoot |= _hasLoot;
                if (_evaporateFrom < 0f && !_hasLoot
                    && (_hadLoot || Time.time - _adoptedAt > EctoEmptySeconds))
                {
                    _evaporateFrom = Time.time;
                }
            }
            // The glow goes when there is no record, no loot, or the loot glow is switched off.
            if (zdo == null || !_hasLoot || !MarksConfig.LootGlow)
            {
                if (_lootGlow != null)
                {
                    Object.Destroy(_lootGlow);
                    _lootGlow = null;
                    _lootSparkle = null;
                }
                return;
            }
            if (_lootGlow == null)
            {
                float size = GlowRadius();
                // For example, a glow size of 1 sits 0.4 m above the middle.
                _glowLift = size * 0.3f + 0.1f;
                _lootGlow = MarksFx.LootGlow(_centre + Vector3.up * _glowLift, size);
                // If no glow could be made, it is tried again at the next look.
                if (_lootGlow == null) return;
                _lootSparkle = _lootGlow.GetComponent<ParticleSystem>();
                _sparkleLit = false;
            }
            Player player = Player.m_localPlayer;
            bool lit = player != null
                && (player.transform.position - _centre).sqrMagnitude < GlowLightRange * GlowLightRange;
            // SparkleLight is called only when the lit state changes.
            if (_lootSparkle != null && lit != _sparkleLit)
            {
                _sparkleLit = lit;
                MarksFx.SparkleLight(_lootSparkle, lit);
            }
        }

        /// <summary>
        /// An ecto body that has nothing left to give flattens out and is then removed.
        /// </summary>
        private void Evaporate()
        {
            WakeSkins();
            if (_ectoScales == null && _limp != null && _limp.Ooze)
            {
                // An ooze body's stains are left behind as a puddle.
                BloodKeep.KeepAsPuddle(_stains);
                _stains.Clear();
            }
            // The "ecto" pieces under Visual spread and flatten over EvaporateSeconds.
            Transform visual = transform.Find("Visual");
            if (visual != null)
            {
                if (_ectoScales == null)
                {
                    // Original scales are taken once, so each frame scales from them rather than
                    // compounding.
                    _ectoScales = new Vector3[visual.childCount];
                    for (int i = 0; i < visual.childCount; i++)
                        _ectoScales[i] = visual.GetChild(i).localScale;
                }
                // For example, halfway through (1.5 s), pieces are 1.125 wide and 0.525 high. At
                // the end they are 1.25 wide and 0.05 high.
                float gone = Mathf.Clamp01((Time.time - _evaporateFrom) / EvaporateSeconds);
                Vector3 shrink = new Vector3(
                    Mathf.Lerp(1f, 1.25f, gone), Mathf.Lerp(1f, 0.05f, gone), Mathf.Lerp(1f, 1.25f, gone));
                for (int i = 0; i < visual.childCount && i < _ectoScales.Length; i++)
                {
                    Transform piece = visual.GetChild(i);
                    if (piece.name.StartsWith("ecto", System.StringComparison.Ordinal))
                        piece.localScale = Vector3.Scale(_ectoScales[i], shrink);
                }
            }
            // Only the owner removes the body, once the full time is over.
            if (Time.time - _evaporateFrom >= EvaporateSeconds && Owned && !_removed)
                Remove( false );
        }

        /// <summary>
        /// The glow's size, read from the bounds of the body's parts.
        /// </summary>
        private float GlowRadius()
        {
            Bounds bounds = new Bounds(_centre, Vector3.zero);
            bool any = false;
            if (_bodies != null)
            {
                foreach (Rigidbody rb in _bodies)
                {
                    Collider col = rb != null ? rb.GetComponent<Collider>() : null;
                    if (col == null) continue;
                    if (any) bounds.Encapsulate(col.bounds);
                    else { bounds = col.bounds; any = true; }
                }
            }
            // For example, parts whose bounds reach 2 m from the middle give 2 * 0.6 = 1.2. The
            // result is held to 0.25 to 3, and is 0.5 when no part has a collider.
            return any ? Mathf.Clamp(bounds.extents.magnitude * 0.6f, 0.25f, 3f) : 0.5f;
        }

        #endregion
        #region Lodged

        /// <summary>
        /// [Lodged]: Keeps the lodged projectile copies in step with the body's record: a
        /// record without a copy gets one on its bone, and a copy whose record is gone
        /// (and is not still waiting for it) is taken down.
        /// </summary>
        private void LookAtLodged()
        {
            ZDO zdo = Zdo;
            if (zdo == null || !zdo.IsValid()) return;
            // Nothing is built until the LimpBody's bones exist, since copies are placed on bones.
            if (_limp != null && !_limp.Built)
            {
                return;
            }
            int revision = LodgedStore.Revision( zdo );
            // The read is skipped only when the record has not changed and no copy is still
            // waiting. While copies are waiting, the read runs at every look so their deadlines
            // are checked.
            if (revision == _lodgedRevision && _lodgedWaiting.Count == 0)
                return;
            _lodgedSeen.Clear();
            // A revision of 0 is read as no records, so every copy that is not waiting is taken
            // down.
            if (revision != 0)
            {
                foreach (LodgedRecord record in LodgedStore.Read( zdo ))
                {
                    _lodgedSeen.Add(record.Id);
                    _lodgedWaiting.Remove(record.Id);
                    if (_lodgedCopies.TryGetValue(record.Id, out GameObject copy) && copy != null) continue;
                    Transform bone = LodgedRecord.BoneAt(transform, record.Bone);
                    Vector3 dir = bone.TransformDirection( record.LocalDir );
                    GameObject mark = StuckProjectiles.Build(
                        null, bone,
                        bone.TransformPoint(record.Local),
                        dir, record.Through,
                        record.Projectile, record.ItemHash, true);
                    // A failed build is stored as null. The next read finds a null copy and tries
                    // to build it again.
                    _lodgedCopies[record.Id] = mark;
                    if (mark != null) mark.SetActive(!_marksHidden);
                }
            }
            // Ids are gathered first and removed after the loop, because the dictionary cannot
            // change while it is being enumerated.
            _lodgedGone.Clear();
            foreach (KeyValuePair<int, GameObject> pair in _lodgedCopies)
            {
                // A copy is taken down when its id is not in the record and it is not still inside
                // its wait. A copy whose wait has run out goes at the next read.
                if (!_lodgedSeen.Contains(pair.Key)
                    && !(_lodgedWaiting.TryGetValue(pair.Key, out float deadline) && Time.time < deadline))
                {
                    if (pair.Value != null) Object.Destroy(pair.Value);
                    _lodgedGone.Add(pair.Key);
                }
            }
            foreach (int id in _lodgedGone)
            {
                _lodgedCopies.Remove(id);
                _lodgedWaiting.Remove(id);
            }
            _lodgedRevision = revision;
        }

        #endregion
        #region Marks

        /// <summary>
        /// [Marks]: The body's projectile copies are hidden where BodySpots reads no
        /// nearness at the body's middle, and shown again otherwise.
        /// </summary>
        private void LookAtMarks()
        {
            _carriedMarks.RemoveAll(copy => copy == null);
            // With no marks held, the hidden flag is cleared so new marks start shown.
            if (_carriedMarks.Count == 0 && _arrows.Count == 0 && _lodgedCopies.Count == 0)
            {
                _marksHidden = false;
                return;
            }
            bool hide = BodySpots.NearnessAt(_centre) <= 0f;
            if (hide == _marksHidden) return;
            _marksHidden = hide;
            SetMarkVisibility(_carriedMarks, !hide);
            SetMarkVisibility(_arrows, !hide);
            SetMarkVisibility(_lodgedCopies.Values, !hide);
        }

        private static void SetMarkVisibility(IEnumerable<GameObject> marks, bool visible)
        {
            foreach (GameObject mark in marks)
                if (mark != null) mark.SetActive(visible);
        }

        /// <summary>
        /// Takes the body's glow and stains with it. A body this computer owns that goes
        /// while the game runs, with no other player near, puts its loot on the ground and
        /// has its record destroyed.
        /// </summary>
        private void OnDestroy()
        {
            // Taken out of the list first, so nothing iterating All meets a body that is going.
            Loaded.Remove(this);
            WakeSkins();
            if (_lootGlow != null) Object.Destroy(_lootGlow);
            foreach (KeptStain stain in _stains)
                if (stain != null) Object.Destroy(stain.gameObject);
            _stains.Clear();
            // Remove has already spilled the loot and dealt with the record.
            if (_removed) return;
            try
            {
                // Nothing is done while the game is shutting down or the scene is gone.
                if (Game.instance == null || Game.instance.IsShuttingDown()
                    || ZNetScene.instance == null) return;
                if (ZDOMan.instance == null) return;
                if (!Owned) return;
                // A body with another player near is left to them rather than taken away.
                if (_otherNear || BodyHooks.OtherPlayerNear(_centre)) return;
                // _removed is set before spilling, so the loot cannot be spilled twice.
                _removed = true;
                SpillLoot();
                ZDOMan.instance.DestroyZDO(_zdo);
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning($"[Marks] a body's loot could not be put on the ground as it went: {ex.Message}");
            }
        }

        /// <summary>
        /// Puts what the body holds on the ground: its lodged projectiles and arrows where
        /// the body lay, and its loot at the ragdoll's loot joint, then clears the drops in
        /// its record.
        /// </summary>
        private void SpillLoot()
        {
            if (!Owned) return;
            // Loot falls from the loot joint when the ragdoll has one, otherwise from the middle.
            // Lodged projectiles and arrows always fall at the middle.
            Vector3? at = _ragdoll != null && _ragdoll.m_lootSpawnJoint != null
                ? (Vector3?)_ragdoll.m_lootSpawnJoint.transform.position : null;
            Vector3 origin = at ?? _centre;
            LodgedStore.DropAll( _zdo, _centre );
            try { ArrowStore.ToGround( ArrowStore.TakeAll( _zdo ), _centre ); }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogError($"[Marks] a body's arrows could not be dropped and are lost: {ex}");
            }

            List<KeyValuePair<UnityEngine.GameObject, int>> held = BodyStore.ReadDrops(_zdo);
            // Read before the record's drops are cleared on the next line.
            bool cheated = BodyStore.Cheated(_zdo);
            // The drop count in the record is zeroed before the items are dropped. If dropping
            // throws, that loot is lost rather than left in the record to be dropped a second
            // time.
            _zdo.Set( ZDOVars.s_drops, 0, false );
            if (held.Count == 0) return;
            try { CharacterDrop.DropItems(held, origin + Vector3.up * DropUp, DropArea, cheated); }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogError($"[Marks] a body's loot could not be dropped and is lost ({held.Count} kinds): {ex}");
            }
        }

        #endregion
    }
}
