/*
 * Masks a character's own meshes with a dark figure material for a timed veil and lays two cloak
 * layers over them. Apply either extends a running veil or builds a new component that records
 * each body renderer's materials in _swapped before swapping them. Update then rescans twice a
 * second for new renderers and calls Dress, which reclaims slots that other code overwrote and
 * pushes body shape, drift and fade into the veil materials. OnDestroy undoes this: originals go
 * back, figure copies are destroyed, armour slots and hidden marks are restored and the cloak
 * outlines are removed. Active counts live veils.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Veil body. A dark figure material masks the character model while two cloak layers flow over it.
    /// </summary>
    internal sealed class ShadowVeilBody : MonoBehaviour
    {
        /// <summary>
        /// Property ids are resolved once here, and Stand and Look write through them every frame.
        /// </summary>
        private static readonly int FeetId = Shader.PropertyToID("_Feet");
        private static readonly int HeightId = Shader.PropertyToID("_Height");
        private static readonly int AxisId = Shader.PropertyToID("_Axis");
        private static readonly int DriftId = Shader.PropertyToID("_Drift");
        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        private static readonly int ColorCoreId = Shader.PropertyToID("_ColorCore");
        private static readonly int ColorEdgeId = Shader.PropertyToID("_ColorEdge");
        private static readonly int SeedId = Shader.PropertyToID("_Seed");
        private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        private static readonly int PushId = Shader.PropertyToID("_Push");
        private static readonly int FlareId = Shader.PropertyToID("_Flare");
        private static readonly int HoodId = Shader.PropertyToID("_Hood");
        private static readonly int BillowId = Shader.PropertyToID("_Billow");
        private static readonly int EdgeSoftId = Shader.PropertyToID("_EdgeSoft");
        private static readonly int TatterId = Shader.PropertyToID("_Tatter");
        private static readonly int TatterDepthId = Shader.PropertyToID("_TatterDepth");
        private static readonly int TearId = Shader.PropertyToID("_Tear");
        private static readonly int EdgeGlowId = Shader.PropertyToID("_EdgeGlow");
        private static readonly int ShouldersId = Shader.PropertyToID("_Shoulders");
        private static readonly int NoiseScaleId = Shader.PropertyToID("_NoiseScale");
        private static readonly int StretchId = Shader.PropertyToID("_Stretch");
        private static readonly int FlowId = Shader.PropertyToID("_Flow");
        private static readonly int BillowScaleId = Shader.PropertyToID("_BillowScale");
        private static readonly int BillowSpeedId = Shader.PropertyToID("_BillowSpeed");
        /// <summary>
        /// Shadow is the core colour of the figure and the cloak, ShadowMist is the mist's, and
        /// Smoulder is the edge colour that Look gives every layer.
        /// </summary>
        private static readonly Color Shadow = new Color(0.015f, 0.006f, 0.03f, 1f);
        private static readonly Color ShadowMist = new Color(0.03f, 0.012f, 0.06f, 1f);
        private static readonly Color Smoulder = new Color(0.5f, 0.22f, 1f, 1f);
        /// <summary>
        /// Colour of the 1x1 texture that FigureMaterial creates once and shares across all
        /// fallback figure materials.
        /// </summary>
        private static readonly Color OldVeilTint = new Color(0.03f, 0.01f, 0.05f, 0.55f);
        private static Texture2D _oldTint;
        /// <summary>
        /// Private VisEquipment fields read by reflection; each is null when the field is not
        /// found, and every use checks for that first.
        /// </summary>
        private static readonly FieldInfo ChestHash = AccessTools.Field(typeof(VisEquipment), "m_currentChestItemHash");
        private static readonly FieldInfo LegsHash = AccessTools.Field(typeof(VisEquipment), "m_currentLegItemHash");
        private static readonly FieldInfo EmptyChest = AccessTools.Field(typeof(VisEquipment), "m_emptyBodyTexture");
        private static readonly FieldInfo EmptyChestBump = AccessTools.Field(typeof(VisEquipment), "m_emptyBodyBumpTexture");
        private static readonly FieldInfo EmptyLegs = AccessTools.Field(typeof(VisEquipment), "m_emptyLegsTexture");

        /// <summary>
        /// Raised by each Apply that builds a component and lowered in OnDestroy, including when
        /// Apply removes an old veil with DestroyImmediate.
        /// </summary>
        public static int Active { get; private set; }
        private const string CloakKey = "shadow_cloak";
        private const string MistKey = "shadow_mist";
        /// <summary>
        /// The cloak draws before the mist, and VeilFxOrder is one above both.
        /// </summary>
        private const int CloakOrder = 1;
        private const int MistOrder = 2;
        internal const int VeilFxOrder = 3;
        private const float RescanSeconds = 0.5f;

        /// <summary>
        /// _swapped pairs each masked renderer with the materials it should get back; _tracked
        /// holds the same renderers for quick lookup, so Swap never masks one twice.
        /// </summary>
        private readonly List<KeyValuePair<Renderer, Material[]>> _swapped = new List<KeyValuePair<Renderer, Material[]>>();
        private readonly HashSet<Renderer> _tracked = new HashSet<Renderer>();
        /// <summary>
        /// _scratch is reused to read shared materials without allocating; _copies gathers
        /// figure-derived materials that stay on renderers, are styled like the figure and are
        /// destroyed with the veil.
        /// </summary>
        private readonly List<Material> _scratch = new List<Material>();
        private readonly HashSet<Material> _copies = new HashSet<Material>();
        private readonly List<Renderer> _renderers = new List<Renderer>();
        /// <summary>
        /// Mark renderers disabled by HideMarks and enabled again in OnDestroy.
        /// </summary>
        private readonly List<Renderer> _hiddenMarks = new List<Renderer>();
        private VisEquipment _equipment;
        /// <summary>
        /// Armour item hashes taken at Apply; RestoreArmourSlot compares them to see which slots
        /// changed during the veil.
        /// </summary>
        private int _chestHash;
        private int _legsHash;
        private Character _player;
        private Transform _hips;
        private Material _figure;
        /// <summary>
        /// True when the figure has a _Feet property; without it Dress returns at once, so no
        /// reclaiming or shader updates happen.
        /// </summary>
        private bool _cloth;
        private FxOutline _cloak;
        private FxOutline _mist;
        /// <summary>
        /// _started and _until bound the veil in Time.time; _fade is the last fade value, and
        /// _recoveringFade makes it climb back gradually after an extension during fade-out.
        /// </summary>
        private float _started;
        private float _until;
        private float _nextScan;
        private float _fade;
        private bool _recoveringFade;
        /// <summary>
        /// Previous position and smoothed velocity, used by Dress to push the cloak away from the
        /// movement.
        /// </summary>
        private Vector3 _lastPosition;
        private Vector3 _velocity;

        // Hands back the materials a veiled renderer wore before the veil swapped them out.
        internal static bool TryGetOriginalMaterials(Renderer source, out Material[] materials)
        {
            // Finds the nearest veil among the renderer's parents and scans its pairs in order;
            // the array handed back is the veil's own array, not a copy.
            materials = null;
            ShadowVeilBody body = source != null ? source.GetComponentInParent<ShadowVeilBody>() : null;
            if (body == null) return false;
            foreach (KeyValuePair<Renderer, Material[]> pair in body._swapped)
            {
                if (pair.Key == source) { materials = pair.Value; return true; }
            }
            return false;
        }

        public static void Apply(Character player, float seconds)
        {
            if (player == null) return;
            ShadowVeilBody existing = player.GetComponent<ShadowVeilBody>();
            // A veil still running on a living player is only ever lengthened: with 3 s left, a
            // call for 1 s leaves _until alone, while a call for 5 s moves it to now + 5.
            if (existing != null && Time.time < existing._until && !player.IsDead())
            {
                float moved = Time.time + seconds;
                if (moved > existing._until)
                {
                    float left = existing._until - Time.time;
                    // If the extension lands inside the fade-out window, the fade has already
                    // dropped, so _recoveringFade lets Dress raise it over FadeIn instead of
                    // jumping back.
                    existing._recoveringFade |= left < ShadowVeilTune.FadeOut;
                    existing._until = moved;
                }
                return;
            }
            // An expired veil, or one whose owner died, is removed immediately so that its
            // OnDestroy restores the originals before the new veil records them; otherwise the new
            // veil would save the figure as the originals.
            if (existing != null) Object.DestroyImmediate(existing);
            Material figure = FigureMaterial();
            // Without any figure material no component is added and Active stays unchanged.
            if (figure == null) return;
            ShadowVeilBody body = player.gameObject.AddComponent<ShadowVeilBody>();
            body._player = player;
            body._figure = figure;
            body._cloth = figure.HasProperty(FeetId);
            body._started = Time.time;
            body._until = Time.time + seconds;
            body._lastPosition = player.transform.position;
            body._equipment = player.GetComponentInChildren<VisEquipment>();
            if (body._equipment != null)
            {
                // Both hashes stay 0 when the equipment or a reflected field is missing.
                body._chestHash = ChestHash != null ? (int)ChestHash.GetValue(body._equipment) : 0;
                body._legsHash = LegsHash != null ? (int)LegsHash.GetValue(body._equipment) : 0;
            }
            Animator animator = player.GetComponentInChildren<Animator>();
            // Without a humanoid rig, Dress uses the player's root position as the cloak axis.
            body._hips = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Hips) : null;
            // Only renderers on active children are collected; the list is cleared right after use
            // and refilled by each Rescan.
            player.GetComponentsInChildren(false, body._renderers);
            body.Swap();
            body.HideMarks();
            body._renderers.Clear();
            body._nextScan = Time.time + RescanSeconds;
            // Dress runs once here so the layers get their values before the first Update.
            body.Cloak();
            body.Dress();
            Active++;
        }

        // The bodysuit worn under the cloak; falls back to the old black drape while the asset is missing.
        private static Material FigureMaterial()
        {
            // Each call returns a new material owned by one veil, which OnDestroy destroys; IsCopy
            // matches against this material's name, so the name prefix matters.
            Material suit = FxAssets.ShadowCloak;
            if (suit != null) return new Material(suit) { name = "ClassFx_shadow_veil_figure" };
            Material fallback = FxAssets.Mat("__shadow_veil", false);
            if (fallback == null) return null;
            // The tint texture is made once and reused by every fallback figure.
            if (_oldTint == null)
            {
                _oldTint = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "ClassFx_shadow_veil_tint" };
                _oldTint.SetPixel(0, 0, OldVeilTint);
                _oldTint.Apply();
            }
            return new Material(fallback) { name = "ClassFx_shadow_veil", mainTexture = _oldTint };
        }

        /// <summary>
        /// Masks mesh and skinned mesh renderers that are not yet tracked and not part of a ClassFx
        /// effect. Every slot gets the single figure material, so the slot count is unchanged, and
        /// the old array is recorded first for OnDestroy.
        /// </summary>
        private void Swap()
        {
            foreach (Renderer renderer in _renderers)
            {
                if (!(renderer is SkinnedMeshRenderer || renderer is MeshRenderer)) continue;
                if (_tracked.Contains(renderer) || IsEffect(renderer.transform)) continue;
                Material[] originals = renderer.sharedMaterials;
                Material[] masked = new Material[originals.Length];
                for (int i = 0; i < masked.Length; i++) masked[i] = _figure;
                _tracked.Add(renderer);
                _swapped.Add(new KeyValuePair<Renderer, Material[]>(renderer, originals));
                renderer.sharedMaterials = masked;
            }
        }

        /// <summary>
        /// Drops pairs whose renderer was destroyed, then masks renderers that have appeared since
        /// the last pass and hides any new marks.
        /// </summary>
        private void Rescan()
        {
            for (int i = _swapped.Count - 1; i >= 0; i--)
            {
                // Unity's overloaded == makes a destroyed renderer compare equal to null.
                if (_swapped[i].Key == null) _swapped.RemoveAt(i);
            }
            _tracked.RemoveWhere(delegate (Renderer renderer) { return renderer == null; });
            _player.GetComponentsInChildren(false, _renderers);
            Swap();
            HideMarks();
            _renderers.Clear();
        }

        /// <summary>
        /// A copy is any material other than the figure itself that uses the figure's shader and
        /// whose name begins with the figure's name.
        /// </summary>
        private bool IsCopy(Material material)
        {
            return material != null && material != _figure && material.shader == _figure.shader &&
                material.name.StartsWith(_figure.name, System.StringComparison.Ordinal);
        }

        // Keep unrelated child-mesh updates while replacing only our stable background copies.
        private void Reclaim()
        {
            for (int r = 0; r < _swapped.Count; r++)
            {
                Renderer renderer = _swapped[r].Key;
                if (renderer == null) continue;
                renderer.GetSharedMaterials(_scratch);
                // A renderer whose slots all hold the figure or a copy is still fully masked and
                // is skipped, and newly seen copies are remembered on the way.
                bool restored = true;
                foreach (Material material in _scratch)
                {
                    if (material == _figure || _copies.Contains(material)) continue;
                    if (IsCopy(material)) _copies.Add(material);
                    else { restored = false; break; }
                }
                if (restored) continue;
                // Otherwise other code has overwritten a slot. A slot holding a foreign material
                // records it as the new original, a masked slot keeps the old original, and every
                // slot except a known copy is masked again. For example, originals [A, B] and
                // current [C, figure] give remembered [C, B] and repaired [figure, figure].
                Material[] originals = _swapped[r].Value;
                Material[] remembered = new Material[_scratch.Count];
                Material[] repaired = new Material[_scratch.Count];
                for (int i = 0; i < remembered.Length; i++)
                {
                    Material material = _scratch[i];
                    if (material != null && material != _figure && !IsCopy(material)) remembered[i] = material;
                    else
                    {
                        // A slot beyond the old originals has nothing to restore and records null.
                        remembered[i] = i < originals.Length ? originals[i] : null;
                        if (IsCopy(material)) _copies.Add(material);
                    }
                    // A null slot is not a copy, so it is masked as well.
                    repaired[i] = _copies.Contains(material) ? material : _figure;
                }
                // Replacing the pair makes OnDestroy restore the latest non-veil materials.
                _swapped[r] = new KeyValuePair<Renderer, Material[]>(renderer, remembered);
                renderer.sharedMaterials = repaired;
            }
            _scratch.Clear();
        }

        // Stuck projectiles and wound marks would show through a veil that is not fully solid, so hide them.
        private void HideMarks()
        {
            // Marks are hidden only while Seen is below 1. Disabled renderers are still collected,
            // so skipping them keeps a mark from being added twice across rescans.
            if (ShadowVeilTune.Seen(_player) >= 1f) return;
            foreach (Renderer renderer in _renderers)
            {
                if (_tracked.Contains(renderer) || !renderer.enabled || !IsMark(renderer.transform)) continue;
                renderer.enabled = false;
                _hiddenMarks.Add(renderer);
            }
        }

        private bool IsMark(Transform node)
        {
            // Checks the node and its parents, up to but not including the player root, for the
            // stuck, thrown or wound name markers.
            for (Transform current = node; current != null && current != _player.transform; current = current.parent)
            {
                string name = current.name;
                if (name.StartsWith("ClassFx_stuck", System.StringComparison.Ordinal) ||
                    name.StartsWith("ClassFx_thrown", System.StringComparison.Ordinal) ||
                    name == "ClassFx_wound_skin") return true;
            }
            return false;
        }

        private void Cloak()
        {
            // Both layers come from one prototype and differ only in sorting order and in the
            // values Dress gives them; without the asset no layers exist and Dress skips them.
            Material protoype = FxAssets.ShadowCloak;
            if (protoype == null) return;
            _cloak = FxOutline.AttachMaterial(_player, CloakKey, protoype, false);
            _mist = FxOutline.AttachMaterial(_player, MistKey, protoype, false);
            if (_cloak != null) _cloak.SetSortingOrder(CloakOrder);
            if (_mist != null) _mist.SetSortingOrder(MistOrder);
        }

        /// <summary>
        /// Any ClassFx-prefixed node between the renderer and the player marks it as an effect, so
        /// Swap leaves the cloak, the marks and other effects unmasked.
        /// </summary>
        private bool IsEffect(Transform node)
        {
            for (Transform current = node; current != null && current != _player.transform; current = current.parent)
            {
                if (current.name.StartsWith("ClassFx", System.StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private void Update()
        {
            // Destroy is deferred to the end of the frame, and OnDestroy then restores everything.
            if (_player == null || _player.IsDead() || Time.time >= _until)
            {
                Object.Destroy(this);
                return;
            }
            // Rescan runs at most once per RescanSeconds, while Dress runs every frame.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + RescanSeconds;
                Rescan();
            }
            Dress();
        }

        // Feeds the cloth layers the body's feet, height, hip axis, wind drift and fade each frame.
        private void Dress()
        {
            if (!_cloth) return;
            Reclaim();
            Body body = Body.Of(_player);
            // The feet height is the bottom of the body: a centre at y 1.0 with height 1.8 gives
            // 0.1.
            float feet = body.Centre.y - body.Height * 0.5f;
            Vector3 hips = _hips != null ? _hips.position : _player.transform.position;
            float dt = Time.deltaTime;
            // A near-zero frame time, such as while paused, skips the velocity update rather than
            // dividing by it.
            if (dt > 0.00001f)
            {
                Vector3 velocity = (_player.transform.position - _lastPosition) / dt;
                // Frame-rate independent smoothing: toward a constant velocity, one 20 ms step
                // with weight 1 − e^(−k·dt) lands where two 10 ms steps do.
                _velocity = Vector3.Lerp(_velocity, velocity, 1f - Mathf.Exp(-ShadowVeilTune.DriftSmooth * dt));
                _lastPosition = _player.transform.position;
            }
            // The cloak trails opposite to horizontal motion: with DriftSeconds 0.1, running at 6
            // m/s along +x gives (−0.6, 0, 0), which ClampMagnitude then caps at DriftMost.
            Vector3 blown = new Vector3(-_velocity.x, 0f, -_velocity.z) * ShadowVeilTune.DriftSeconds;
            Vector3 drift = Vector3.ClampMagnitude(blown, ShadowVeilTune.DriftMost);
            // fadeIn rises from 0 to 1 over FadeIn after the start, fadeOut falls from 1 to 0 over
            // the last FadeOut seconds, and the smaller value wins; the 0.01 floor avoids dividing
            // by a zero tune value.
            float fadeIn = Mathf.Clamp01((Time.time - _started) / Mathf.Max(0.01f, ShadowVeilTune.FadeIn));
            float fadeOut = Mathf.Clamp01((_until - Time.time) / Mathf.Max(0.01f, ShadowVeilTune.FadeOut));
            float answered = Mathf.Min(fadeIn, fadeOut);
            // While recovering, a rising target is approached gradually: with FadeIn 0.5, a fade
            // of 0.4 climbs 2 per second and reaches 1 in 0.3 s, then recovery ends. A falling
            // target applies at once.
            _fade = _recoveringFade && answered > _fade
                ? Mathf.MoveTowards(_fade, answered, dt / Mathf.Max(0.01f, ShadowVeilTune.FadeIn))
                : answered;
            if (_fade >= answered) _recoveringFade = false;
            // Seen scales the opacity of every layer.
            float seen = ShadowVeilTune.Seen(_player);
            // The figure and its copies get the core look with no drift, push or tatter, so they
            // keep to the body shape.
            Stand(_figure, feet, body.Height, hips, Vector3.zero, _fade);
            Look(_figure, Shadow, 1.7f, ShadowVeilTune.CoreOpacity * seen, 0f, 0f, 0f, 0f, ShadowVeilTune.CoreEdgeSoft, 0f, 0f, 0f, 0f);
            foreach (Material copy in _copies)
            {
                Stand(copy, feet, body.Height, hips, Vector3.zero, _fade);
                Look(copy, Shadow, 1.7f, ShadowVeilTune.CoreOpacity * seen, 0f, 0f, 0f, 0f, ShadowVeilTune.CoreEdgeSoft, 0f, 0f, 0f, 0f);
            }
            if (_cloak != null)
            {
                // The cloak takes the drift as computed; the mist below takes 1.6 times it, with
                // its own colour and seed.
                Stand(_cloak.Look, feet, body.Height, hips, drift, _fade);
                Look(_cloak.Look, Shadow, 0f, ShadowVeilTune.CloakOpacity * seen,
                    ShadowVeilTune.CloakPush, ShadowVeilTune.CloakFlare, ShadowVeilTune.CloakHood,
                    ShadowVeilTune.CloakBillow, ShadowVeilTune.CloakEdgeSoft, ShadowVeilTune.CloakTatter,
                    ShadowVeilTune.CloakTatterDepth, ShadowVeilTune.CloakTear, ShadowVeilTune.CloakGlow);
            }
            if (_mist != null)
            {
                Stand(_mist.Look, feet, body.Height, hips, drift * 1.6f, _fade);
                Look(_mist.Look, ShadowMist, 4.2f, ShadowVeilTune.MistOpacity * seen,
                    ShadowVeilTune.MistPush, ShadowVeilTune.MistFlare, ShadowVeilTune.MistHood,
                    ShadowVeilTune.MistBillow, ShadowVeilTune.MistEdgeSoft, ShadowVeilTune.MistTatter,
                    ShadowVeilTune.MistTatterDepth, ShadowVeilTune.MistTear, ShadowVeilTune.MistGlow);
            }
        }

        /// <summary>
        /// Writes the body frame shared by all veil layers. Only the hips' x and z reach _Axis,
        /// packed into the first two components, and the drift passes with w set to zero.
        /// </summary>
        private static void Stand(Material layer, float feet, float height, Vector3 axis, Vector3 drift, float fade)
        {
            if (layer == null) return;
            layer.SetFloat(FeetId, feet);
            layer.SetFloat(HeightId, height);
            layer.SetVector(AxisId, new Vector4(axis.x, axis.z, 0f, 0f));
            layer.SetVector(DriftId, drift);
            layer.SetFloat(FadeId, fade);
        }

        /// <summary>
        /// Sets a layer's look; edge softness is floored at 0.01 and stretch at 1, and the
        /// shoulder, strip, flow and billow values come from ShadowVeilTune alike for every layer.
        /// </summary>
        private static void Look(Material layer, Color colour, float seed, float opacity,
            float push, float flare, float hood, float billow, float edgeSoft, float tatter,
            float tatterDepth, float tear, float glow)
        {
            if (layer == null) return;
            layer.SetColor(ColorCoreId, colour);
            layer.SetColor(ColorEdgeId, Smoulder);
            layer.SetFloat(SeedId, seed);
            layer.SetFloat(OpacityId, opacity);
            layer.SetFloat(PushId, push);
            layer.SetFloat(FlareId, flare);
            layer.SetFloat(HoodId, hood);
            layer.SetFloat(BillowId, billow);
            layer.SetFloat(EdgeSoftId, Mathf.Max(0.01f, edgeSoft));
            layer.SetFloat(TatterId, tatter);
            layer.SetFloat(TatterDepthId, tatterDepth);
            layer.SetFloat(TearId, tear);
            layer.SetFloat(EdgeGlowId, glow);
            layer.SetFloat(ShouldersId, ShadowVeilTune.Shoulders);
            layer.SetFloat(NoiseScaleId, ShadowVeilTune.Strips);
            layer.SetFloat(StretchId, Mathf.Max(1f, ShadowVeilTune.Stretch));
            layer.SetFloat(FlowId, ShadowVeilTune.Flow);
            layer.SetFloat(BillowScaleId, ShadowVeilTune.BillowScale);
            layer.SetFloat(BillowSpeedId, ShadowVeilTune.BillowSpeed);
        }

        private void OnDestroy()
        {
            foreach (KeyValuePair<Renderer, Material[]> pair in _swapped)
            {
                if (pair.Key == null) continue;
                // Copies are gathered from each renderer just before its originals go back, so
                // they are still destroyed below; the _figure check guards IsCopy, which reads the
                // figure's shader.
                pair.Key.GetSharedMaterials(_scratch);
                pair.Key.sharedMaterials = pair.Value;
                foreach (Material material in _scratch)
                {
                    if (_figure != null && IsCopy(material)) _copies.Add(material);
                }
            }
            _scratch.Clear();
            _swapped.Clear();
            _tracked.Clear();
            // The copies of the figure material belong to the veil, so release them with it.
            foreach (Material copy in _copies)
            {
                if (copy != null) Object.Destroy(copy);
            }
            _copies.Clear();
            // Repaint the armour slots only while the player's scene is still loaded.
            if (_equipment != null && gameObject.scene.isLoaded)
            {
                // The chest passes an empty-normal field but the legs pass none, so a bare legs
                // slot has its normal map cleared.
                RestoreArmourSlot(ChestHash, _chestHash, "_ChestTex", "_ChestBumpMap", "_ChestMetal", EmptyChest, EmptyChestBump);
                RestoreArmourSlot(LegsHash, _legsHash, "_LegsTex", "_LegsBumpMap", "_LegsMetal", EmptyLegs, null);
            }
            // Marks hidden during the veil are shown again, skipping any that were destroyed
            // meanwhile.
            foreach (Renderer renderer in _hiddenMarks)
            {
                if (renderer != null) renderer.enabled = true;
            }
            _hiddenMarks.Clear();
            // Removing the outlines and spawning the fading puff need the player's scene; the
            // puff's alpha follows Seen as the veil did.
            if (_player != null && gameObject.scene.isLoaded)
            {
                FxOutline.Remove(_player, CloakKey);
                FxOutline.Remove(_player, MistKey);
                GameObject fade = Fx.Root("shadow_veil_out", _player.transform.position + Vector3.up * 0.9f, 1.4f, null, false);
                if (fade != null)
                {
                    Fxh.Puff(fade, new Color(0.03f, 0f, 0.05f, 0.6f * ShadowVeilTune.Seen(_player)), 4, 0.4f, 0.7f, 0.7f, 0.6f, 0.25f);
                }
            }
            // The figure is destroyed only after every renderer has its originals back.
            if (_figure != null) Object.Destroy(_figure);
            Active--;
        }

        // A slot whose item changed is forced to redraw; a slot left bare gets the empty body textures back.
        private void RestoreArmourSlot(FieldInfo hashField, int originalHash,
            string albedo, string normal, string metal, FieldInfo emptyAlbedo, FieldInfo emptyNormal)
        {
            // Does nothing when the slot still holds the item seen at Apply. A different item gets
            // -1 written over its hash; an emptied slot (hash 0) gets the empty-body textures on
            // the body model's material, with the metal map cleared.
            if (hashField == null) return;
            int current = (int)hashField.GetValue(_equipment);
            if (current == originalHash) return;
            if (current != 0) hashField.SetValue(_equipment, -1);
            else
            {
                // Reading .material gives the body model its own material instance, which is the
                // one that receives the textures.
                Material target = _equipment.m_bodyModel != null ? _equipment.m_bodyModel.material : null;
                if (target == null) return;
                if (emptyAlbedo != null && target.HasProperty(albedo)) target.SetTexture(albedo, (Texture)emptyAlbedo.GetValue(_equipment));
                if (target.HasProperty(normal)) target.SetTexture(normal, (Texture)(emptyNormal != null ? emptyNormal.GetValue(_equipment) : null));
                if (target.HasProperty(metal)) target.SetTexture(metal, null);
            }
        }

        /// <summary>
        /// Builds a one-line status, for example "veil: 4 meshes dark, cloak 2 pieces, mist 2
        /// pieces, left 3.2 s, speed 0.0, drawn 0.80 solid".
        /// </summary>
        public static string Describe(Character player)
        {
            ShadowVeilBody body = player != null ? player.GetComponent<ShadowVeilBody>() : null;
            if (body == null) return "no veil (active " + Active + ")";
            return "veil: " + body._swapped.Count + " meshes dark, cloak " +
                (body._cloak != null ? body._cloak.Pieces + " pieces" : "none") + ", mist " +
                (body._mist != null ? body._mist.Pieces + " pieces" : "none") + ", left " +
                Mathf.Max(0f, body._until - Time.time).ToString("0.0") + " s, speed " +
                body._velocity.magnitude.ToString("0.0") + ", drawn " +
                ShadowVeilTune.Seen(player).ToString("0.00") + " solid";
        }
    }
}
