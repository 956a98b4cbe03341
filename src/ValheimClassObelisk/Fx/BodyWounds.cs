/*
 * Records the wounds on a character or an ownerless body and draws them. Each wound is a copy of a
 * struck renderer, drawn in a wound material that gets packed vectors for each cut. Wounds live in
 * two places: _cuts, keyed by the slots of the bound BodySpots and opened in LateUpdate, and
 * _holes, an oldest-first list of struck punctures and cuts capped at 32. Every record is also
 * listed in the Skin of its renderer, and that list decides what gets drawn. Each LateUpdate
 * checks the binding, fades a quiet player, eases severity and wetness, marks which wounds still
 * bleed and prunes the ones whose bone or renderer is gone. It then sends the cut arrays to each
 * material, but only when they changed. MoveTo hands the records over to another body root.
 */
using ValheimClassObelisk.Marks;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// A bleed that is not waiting for another strike. Each cut is an anchor, recomputed from its bone
    /// every frame, so it rides the walk, the run and the limp as they come.
    /// </summary>
    internal sealed class BodyWounds : MonoBehaviour
    {
        /// <summary>
        /// One wound, shared by reference between _cuts or _holes and the Skin lists that draw it.
        /// Roll is in radians, Length and Width are in metres, Shape indexes the wound sheet
        /// (0..7), and Open grows toward 1 only while Live.
        /// </summary>
        private sealed class Cut
        {
            public BodyAnchors.Anchor Anchor;
            public float Roll;
            public float Length;
            public float Width;
            public float Gape;
            public float Shape;
            public float Open;
            public bool Live;
            public bool Fur;
            // A hole keeps a fixed axis in its bone's space and a seed for its ragged rim.
            public bool Hole;
            public bool Skinned;
            public Vector3 Axis;
            public float Seed;
            // Until when this opening keeps bleeding without anything else feeding it.
            public float BleedsUntil;
        }

        /// <summary>
        /// The wound layer for one source renderer. The first 32 entries of Cuts go to Material and
        /// entries 32..63 go to ExtraMaterial, so a cut's place in the list decides whether it is
        /// drawn and on which layer.
        /// </summary>
        private sealed class Skin
        {
            public Renderer Source;
            public GameObject Object;
            public Material Material;
            // A second clone that draws the cuts past the first layer's limit. null while it is not needed.
            public GameObject ExtraObject;
            public Material ExtraMaterial;
            // What has already gone to each material, so a frame with nothing new to draw sends it nothing at all.
            public readonly Given Drawn = new Given();
            public readonly Given ExtraDrawn = new Given();
            public readonly System.Collections.Generic.List<Cut> Cuts = new System.Collections.Generic.List<Cut>();
        }

        /// <summary>
        /// A copy of the arrays last sent to one material. It starts with Count 0, so a layer that
        /// has never had a cut compares as unchanged and sends nothing.
        /// </summary>
        private sealed class Given
        {
            public int Count;
            public Vector4[] A, B, C, D;

            public bool Same(int count, Vector4[] a, Vector4[] b, Vector4[] c, Vector4[] d)
            {
                // A different count is always a change. With an equal count, only the first count
                // entries are compared, because entries past it are stale scratch data.
                if (count != Count) return false;
                for (int i = 0; i < count; i++)
                {
                    if (!a[i].Equals(A[i]) || !b[i].Equals(B[i]) || !c[i].Equals(C[i]) || !d[i].Equals(D[i])) return false;
                }
                return true;
            }

            public void Keep(int count, Vector4[] a, Vector4[] b, Vector4[] c, Vector4[] d)
            {
                // The arrays are sized for a whole layer the first time, so later copies never
                // need to grow them.
                if (A == null)
                {
                    A = new Vector4[MaxCuts]; B = new Vector4[MaxCuts];
                    C = new Vector4[MaxCuts]; D = new Vector4[MaxCuts];
                }
                System.Array.Copy(a, A, count);
                System.Array.Copy(b, B, count);
                System.Array.Copy(c, C, count);
                System.Array.Copy(d, D, count);
                Count = count;
            }
        }

        /// <summary>
        /// This is the per-layer limit and the size of every array sent to a material. MaxSkinCuts
        /// is two layers' worth.
        /// </summary>
        private const int MaxCuts = 32;
        private const int MaxSkinCuts = 64;
        // How long a strike keeps a body without an owner bleeding.
        private const float BodyBleedSeconds = 4f;
        private const int Shapes = 8;
        // The shape for a long tear dragged along the limb.
        private const int Gouge = 7;
        private const float GougeLength = 0.75f;
        private const float GougeGape = 0.5f;
        private const float OpenRate = 7f;
        private const float WidenRate = 2.5f;
        private const float GirthToLength = 2.4f;
        private const float ThinLimb = 0.08f;
        private const float Trunk = 0.16f;
        private const float AcrossLimit = 0.9f;
        private const float ReachMargin = 1.3f;
        private const float ReachSlack = 0.03f;
        private const float HeavyRoll = 0.6f;
        private const float FurBelow = 0.8f;
        private const float FurPatch = 1.1f;
        private const float FurRagged = 0.5f;
        private const float HoleRagged = 0.5f;
        private const float HoleLengthMin = 0.85f;
        private const float HoleLengthMax = 1.35f;
        private const float HoleSlimMin = 2.2f;
        private const float HoleSlimMax = 3.4f;
        private const float HoleSoak = 1.35f;
        private const float SameCut = 0.04f;
        private const int MaxHoles = 32;
        // How near, in metres, a new puncture must land to an old hole to deepen it instead.
        private const float SameHole = 0.015f;
        private const int WoundQueue = 3001;
        // How often the shown bleed is checked against what the body is doing.
        private const float LookEvery = 0.2f;
        private const float WetRate = 4f;
        private const float DryRate = 0.4f;
        private const float DriedIntensity = 0.9f;
        private const string HolderName = "ClassFx_wounds";

        /// <summary>
        /// The cuts shown at the bound spots. Keys of 0 or more are slots of the current anchor
        /// set, and negative keys are loose keys handed out by KeyBy.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, Cut> _cuts =
            new System.Collections.Generic.Dictionary<int, Cut>();
        /// <summary>
        /// Ordered oldest first. A re-struck wound moves to the end, and the last _bleedingHoles
        /// entries count as bleeding.
        /// </summary>
        private readonly System.Collections.Generic.List<Cut> _holes = new System.Collections.Generic.List<Cut>();
        /// <summary>
        /// A scratch list of keys, reused so that the dictionary is never changed while it is being
        /// enumerated.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _closed = new System.Collections.Generic.List<int>();
        private readonly System.Collections.Generic.List<Skin> _skins = new System.Collections.Generic.List<Skin>();
        /// <summary>
        /// Scratch arrays filled for one layer at a time before they are compared and sent.
        /// </summary>
        private readonly Vector4[] _a = new Vector4[MaxCuts];
        private readonly Vector4[] _b = new Vector4[MaxCuts];
        private readonly Vector4[] _c = new Vector4[MaxCuts];
        private readonly Vector4[] _d = new Vector4[MaxCuts];
        /// <summary>
        /// How many entries at the end of _holes are pinned and bleeding, as set by PinHoles.
        /// </summary>
        private int _bleedingHoles;

        private static readonly int BloodColor = Shader.PropertyToID("_Color");
        private static readonly int BloodIntensity = Shader.PropertyToID("_Intensity");
        private static readonly int CutCount = Shader.PropertyToID("_CutCount");
        private static readonly int CutA = Shader.PropertyToID("_CutA");
        private static readonly int CutB = Shader.PropertyToID("_CutB");
        private static readonly int CutC = Shader.PropertyToID("_CutC");
        private static readonly int CutD = Shader.PropertyToID("_CutD");

        private Character _owner;
        private float _scale = 1f;
        public float NextLength { get; set; } = 1f;

        private BodySpots _spots;
        private FxAttachment _attachment;
        private float _severity;
        private float _wanted;
        private Color _blood;
        private Color _dried;
        private float _fresh;
        /// <summary>
        /// _fresh stays within 0..1, so -1 never matches it and forces a recolour on the next shown
        /// frame.
        /// </summary>
        private float _shownFresh = -1f;
        private float _nextLook;
        /// <summary>
        /// The player fade factor, from 1 down to 0. It scales each cut's open value in the packed
        /// data.
        /// </summary>
        private float _left = 1f;
        private bool _onPlayer;
        private float _quietFor;
        // The time until which a strike keeps this body bleeding when it has no owner.
        private float _bodyBleedsUntil = -1f;
        // The anchor set the cuts are keyed by. A new set moves the old cuts onto loose keys.
        private BodyAnchors.Anchor[] _keyedBy;
        /// <summary>
        /// Counts down from -1, so loose keys never clash with each other or with the non-negative
        /// slot keys.
        /// </summary>
        private int _nextLoose = -1;
        // The bleed look last shown for this body.
        public int Shown { get; set; }

        /// <summary>
        /// Only _cuts are measured, not _holes. The result is 0 when there are none.
        /// </summary>
        public float Longest
        {
            get { float a = 0f; foreach (var c in _cuts.Values) a = Mathf.Max(a, c.Length); return a; }
        }

        public int Count { get { return _cuts.Count; } }

        public int Holes { get { return _holes.Count; } }

        public bool Slashed { get; set; }

        /// <summary>The anchors this body's wounds point at, so a move can carry them along.</summary>
        public System.Collections.Generic.IEnumerable<int> Points { get { return _cuts.Keys; } }

        /// <summary>
        /// The body's wound holder, made if there is not one yet.
        /// </summary>
        public static BodyWounds For(Character owner)
        {
            // A null owner returns null. Unlike OnBody, severity, colours and wetness are left at
            // their defaults until SetSeverity, Tint or Bind sets them.
            BodyWounds wounds = Find(owner);
            if (wounds != null || owner == null) return wounds;
            var go = new GameObject(HolderName);
            go.transform.SetParent(owner.transform, false);
            wounds = go.AddComponent<BodyWounds>();
            wounds._owner = owner;
            // The floor keeps the girth-over-scale division in Open finite.
            wounds._scale = Mathf.Max(0.01f, Body.Of(owner).Scale);
            wounds._onPlayer = owner is Player;
            return wounds;
        }

        public static BodyWounds Find(Character owner)
        {
            // Only a direct child with the holder name is looked at.
            Transform holder = owner != null ? owner.transform.Find(HolderName) : null;
            return holder != null ? holder.GetComponent<BodyWounds>() : null;
        }

        public void Tint(Color blood, Color dried)
        {
            // A bound marker keeps the colours it was bound with.
            if (_spots != null) return;
            // Colours take effect only on an unbound holder.
            _blood = blood;
            _dried = dried;
        }

        /// <summary>
        /// A point-shaped strike: opens a hole where the weapon met the body.
        /// </summary>
        public bool Puncture(Character owner, Vector3 point, Vector3 direction, float radius)
        {
            BodyAnchors.Anchor at;
            // When no anchor is found on the body, nothing is opened.
            if (!BodyAnchors.Strike(owner, point, direction, out at)) return false;
            PunctureAt(at, radius);
            return true;
        }

        /// <summary>
        /// Opens a cut where the weapon struck, read along the way it was moving.
        /// </summary>
        public bool CutAt(Character owner, Vector3 point, Vector3 direction)
        {
            BodyAnchors.Anchor at;
            return BodyAnchors.Strike(owner, point, direction, out at) && CutAtAnchor(at);
        }

        /// <summary>
        /// Opens a cut at an anchor, or sets a cut already bleeding close by bleeding again.
        /// </summary>
        public bool CutAtAnchor(BodyAnchors.Anchor at)
        {
            // A cut needs a bone to follow, a renderer to draw on and a positive UV scale.
            if (at.Bone == null || at.Source == null || at.MetresPerUv.x <= 0f) return false;
            Vector3 point = BodyAnchors.Point(at);
            // A non-hole wound within 0.04 m, compared as squared distances, is reused. Moving it
            // to the end makes it newest, so it is the last cut to be dropped and falls within the
            // bleeding range.
            for (int i = 0; i < _holes.Count; i++)
            {
                Cut old = _holes[i];
                if (!old.Hole && old.Anchor.Bone != null &&
                    (BodyAnchors.Point(old.Anchor) - point).sqrMagnitude < SameCut * SameCut)
                {
                    _holes.RemoveAt(i);
                    _holes.Add(old);
                    BleedInBody(old);
                    return true;
                }
            }
            // Open already appends the cut to its skin when there is room. The Insert below only
            // runs when the skin was full (64), and it puts the new cut first so it is drawn, at
            // the cost of the last entry.
            Cut cut = Open(at);
            // Skinned makes LateUpdate drop this wound once its renderer is gone.
            cut.Skinned = true;
            BleedInBody(cut);
            Skin skin = SkinOf(at.Source);
            if (skin != null && !skin.Cuts.Contains(cut))
            {
                skin.Cuts.Insert(0, cut);
                if (skin.Cuts.Count > MaxSkinCuts) skin.Cuts.RemoveAt(skin.Cuts.Count - 1);
            }
            _holes.Add(cut);
            // Over the cap, the oldest non-hole entry goes first, and only when none is left does
            // the oldest hole at index 0 go. Drop takes it off every skin as well.
            while (_holes.Count > MaxHoles)
            {
                int old = _holes.FindIndex(c => !c.Hole);
                int drop = old >= 0 ? old : 0;
                Drop(_holes[drop]);
                _holes.RemoveAt(drop);
            }
            return true;
        }

        /// <summary>
        /// The wound holder under a body root, made if there is not one yet.
        /// </summary>
        public static BodyWounds OnBody(Transform root, float scale, Color blood, Color dried)
        {
            // For an ownerless body. A new holder starts at full severity and fully dried (_fresh
            // 0). An existing holder is returned as it is, and the arguments are ignored.
            if (root == null) return null;
            Transform t = root.Find(HolderName);
            BodyWounds wounds = t != null ? t.GetComponent<BodyWounds>() : null;
            if (wounds == null)
            {
                var go = new GameObject(HolderName);
                go.transform.SetParent(root, false);
                wounds = go.AddComponent<BodyWounds>();
                wounds._scale = Mathf.Max(0.01f, scale);
                wounds._severity = 1f;
                wounds._wanted = 1f;
                wounds._blood = blood;
                wounds._dried = dried;
                wounds._fresh = 0f;
            }
            return wounds;
        }

        /// <summary>
        /// Opens a hole at an anchor, or deepens a hole already there.
        /// </summary>
        public void PunctureAt(BodyAnchors.Anchor at, float radius)
        {
            // The diameter, scaled halfway toward the body scale. For example, radius 0.05 with
            // scale 2 gives 2 × 0.05 × 1.5 = 0.15 m.
            float width = 2f * radius * Mathf.Lerp(1f, _scale, 0.5f);
            Vector3 point = BodyAnchors.Point(at);
            // A strike that lands on a hole that is already here deepens it rather than opening a
            // second one beside it. The deeper strike wins the length.
            for (int i = 0; i < _holes.Count; i++)
            {
                Cut old = _holes[i];
                if (old.Hole && old.Anchor.Bone != null &&
                    (BodyAnchors.Point(old.Anchor) - point).sqrMagnitude < SameHole * SameHole)
                {
                    // Width is scaled by the same ratio as Length, so the slot keeps its slimness.
                    // For example, Length 0.1 and Width 0.04 struck at 0.15 become 0.15 and 0.06.
                    if (width > old.Length)
                    {
                        old.Width *= width / old.Length;
                        old.Length = width;
                    }
                    _holes.RemoveAt(i);
                    _holes.Add(old);
                    BleedInBody(old);
                    return;
                }
            }
            // Pierce puts the new hole at the front of its skin's list.
            Cut cut = Pierce(at, width);
            BleedInBody(cut);
            _holes.Add(cut);
            while (_holes.Count > MaxHoles)
            {
                int old = _holes.FindIndex(c => !c.Hole);
                // Cuts go first; when none are left the oldest hole is the one that goes.
                int drop = old >= 0 ? old : 0;
                Drop(_holes[drop]);
                _holes.RemoveAt(drop);
            }
        }

        /// <summary>
        /// Pins the newest, still bleeding holes to the spots.
        /// </summary>
        public void PinHoles(BodySpots spots, int bleeding)
        {
            // The clamp keeps the loop inside the list. Clearing first makes the pins match
            // exactly the last N holes, each with a radius of half its width.
            _bleedingHoles = Mathf.Clamp(bleeding, 0, _holes.Count);
            spots.ClearPins();
            for (int i = _holes.Count - _bleedingHoles; i < _holes.Count; i++)
            {
                spots.Pin(_holes[i].Anchor, 0.5f * _holes[i].Width);
            }
        }

        /// <summary>
        /// Keys the cuts by a new anchor set; cuts from the old set are kept under loose keys.
        /// </summary>
        internal void KeyBy(BodyAnchors.Anchor[] anchors)
        {
            // This compares references, so a different array holding the same anchors still
            // rekeys.
            if (anchors == null || anchors == _keyedBy) return;
            // The first set ever bound keeps the existing keys as they are.
            if (_keyedBy != null)
            {
                _closed.Clear();
                // Keys are collected first because the dictionary cannot change during its own
                // enumeration.
                foreach (int n in _cuts.Keys)
                    if (n >= 0) _closed.Add(n);
                foreach (int n in _closed)
                {
                    _cuts[_nextLoose--] = _cuts[n];
                    _cuts.Remove(n);
                }
                _closed.Clear();
            }
            _keyedBy = anchors;
        }

        public void Bind(BodySpots spots, FxAttachment attachment, Color blood, Color dried)
        {
            _spots = spots;
            _attachment = attachment;
            _blood = blood;
            _dried = dried;
            // Forces the new colours onto the materials on the next shown frame.
            _shownFresh = -1f;
        }

        public void SetSeverity(float severity)
        {
            _wanted = Mathf.Clamp01(severity);
        }

        private void LateUpdate()
        {
            // Stopping also covers being unbound. Dropping the references keeps later frames
            // stopping until Bind is called again.
            bool stopping = _spots == null || _attachment == null || _attachment.Stopping;
            if (stopping) { _spots = null; _attachment = null; }

            // Checked every 0.2 s rather than every frame. The look is re-shown only when it
            // differs from Shown.
            if (!stopping && Time.time >= _nextLook)
            {
                _nextLook = Time.time + LookEvery;
                if (BodyStatusFx.BleedLook(_spots.Owner, _spots.Level) != Shown) BodyStatusFx.ShowBleed(_spots);
            }

            // On a player the wounds fade out once nothing has fed them for a while; 0 turns this off.
            if (_onPlayer && BodyFxTune.PlayerMarkSeconds > 0f)
            {
                // Quiet time builds only while stopping and resets once fed again. Past the limit,
                // _left falls at 1/PlayerMarkFade per second, so a fade of 2 takes 2 s. The floor
                // of 0.1 s keeps the division bounded.
                _quietFor = stopping ? _quietFor + Time.deltaTime : 0f;
                bool over = _quietFor > BodyFxTune.PlayerMarkSeconds;
                _left = Mathf.MoveTowards(_left, over ? 0f : 1f,
                    Time.deltaTime / Mathf.Max(0.1f, BodyFxTune.PlayerMarkFade));
                if (over && _left <= 0f)
                {
                    // Destroy takes effect later in the frame, so the rename keeps Find and For
                    // from handing out this dying holder in the meantime.
                    gameObject.name = "ClassFx_wounds_gone";
                    Destroy(gameObject);
                    return;
                }
            }

            // Severity eases at 2.5 per second, so 0 to 1 takes 0.4 s.
            _severity = Mathf.MoveTowards(_severity, _wanted, Time.deltaTime * WidenRate);
            // Fresh while it runs; a cut does not heal, so only its colour moves, slowly.

            bool running = !stopping ||
                (_owner == null && Time.time < _bodyBleedsUntil);
            // Wetting at 4 per second takes 0.25 s, and drying at 0.4 per second takes 2.5 s.
            _fresh = Mathf.MoveTowards(_fresh, running ? 1f : 0f, Time.deltaTime * (running ? WetRate : DryRate));

            // Every cut is marked not live here and set live again below only by a current spot,
            // so cuts at spots no longer listed stop opening.
            foreach (Cut cut in _cuts.Values) cut.Live = false;
            // Rekeying comes before the slot lookups, so slots refer to the anchor set just bound.
            if (!stopping) KeyBy(_spots.Anchors);
            if (!stopping)
            {
                for (int i = 0; i < _spots.SpotCount; i++)
                {
                    BodyAnchors.Anchor at;
                    if (!_spots.Spot(i, out int slot, out at))
                        continue;
                    if (at.Source == null || at.MetresPerUv.x <= 0f) continue;
                    Cut cut;
                    // An existing slot keeps its cut, so its random roll, shape and size stay
                    // fixed across frames.
                    if (!_cuts.TryGetValue(slot, out cut))
                    {
                        cut = Open(at);
                        _cuts[slot] = cut;
                    }
                    cut.Live = true;
                }
            }

            // A hole whose bone is gone, or whose cloth is gone, is taken off.
            int wasBleeding = _holes.Count;
            for (int i = _holes.Count - 1; i >= 0; i--)
            {
                Cut old = _holes[i];
                if (old.Anchor.Bone == null || (old.Anchor.Source == null && old.Skinned))
                {
                    Drop(old);
                    _holes.RemoveAt(i);
                }
            }
            // The bleed look is refreshed only when pruning changed the count and a binding
            // exists.
            if (_holes.Count != wasBleeding && !stopping) BodyStatusFx.ShowBleed(_spots);
            for (int i = 0; i < _holes.Count; i++)
            {
                Cut hole = _holes[i];
                // A hole bleeds while it is among the last _bleedingHoles of a bound body, or
                // while its own timer runs. Open only ever grows, so a wound never closes.
                hole.Live = (!stopping && i >= _holes.Count - _bleedingHoles) ||
                    Time.time < hole.BleedsUntil;
                if (hole.Live) hole.Open = Mathf.MoveTowards(hole.Open, 1f, Time.deltaTime * OpenRate);
            }

            _closed.Clear();
            foreach (var kv in _cuts)
            {
                Cut cut = kv.Value;
                if (cut.Live) cut.Open = Mathf.MoveTowards(cut.Open, 1f, Time.deltaTime * OpenRate);
                // A cut goes once its bone or its renderer is gone, and it is taken off every
                // skin.
                if (cut.Anchor.Bone == null || cut.Anchor.Source == null) _closed.Add(kv.Key);
            }
            foreach (int slot in _closed)
            {
                Cut gone = _cuts[slot];
                _cuts.Remove(slot);
                foreach (Skin skin in _skins) skin.Cuts.Remove(gone);
            }

            // A source that is gone takes its skin with it once no cut is left on it.
            for (int i = _skins.Count - 1; i >= 0; i--)
            {
                // The layer is kept while any cut still refers to it, even after its source
                // renderer is destroyed.
                if (_skins[i].Source == null && _skins[i].Cuts.Count == 0)
                {
                    Discard(_skins[i]);
                    _skins.RemoveAt(i);
                }
            }

            // Hidden skins are neither coloured nor drawn. _shownFresh is not advanced while
            // hidden, so the colour is brought up to date when they show again.
            bool hide = !MarksConfig.ShowWounds || BodySpots.NearnessAt(transform.position) <= 0f;
            bool drying = !Mathf.Approximately(_fresh, _shownFresh);
            foreach (Skin skin in _skins)
            {
                // The active state is set only when it differs from the wanted one.
                if (skin.Object != null && skin.Object.activeSelf == hide) skin.Object.SetActive(!hide);
                if (skin.ExtraObject != null && skin.ExtraObject.activeSelf == hide)
                    skin.ExtraObject.SetActive(!hide);
                if (!hide)
                {
                    if (drying)
                    {
                        Colour(skin.Material);
                        Colour(skin.ExtraMaterial);
                    }
                    Draw(skin);
                }
            }
            if (drying && !hide) _shownFresh = _fresh;
        }

    private Cut Open(BodyAnchors.Anchor anchor)
    {
        // Example with girth 0.12 at scale 1: trunk = InverseLerp(0.08, 0.16, 0.12) = 0.5, so the
        // roll limit lies halfway between the limb and trunk limits, and is cut to 60% when
        // NextLength is over 1.01.
        float wide = _scale;
        bool heavy = NextLength > 1.01f;
        float trunk = Mathf.InverseLerp(ThinLimb, Trunk, anchor.Girth / wide);
        float rollLimit = Mathf.Lerp(BodyFxTune.BleedRollLimb, BodyFxTune.BleedRollTrunk, trunk) *
            (heavy ? HeavyRoll : 1f);
        float roll = Random.Range(-rollLimit, rollLimit);
        // The length comes from girth × 2.4, clamped to the tuned range at this scale, then varied
        // up or down by BleedCutVary.
        float width = Mathf.Clamp(anchor.Girth * GirthToLength, BodyFxTune.BleedCutMin * wide, BodyFxTune.BleedCutMax * wide) *
            Random.Range(1f - BodyFxTune.BleedCutVary, 1f + BodyFxTune.BleedCutVary);
        // A heavy weapon never gets the gouge shape.
        int shape = Random.Range(0, heavy ? Shapes - 1 : Shapes);
        float length = Random.Range(GougeLength, ReachMargin);
        // The gouge is 75% as long and half as wide open as a plain cut would be.
        if (shape == Gouge) { width *= GougeLength; length *= GougeGape; }
        float metres = width * Mathf.Max(1f, NextLength);
        float along = Mathf.Abs(Mathf.Sin(roll * Mathf.Deg2Rad));
        // A cut rolled away from the UV direction is capped so it stays within 90% of the limb's
        // span. For example, girth 0.05 and roll 30° give sin 0.5, so the cap is 0.9 × 0.1 / 0.5 =
        // 0.18 m. Below a sine of 0.05 there is no cap.
        if (along > 0.05f) metres = Mathf.Min(metres, AcrossLimit * anchor.Girth * 2f / along);
        Cut cut = new Cut
        {
            Anchor = anchor, Roll = roll * Mathf.Deg2Rad, Length = metres, Width = Mathf.Min(width, metres),
            Gape = length, Shape = shape, Fur = anchor.Solid < FurBelow
        };
        Skin skin = SkinOf(anchor.Source);
        // A full skin leaves the cut undrawn here. CutAtAnchor makes room for its own cuts, but
        // spot cuts simply go unseen.
        if (skin != null && skin.Cuts.Count < MaxSkinCuts) skin.Cuts.Add(cut);
        return cut;
    }

    // A lunge's point: a slot lying in the surface, along a random axis fixed in the bone's space.
    private Cut Pierce(BodyAnchors.Anchor anchor, float across)
    {
        // Up to 8 random directions are flattened into the surface plane, and one is accepted once
        // its squared length reaches 0.05. Otherwise the last try is kept and normalized below.
        Vector3 normal = anchor.Normal.sqrMagnitude > 1e-8f ? anchor.Normal.normalized : Vector3.up;
        Vector3 axis = Vector3.zero;
        for (int i = 0; i < 8 && axis.sqrMagnitude < 0.05f; i++)
        {
            axis = Random.onUnitSphere;
            axis -= normal * Vector3.Dot(axis, normal);
        }
        // For example, across 0.15 at ×1.0 gives Length 0.15, and with a slimness of 3 it gives
        // Width 0.05.
        float length = across * Random.Range(HoleLengthMin, HoleLengthMax);
        Cut cut = new Cut
        {
            Anchor = anchor,
            Length = length,
            Width = length / Random.Range(HoleSlimMin, HoleSlimMax),
            Gape = 1f,
            Hole = true,
            Skinned = anchor.Source != null,
            Axis = axis.normalized,
            Seed = Random.value
        };
        Skin skin = SkinOf(anchor.Source);
        if (skin != null)
        {
            // The newest hole goes first, so it lands in the drawn first layer. An overflow drops
            // the last entry.
            skin.Cuts.Insert(0, cut);
            if (skin.Cuts.Count > MaxSkinCuts) skin.Cuts.RemoveAt(skin.Cuts.Count - 1);
        }
        return cut;
    }

    // Takes the cut off every skin that draws it.
    private void Drop(Cut cut)
    {
        // The record itself stays in _cuts or _holes. Callers remove it there.
        foreach (Skin skin in _skins) skin.Cuts.Remove(cut);
    }

    // A body with no owner bleeds on its own timer for a few seconds after each strike.
    private void BleedInBody(Cut hole)
    {
        // Only an ownerless body uses timers. Each strike gives 4 s, and the body-wide timer keeps
        // the latest end.
        if (_owner != null) return;
        hole.BleedsUntil = Time.time + BodyBleedSeconds;
        _bodyBleedsUntil = Mathf.Max(_bodyBleedsUntil, hole.BleedsUntil);
    }

    // Draws the first layer, and a second one for the cuts beyond its limit.
    private void Draw(Skin skin)
    {
        // Layer one draws entries 0..31. The second layer is made only when there are more than
        // 32, and once made it keeps being drawn, which sends a count of 0 after the cuts fall
        // back.
        if (skin.Object == null || skin.Material == null) return;
        DrawLayer(skin.Material, skin.Cuts, 0, skin.Drawn);
        if (skin.Cuts.Count > MaxCuts && skin.ExtraObject == null) AddLayer(skin);
        if (skin.ExtraMaterial != null) DrawLayer(skin.ExtraMaterial, skin.Cuts, MaxCuts, skin.ExtraDrawn);
    }

    private void AddLayer(Skin skin)
    {
        // Copying the first material carries over its texture, queue and current colour.
        var material = new Material(skin.Material) { name = "ClassFx_wounds_2" };
        GameObject clone = Clone(transform, skin.Source, material);
        if (clone == null)
        {
            Destroy(material);
            return;
        }
        skin.ExtraObject = clone;
        skin.ExtraMaterial = material;
        _shownFresh = -1f;
    }

    private void DrawLayer(Material material, System.Collections.Generic.List<Cut> cuts, int first, Given drawn)
    {
        // For example, 40 cuts give 32 on the first layer and 8 on the second. A first index past
        // the count gives 0.
        int count = Mathf.Clamp(cuts.Count - first, 0, MaxCuts);
        for (int i = 0; i < count; i++)
        {
            Cut cut = cuts[first + i];
            BodyAnchors.Anchor at = cut.Anchor;
            // The floor keeps a just-opened cut visible and keeps the reciprocals below finite.
            float open = Mathf.Max(cut.Open, 0.05f);
            // Both sizes grow from their starting tuned fractions to full as severity goes from 0
            // to 1.
            float half = 0.5f * cut.Length * open * Mathf.Lerp(BodyFxTune.BleedCutStart, 1f, _severity);
            float gape = 0.5f * cut.Width * open * cut.Gape * Mathf.Lerp(BodyFxTune.BleedGapeStart, BodyFxTune.BleedGapeFull, _severity);
            float angle = at.UvAlong + cut.Roll;
            Vector3 centre = at.Bone != null ? BodyAnchors.Point(at) : Vector3.zero;
            float reach;
            // The kind goes into _c.w: 0 is a plain cut, 1 is fur and 2 is a hole.
            float kind = cut.Fur ? 1f : 0f;
            if (cut.Hole)
            {
                // A hole is drawn in world space: its long and short axes in the surface, scaled to its size.
                Vector3 outward = BodyAnchors.Outward(at);
                // The stored axis is turned by the bone each frame and flattened into the current
                // surface, so the slot follows bending. If it lies along the outward direction, a
                // sideways fallback is used.
                Vector3 along = at.Bone != null ? at.Bone.TransformDirection(cut.Axis) : Vector3.right;
                along -= outward * Vector3.Dot(along, outward);
                along = along.sqrMagnitude > 1e-8f ? along.normalized : Vector3.Cross(outward, Vector3.up).normalized;
                Vector3 side = Vector3.Cross(outward, along);
                float halfLength = Mathf.Max(0.0001f, 0.5f * cut.Length * open);
                float halfWidth = Mathf.Max(0.0001f, 0.5f * cut.Width * open);
                // The axes are stored divided by their half sizes, with the rim seed and
                // raggedness in w.
                _a[i] = new Vector4(along.x / halfLength, along.y / halfLength, along.z / halfLength, cut.Seed);
                _b[i] = new Vector4(side.x / halfWidth, side.y / halfWidth, side.z / halfWidth, HoleRagged);
                // The hole's reach is its half length × 1.35.
                reach = halfLength * HoleSoak;
                kind = 2f;
            }
            else if (cut.Fur)
            {
                _a[i] = new Vector4(at.Uv.x, at.Uv.y, FurRagged, 0f);
                _b[i] = new Vector4(0.55f, 0.9f, 0.5f, 0.85f);
                // For example, half 0.1, Width 0.04 and Length 0.2 give Lerp(0.04, 0.2, 0.4) =
                // 0.104, so the reach is 0.1 × 1.1 × 0.104 / 0.2 ≈ 0.057.
                reach = half * FurPatch * Mathf.Lerp(cut.Width, cut.Length, 0.4f) / Mathf.Max(0.0001f, cut.Length);
            }
            else
            {
                _a[i] = new Vector4(at.Uv.x, at.Uv.y, at.MetresPerUv.x, at.MetresPerUv.y);
                _b[i] = new Vector4(Mathf.Cos(angle), Mathf.Sin(angle), 1f / Mathf.Max(0.0001f, half), 1f / Mathf.Max(0.0001f, gape));
                // The reach is the larger half size × 1.3 plus 0.03 m. For example, half 0.1 gives
                // 0.16.
                reach = Mathf.Max(half, gape) * ReachMargin + ReachSlack;
            }
            // The raw Open, not the floored one, is multiplied by the player fade, so a faded
            // player sends 0.
            _c[i] = new Vector4(at.Mirror, cut.Shape, cut.Open * _left, kind);
            _d[i] = new Vector4(centre.x, centre.y, centre.z, reach);
        }
        // Unchanged data is not sent. The full 32-entry arrays go out, with the count telling how
        // many are real.
        if (drawn.Same(count, _a, _b, _c, _d)) return;
        drawn.Keep(count, _a, _b, _c, _d);
        material.SetFloat(CutCount, count);
        material.SetVectorArray(CutA, _a);
        material.SetVectorArray(CutB, _b);
        material.SetVectorArray(CutC, _c);
        material.SetVectorArray(CutD, _d);
    }

    private void Colour(Material material)
    {
        if (material == null) return;
        // Fully wet shows the blood colour at full intensity, and fully dry shows the dried colour
        // at 90%.
        material.SetColor(BloodColor, Color.Lerp(_dried, _blood, _fresh));
        material.SetFloat(BloodIntensity, BodyFxTune.BleedCutIntensity * Mathf.Lerp(DriedIntensity, 1f, _fresh));
    }

    // The wound layer over a renderer, made the first time a cut lands on it.
    private Skin SkinOf(Renderer source)
    {
        // A null source, missing assets, wounds being switched off or a failed copy all return
        // null. The wound is still recorded but not drawn.
        if (source == null) return null;
        foreach (Skin skin in _skins)
        {
            if (skin.Source == source) return skin;
        }
        Material shader = FxAssets.BodyCuts;
        Texture2D sheet = FxAssets.Texture("fx_wound_sheet");
        if (shader == null || sheet == null || !MarksConfig.ShowWounds) return null;
        var material = new Material(shader) { name = HolderName };
        material.SetTexture("_CutTex", sheet);
        material.SetColor("_Color", _blood);
        material.SetFloat("_Intensity", BodyFxTune.BleedCutIntensity);
        material.SetFloat("_CutCount", 0f);
        material.renderQueue = WoundQueue;
        GameObject clone = Clone(transform, source, material);
        if (clone == null)
        {
            Destroy(material);
            return null;
        }
        var made = new Skin { Source = source, Object = clone, Material = material };
        _skins.Add(made);
        _shownFresh = -1f;
        return made;
    }

    // A copy of the renderer's mesh with every slot drawn in the given material, following the same bones.
    internal static GameObject Clone(Transform holder, Renderer source, Material material)
    {
        // There is at least one slot even when the source has none, and every slot uses the same
        // wound material.
        var materials = new Material[Mathf.Max(1, source.sharedMaterials.Length)];
        for (int i = 0; i < materials.Length; i++) materials[i] = material;

        var skinned = source as SkinnedMeshRenderer;
        if (skinned != null)
        {
            var go = new GameObject("ClassFx_wound_skin");
            go.transform.SetParent(holder, false);
            var renderer = go.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = skinned.sharedMesh;
            // Sharing the bone array makes the copy deform exactly with the source.
            renderer.bones = skinned.bones;
            renderer.rootBone = skinned.rootBone;
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Without a root bone, the copy updates offscreen so that its bounds are computed
            // rather than copied.
            if (skinned.rootBone != null)
            {
                renderer.localBounds = skinned.localBounds;
                renderer.updateWhenOffscreen = skinned.updateWhenOffscreen;
                LimpRig.SleepLike(renderer, skinned);
            }
            else
            {
                renderer.updateWhenOffscreen = true;
            }
            SkinHoles.Tell(renderer, source);
            return go;
        }

        // A static mesh needs a MeshFilter. Its copy is parented to the source so it moves with
        // it.
        var filter = source.GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null) return null;
        var flat = new GameObject("ClassFx_wound_skin");
        flat.transform.SetParent(source.transform, false);
        flat.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
        var meshRenderer = flat.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterials = materials;
        meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        SkinHoles.Tell(meshRenderer, source);
        return flat;
    }

    /// <summary>
    /// Carries a character's wounds over to another body, fully open and no longer bleeding.
    /// </summary>
    public static void MoveTo(Character owner, BodyCarry carry)
    {
        BodyWounds from = Find(owner);
        // Nothing moves without a holder on the owner and a carry root.
        if (from == null || carry == null || carry.Root == null) return;
        Transform t = carry.Root.Find(HolderName);
        BodyWounds to = t != null ? t.GetComponent<BodyWounds>() : null;
        // An existing destination keeps its own scale, colours and wetness.
        if (to == null)
        {
            var go = new GameObject(HolderName);
            go.transform.SetParent(carry.Root, false);
            to = go.AddComponent<BodyWounds>();
            to._scale = from._scale;
            to._severity = from._severity;
            to._wanted = from._severity;
            to._blood = from._blood;
            to._dried = from._dried;
            to._fresh = from._fresh;
        }

        var moved = new System.Collections.Generic.HashSet<Cut>();
        foreach (var kv in from._cuts)
        {
            // A key already taken on the destination, or an anchor the carry cannot move, leaves
            // that cut behind. It is cleared from the source anyway.
            if (!to._cuts.ContainsKey(kv.Key) && carry.Move(ref kv.Value.Anchor))
            {
                kv.Value.Open = 1f;
                kv.Value.Live = false;
                to._cuts[kv.Key] = kv.Value;
                moved.Add(kv.Value);
            }
        }
        foreach (Cut hole in from._holes)
        {
            // Holes move in order until the destination holds 32.
            if (to._holes.Count < MaxHoles && carry.Move(ref hole.Anchor))
            {
                hole.Open = 1f;
                hole.Live = false;
                to._holes.Add(hole);
                moved.Add(hole);
            }
        }
        foreach (Skin skin in from._skins)
        {
            foreach (Cut cut in skin.Cuts)
            {
                // Only moved records are listed again, on the destination's skin for each cut's
                // anchor source after the move, keeping their old order up to 64 per skin.
                Skin into = moved.Contains(cut) ? to.SkinOf(cut.Anchor.Source) : null;
                if (into != null && into.Cuts.Count < MaxSkinCuts) into.Cuts.Add(cut);
            }
            skin.Cuts.Clear();
        }
        from._cuts.Clear();
        from._holes.Clear();
        // Nothing carried counts as pinned and bleeding. The repaint picks up the destination's
        // wetness.
        to._bleedingHoles = 0;
        to._shownFresh = -1f;
    }

    public static void Clear(Character owner)
    {
        BodyWounds wounds = Find(owner);
        // OnDestroy then takes the copies and materials with it.
        if (wounds != null) Destroy(wounds.gameObject);
    }

    private void OnDestroy()
    {
        foreach (Skin skin in _skins) Discard(skin);
        _skins.Clear();
    }

    /// <summary>
    /// Each copy and each material was created by this holder, so all of them are destroyed here.
    /// </summary>
    private static void Discard(Skin skin)
    {
        if (skin.Object != null) Destroy(skin.Object);
        if (skin.Material != null) Destroy(skin.Material);
        if (skin.ExtraObject != null) Destroy(skin.ExtraObject);
        if (skin.ExtraMaterial != null) Destroy(skin.ExtraMaterial);
    }
    }
}
