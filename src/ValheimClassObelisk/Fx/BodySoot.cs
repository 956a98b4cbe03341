/*
 * Keeps scorch marks for one burning creature or carried body and draws them through clones of its
 * meshes. Each frame while it is bound to a BodySpots and a running FxAttachment, it adds a Mark
 * for every new spot and grows existing marks. Once the burn chars, it gives every burning mesh a
 * Skin. Each Skin clones one source renderer with its own copy of FxAssets.BodyCuts, and Draw
 * packs up to 31 marks plus one char mark into four vector arrays for it. MoveTo hands marks and
 * burn time to the holder on a carried body, and a revision counter decides when skins re-upload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk.Marks;

namespace ValheimClassObelisk.Fx
{
    internal sealed class BodySoot : MonoBehaviour
    {
        private static readonly int MarkCount = Shader.PropertyToID("_CutCount");
        private static readonly int MarkA = Shader.PropertyToID("_CutA");
        private static readonly int MarkB = Shader.PropertyToID("_CutB");
        private static readonly int MarkC = Shader.PropertyToID("_CutC");
        private static readonly int MarkD = Shader.PropertyToID("_CutD");
        private static readonly Color Soot = new Color(0.06f, 0.035f, 0.025f, 1f);
        /// <summary>
        /// Array length for every upload. Add caps each skin at 31 marks so the last slot can hold
        /// the char mark.
        /// </summary>
        private const int MaxMarks = 32;
        /// <summary>
        /// Fraction of full radius at which a mark is drawn when it has just appeared.
        /// </summary>
        private const float StartSize = 0.35f;
        private const string HolderName = "ClassFx_soot";
        private readonly Dictionary<int, Mark> _marks = new Dictionary<int, Mark>();
        private readonly List<int> _gone = new List<int>();
        private readonly List<Skin> _skins = new List<Skin>();
        private readonly Vector4[] _a = new Vector4[MaxMarks];
        private readonly Vector4[] _b = new Vector4[MaxMarks];
        private readonly Vector4[] _c = new Vector4[MaxMarks];
        private readonly Vector4[] _d = new Vector4[MaxMarks];
        private float _scale = 1f;
        /// <summary>
        /// Fade multiplier on every mark's strength, running from 1 down to 0. Only the player fade
        /// moves it.
        /// </summary>
        private float _left = 1f;
        /// <summary>
        /// Next key for a mark parked by KeyBy. It counts down from -1, staying below the
        /// zero-or-above keys that KeyBy parks.
        /// </summary>
        private int _nextLoose = -1;
        private BodySpots _spots;
        private FxAttachment _attachment;
        private bool _onPlayer;
        private float _quietFor;
        private float _burnt;
        private BodyAnchors.Anchor[] _keyedBy;
        /// <summary>
        /// Bumped whenever marks are lost or the body is not settled. A skin re-uploads when its
        /// Uploaded value differs.
        /// </summary>
        private int _revision;
        private ValheimClassObelisk.Marks.KeptBody _kept;
        private bool _keptRead;
        private UnityEngine.Matrix4x4 _restPose;
        private const float SettleSeconds = 1f;
        private bool _charSkins;

        /// <summary>How long this body has been burning.</summary>
        public float Burnt { get { return _burnt; } }

        /// <summary>
        /// Char amount computed by BurnRules.Char from burn time, ramp seconds and char seconds.
        /// Any value above zero turns on char skins and the char mark in Draw.
        /// </summary>
        public float Charred
        {
            get
            {
                return BurnRules.Char(
                    _burnt, BodyFxTune.BurnRampSeconds, BodyFxTune.BurnCharSeconds);
            }
        }

        private float _restFrom = -1f;

        /// <summary>The soot holder on a creature, made on first use.</summary>
        public static BodySoot For(Character owner)
        {
            BodySoot soot = Find(owner);
            if (soot != null || owner == null) { return soot; }
            GameObject holder = new GameObject(HolderName);
            holder.transform.SetParent(owner.transform, false);
            soot = holder.AddComponent<BodySoot>();
            soot._scale = Mathf.Max(0.01f, Body.Of(owner).Scale);
            soot._onPlayer = owner is Player;
            return soot;
        }

        public static BodySoot Find(Character owner)
        {
            Transform t = owner != null ? owner.transform.Find(HolderName) : null;
            return t != null ? t.GetComponent<BodySoot>() : null;
        }

        public void Bind(BodySpots spots, FxAttachment attachment)
        {
            _spots = spots;
            _attachment = attachment;
        }

        /// <summary>How many marks this creature carries now.</summary>
        public int Count { get { return _marks.Count; } }

        /// <summary>
        /// Move this creature's marks onto the body carrying it, together with
        /// how long it has burnt.
        /// </summary>
        public static void MoveTo(Character owner, BodyCarry carry)
        {
            BodySoot soot = Find(owner);
            if (soot == null || carry == null || carry.Root == null) { return; }
            // Reuses a soot holder already on the carried body, so repeated moves onto the same
            // body merge.
            Transform found = carry.Root.Find(HolderName);
            BodySoot mine = found != null ? found.GetComponent<BodySoot>() : null;
            if (mine == null)
            {
                GameObject holder = new GameObject(HolderName);
                holder.transform.SetParent(carry.Root, false);
                mine = holder.AddComponent<BodySoot>();
                mine._scale = soot._scale;
            }
            // Keeps the longer burn time, so no burn time is lost in the move.
            mine._burnt = Mathf.Max(mine._burnt, soot._burnt);
            foreach (KeyValuePair<int, Mark> entry in soot._marks)
            {
                Mark mark = entry.Value;
                if (mine._marks.ContainsKey(entry.Key)) { continue; }
                // Move rewrites the anchor inside the Mark object itself, so the same Mark now
                // points at the carried bone and renderer. Marks whose bone or mesh has no match
                // are dropped.
                if (!carry.Move(ref mark.Anchor)) { continue; }
                Skin skin = mine.SkinOf(mark.Anchor.Source);
                if (skin == null || skin.Marks.Count >= MaxMarks) { continue; }
                skin.Marks.Add(mark);
                mine._marks[entry.Key] = mark;
            }
            // When the carried body already counts as charred, every mesh that had a soot skin on
            // the creature gets one on the copy, even if it has no marks.
            if (mine.Charred > 0f)
            {
                foreach (Skin keepSkin in soot._skins)
                {
                    Renderer copy = carry.Mesh(keepSkin.Source);
                    if (copy != null) { mine.SkinOf(copy); }
                }
            }
            // Emptying the creature's lists and bumping both revisions makes each holder re-upload
            // on its next draw. The creature's skins then drop the moved marks.
            soot._marks.Clear();
            foreach (Skin old in soot._skins) { old.Marks.Clear(); }
            soot._revision++;
            mine._revision++;
        }

        public static void Clear(Character owner)
        {
            BodySoot soot = Find(owner);
            if (soot != null) { Destroy(soot.gameObject); }
        }

        private void LateUpdate()
        {
            bool burning = _spots != null && _attachment != null && !_attachment.Stopping;
            // Once the attachment stops or is gone, the bindings are dropped and stay dropped
            // until Bind is called again.
            if (!burning) { _spots = null; _attachment = null; }
            if (burning)
            {
                _burnt += Time.deltaTime;
                if (Charred > 0f) { CharAll(); }
                KeyBy(_spots.Anchors);
                // Growth per frame. With BurnScorchSeconds at 4 and a 0.02 second frame, a mark
                // gains 0.005 per frame and reaches full in 4 seconds.
                float growth = Time.deltaTime / Mathf.Max(0.1f, BodyFxTune.BurnScorchSeconds);
                for (int s = 0; s < _spots.SpotCount; s++)
                {
                    int index;
                    BodyAnchors.Anchor anchor;
                    if (!_spots.Spot(s, out index, out anchor) || anchor.Source == null) { continue; }
                    Mark mark;
                    if (!_marks.TryGetValue(index, out mark))
                    {
                        mark = Add(anchor);
                        // No mark is made when the skin could not be created or already holds 31
                        // marks. The spot is tried again next frame.
                        if (mark == null) { continue; }
                        _marks[index] = mark;
                    }
                    mark.Grown = Mathf.MoveTowards(mark.Grown, 1f, growth);
                }
            }
            if (_onPlayer && BodyFxTune.PlayerMarkSeconds > 0f)
            {
                // The quiet timer resets while burning. After PlayerMarkSeconds of quiet, _left
                // falls to 0 over PlayerMarkFade seconds, and a new burn before removal brings it
                // back up.
                _quietFor = burning ? 0f : _quietFor + Time.deltaTime;
                bool goneFor = _quietFor > BodyFxTune.PlayerMarkSeconds;
                _left = Mathf.MoveTowards(_left, goneFor ? 0f : 1f,
                    Time.deltaTime / Mathf.Max(0.1f, BodyFxTune.PlayerMarkFade));
                if (goneFor && _left <= 0f)
                {
                    // Renaming before the deferred Destroy stops Find, which looks the holder up
                    // by name, from returning this dying holder within the same frame.
                    name = "ClassFx_soot_gone";
                    Destroy(gameObject);
                    return;
                }
            }
            _gone.Clear();
            // Destroyed bones or renderers compare equal to null. Their keys are collected here
            // and removed after the loop, because a dictionary cannot change while it is being
            // enumerated.
            foreach (KeyValuePair<int, Mark> entry in _marks)
            {
                if (entry.Value.Anchor.Bone == null || entry.Value.Anchor.Source == null)
                {
                    _gone.Add(entry.Key);
                }
            }
            foreach (int index in _gone)
            {
                Mark gone = _marks[index];
                _marks.Remove(index);
                foreach (Skin skin in _skins) { skin.Marks.Remove(gone); }
            }
            // An unsettled body re-uploads every frame. A settled one stops uploading until a mark
            // is lost or the body moves again.
            if (_gone.Count > 0 || !Settled(burning)) { _revision++; }
            bool hide = BodySpots.NearnessAt(transform.position) <= 0f;
            foreach (Skin skin in _skins)
            {
                // SetActive is called only when the state differs, and hidden skins also skip
                // Draw.
                if (skin.Object != null && skin.Object.activeSelf == hide) { skin.Object.SetActive(!hide); }
                if (!hide) { Draw(skin); }
            }
        }

        private bool Settled(bool burning)
        {
            // The KeptBody on the parent is looked up once and cached, even when none is found.
            if (!_keptRead)
            {
                _keptRead = true;
                _kept = transform.parent != null
                    ? transform.parent.GetComponent<ValheimClassObelisk.Marks.KeptBody>() : null;
            }
            // Burning bodies, evaporating bodies and holders without a resting KeptBody never
            // count as settled, so a holder on a live creature re-uploads every frame.
            if (burning || _kept == null || !_kept.Resting || _kept.Evaporating) { _restFrom = -1f; return false; }
            Matrix4x4 now = transform.localToWorldMatrix;
            // Matrix equality is exact, so any change of pose restarts the one second timer.
            if (_restFrom < 0f || !now.Equals(_restPose))
            {
                _restPose = now;
                _restFrom = Time.time;
                return false;
            }
            return Time.time - _restFrom >= SettleSeconds;
        }

        private void KeyBy(BodyAnchors.Anchor[] anchors)
        {
            // Only a new anchor array, compared by reference, re-keys the marks. The first array
            // is simply recorded.
            if (anchors == null || anchors == _keyedBy) { return; }
            // On a later array, every mark with a key of zero or above moves to a fresh negative
            // key. New spot indices then start new marks while the old ones stay drawn. For
            // example, keys 0 and 1 become -1 and -2 in some order, and _nextLoose becomes -3.
            if (_keyedBy != null)
            {
                _gone.Clear();
                foreach (int old in _marks.Keys)
                {
                    if (old >= 0) { _gone.Add(old); }
                }
                foreach (int old in _gone)
                {
                    _marks[_nextLoose--] = _marks[old];
                    _marks.Remove(old);
                }
                _gone.Clear();
            }
            _keyedBy = anchors;
        }

        /// <summary>Gives every burning mesh a soot skin once the body chars.</summary>
        private void CharAll()
        {
            if (_charSkins || _spots == null) { return; }
            _charSkins = true;
            foreach (Renderer source in _spots.Sources()) { SkinOf(source); }
        }

        private Mark Add(BodyAnchors.Anchor anchor)
        {
            Skin skin = SkinOf(anchor.Source);
            // Caps at 31 marks, one below MaxMarks, so Draw always has a slot left for the char
            // mark.
            if (skin == null || skin.Marks.Count >= MaxMarks - 1) { return null; }
            Mark mark = new Mark
            {
                Anchor = anchor,
                Radius = BodyFxTune.BurnSootRadius * _scale * UnityEngine.Random.Range(0.8f, 1.3f),
            };
            skin.Marks.Add(mark);
            return mark;
        }

        private void Draw(Skin skin)
        {
            if (skin.Object == null || skin.Material == null) { return; }
            if (skin.Uploaded == _revision && skin.UploadedTune == ClassFxDebug.TuneRevision) { return; }
            int count = Mathf.Min(skin.Marks.Count, MaxMarks - 1);
            float charred = Charred;
            // A skin that has never drawn anything and has no marks or char skips the upload. Once
            // Drawn is nonzero, an empty list is still uploaded so the old marks disappear.
            if (count == 0 && skin.Drawn == 0 && charred <= 0f) { return; }
            float forWhole = BodyFxTune.BurnRampSeconds + BodyFxTune.BurnCharSeconds;
            // Radius multiplier rising from 1 to BurnSootSpread over the whole burn. With 15 ramp
            // and 45 char seconds, 30 seconds of burning gives 1 + 1.2 × 0.5 = 1.6.
            float spread = Mathf.Lerp(1f, BodyFxTune.BurnSootSpread,
                Mathf.Clamp01(_burnt / Mathf.Max(1f, forWhole)));
            for (int i = 0; i < count; i++)
            {
                Mark mark = skin.Marks[i];
                BodyAnchors.Anchor anchor = mark.Anchor;
                Vector3 p = anchor.Bone != null ? BodyAnchors.Point(anchor) : Vector3.zero;
                _a[i] = new Vector4(anchor.Uv.x, anchor.Uv.y, BodyFxTune.BurnSootRagged, 0f);
                _b[i] = new Vector4(BodyFxTune.BurnSootSoft, BodyFxTune.BurnScorch, 1f, 1f);
                // Strength is growth times the fade multiplier, so a fading player's marks thin
                // out together.
                _c[i] = new Vector4(0f, 0f, mark.Grown * _left, 1f);
                // With radius 0.18, spread 1.6 and growth 0.5, the drawn radius is 0.18 × 1.6 ×
                // 0.675 ≈ 0.194.
                _d[i] = new Vector4(p.x, p.y, p.z, mark.Radius * spread
                    * Mathf.Lerp(StartSize, 1f, mark.Grown));
            }
            // The char mark goes after the ordinary ones, centred on the renderer's seen bounds,
            // with BurnCharDark in place of BurnScorch.
            if (charred > 0f && skin.Source != null)
            {
                Bounds b = LimpRig.SeenBounds(skin.Source);
                Vector3 c = b.center;
                _a[count] = new Vector4(0.5f, 0.5f, BodyFxTune.BurnSootRagged, 0f);
                _b[count] = new Vector4(BodyFxTune.BurnSootSoft, BodyFxTune.BurnCharDark, 1f, 1f);
                _c[count] = new Vector4(0f, 0f, charred * _left, 1f);
                // Its radius grows from 0.15 to 1.2 times the bounds' half-diagonal as charring
                // completes. Extents of length 0.5 at charred 0.5 give 0.5 × 1.2 × 0.575 = 0.345.
                _d[count] = new Vector4(c.x, c.y, c.z,
                    b.extents.magnitude * 1.2f * Mathf.Lerp(0.15f, 1f, charred));
                count++;
            }
            skin.Drawn = count;
            skin.Uploaded = _revision;
            skin.UploadedTune = ClassFxDebug.TuneRevision;
            // The full 32-entry arrays are passed every time, which keeps the array size Unity
            // fixes on the first SetVectorArray call. Only the first count entries were written in
            // this call.
            skin.Material.SetFloat(MarkCount, count);
            skin.Material.SetVectorArray(MarkA, _a);
            skin.Material.SetVectorArray(MarkB, _b);
            skin.Material.SetVectorArray(MarkC, _c);
            skin.Material.SetVectorArray(MarkD, _d);
        }

        private Skin SkinOf(Renderer source)
        {
            foreach (Skin existing in _skins)
            {
                if (existing.Source == source) { return existing; }
            }
            Material material = FxAssets.BodyCuts;
            // No skin is made when the cuts material is unavailable or the source is null. Skins
            // are cached only when they are created.
            if (material == null || source == null) { return null; }
            Material copy = new Material(material) { name = HolderName };
            copy.SetColor("_Color", Soot);
            copy.SetFloat("_Intensity", 1f);
            copy.SetFloat("_CutCount", 0f);
            GameObject piece = BodyWounds.Clone(transform, source, copy);
            // If cloning fails, the copy is destroyed and the next call tries again.
            if (piece == null) { Destroy(copy); return null; }
            Skin skin = new Skin { Source = source, Object = piece, Material = copy };
            _skins.Add(skin);
            return skin;
        }

        private void OnDestroy()
        {
            foreach (Skin skin in _skins)
            {
                if (skin.Object != null) { Destroy(skin.Object); }
                if (skin.Material != null) { Destroy(skin.Material); }
            }
            _skins.Clear();
        }

        private sealed class Mark
        {
            public BodyAnchors.Anchor Anchor;
            public float Radius;
            public float Grown;
        }

        private sealed class Skin
        {
            public Renderer Source;
            public GameObject Object;
            public Material Material;
            public readonly List<Mark> Marks = new List<Mark>();
            /// <summary>
            /// -1 never equals a revision, which starts at 0 and only rises, so a new skin uploads
            /// on its first draw.
            /// </summary>
            public int Uploaded = -1;
            public int UploadedTune;
            public int Drawn;
        }
    }
}
