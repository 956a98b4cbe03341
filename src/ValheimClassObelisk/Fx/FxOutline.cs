/*
 * Draws an outline or shell over a character by cloning its mesh renderers into child objects that
 * all render with one owned material. A static registry keeps at most one live outline per
 * character and key. The Attach methods build the material, register the component and run
 * Rebuild, which asks Eligible for the renderers to cover and makes one clone per renderer. Each
 * frame Update checks that the owner and any watched status effect still exist, animates the
 * intensity for pulsing outlines, and rescans on a timer so clones follow changes in what is
 * rendered. Eligible walks either the held items only, or the whole body minus attachment points,
 * lower LODs, capes and its own clones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Each instance lives on its own child GameObject of the owner; destroying that object runs
    /// OnDestroy, which removes the clones, the registry entry and the material copy.
    /// </summary>
    internal sealed class FxOutline : MonoBehaviour
    {
        /// <summary>
        /// Seconds between renderer rescans: AttachMaterial picks 0.5 for Player owners and 4 for
        /// other characters, while the other Attach methods keep the 0.5 default of _rescanEvery.
        /// </summary>
        private const float PlayerRescanSeconds = 0.5f;
        private const float CreatureRescanSeconds = 4f;

        /// <summary>
        /// Keyed by KeyFor, so one character can hold several outlines under different keys but
        /// only one per key; entries leave through Remove, or through Unregister when the component
        /// is destroyed or Update ends it.
        /// </summary>
        private static readonly Dictionary<string, FxOutline> Live = new Dictionary<string, FxOutline>();
        /// <summary>
        /// Resolved by assembly-qualified name; when this is null, IsCape looks the component up by
        /// its name string instead.
        /// </summary>
        private static readonly Type ClothType = Type.GetType("UnityEngine.Cloth, UnityEngine.ClothModule");
        /// <summary>
        /// Private VisEquipment fields read by reflection in HeldItems and Eligible; a null
        /// FieldInfo just skips that lookup.
        /// </summary>
        private static readonly FieldInfo RightItem = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static readonly FieldInfo ShoulderItems = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");
        /// <summary>
        /// Cache of shader property ids for the string-based Set methods, shared by all instances.
        /// </summary>
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");

        private Character _player;
        private bool _skinHoles;
        private string _key;
        private Material _material;
        private float _intensity;
        private float _pulseHz;
        private bool _heartbeat;
        /// <summary>
        /// Time.time at or after which RescanIfChanged may compare renderers again; zero forces a
        /// scan on the next Update.
        /// </summary>
        private float _nextScan;
        private int _sortingOrder;
        private bool _shieldOnly;
        private bool _weaponsOnly;
        /// <summary>
        /// Zero means no status watch (see Watch); _until is the expiry time, used only when the
        /// owner is not owned by this client.
        /// </summary>
        private int _watchHash;
        /// <summary>
        /// False marks shells made by AttachMaterial: they get no intensity pulse, and KeepOn
        /// selects only these.
        /// </summary>
        private bool _animate = true;
        private float _rescanEvery = PlayerRescanSeconds;
        private bool _visible = true;
        private float _until = float.MaxValue;

        /// <summary>
        /// Instance ids of the renderers the current clones were built from, in Eligible order, so
        /// a reordering also counts as a change.
        /// </summary>
        private readonly List<int> _signature = new List<int>();
        /// <summary>
        /// Reused buffers that avoid allocating on every scan; Eligible returns _eligible itself,
        /// so its contents are replaced on the next call.
        /// </summary>
        private readonly List<Renderer> _eligible = new List<Renderer>();
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<Transform> _excluded = new List<Transform>();
        private readonly List<LODGroup> _lodGroups = new List<LODGroup>();
        private readonly HashSet<Renderer> _lower = new HashSet<Renderer>();
        private readonly HashSet<Renderer> _top = new HashSet<Renderer>();
        /// <summary>
        /// One GameObject per covered renderer; Pieces reports how many there are.
        /// </summary>
        private readonly List<GameObject> _clones = new List<GameObject>();

        public int Pieces
        {
            get { return _clones.Count; }
        }

        internal Material Look
        {
            get { return _material; }
        }

        /// <summary>
        /// Example: a character with instance id 1234 and key "glow" gives "1234|glow"; DebugState
        /// strips everything up to the first '|' to show the key.
        /// </summary>
        private static string KeyFor(Character owner, string key)
        {
            return owner.GetInstanceID().ToString() + "|" + key;
        }

        /// <summary>
        /// Returns the registered outline when the owner already has one for this key, so repeat
        /// calls neither duplicate clones nor apply the new colors or intensity. Returns null when
        /// there is no player or no template material.
        /// </summary>
        public static FxOutline Attach(Character player, string key, Color deep, Color rim, float intensity, float pulseHz, bool heartbeat)
        {
            if (player == null)
            {
                return null;
            }

            string liveKey = KeyFor(player, key);
            FxOutline existing;
            // Uses Unity's null test, so an entry whose component was destroyed is replaced rather
            // than returned.
            if (Live.TryGetValue(liveKey, out existing) && existing != null)
            {
                return existing;
            }

            Material template = BrawlerBundledFx.OutlineMaterial();
            if (template == null)
            {
                return null;
            }

            // Parented without keeping world position, so the outline object sits at the owner's
            // origin and is destroyed along with the owner.
            GameObject go = new GameObject("ClassFx_outline_" + key);
            go.transform.SetParent(player.transform, false);
            FxOutline outline = go.AddComponent<FxOutline>();
            outline._player = player;
            outline._key = liveKey;
            outline._intensity = intensity;
            outline._pulseHz = pulseHz;
            outline._heartbeat = heartbeat;
            // The template is copied so color and intensity changes affect only this outline;
            // OnDestroy destroys the copy.
            outline._material = new Material(template) { name = "ClassFx_outline_" + key };
            outline._material.SetColor("_ColorDeep", deep);
            outline._material.SetColor("_ColorRim", rim);
            outline._material.SetFloat("_Intensity", intensity);
            Live[liveKey] = outline;
            // Passing null makes Rebuild call Eligible itself.
            outline.Rebuild(null);
            return outline;
        }

        /// <summary>
        /// Outline limited to renderers under the left hand attach point; see Eligible.
        /// </summary>
        public static FxOutline AttachShield(Character player, string key, Color deep, Color rim, float intensity, float pulseHz)
        {
            return AttachHeld(player, key, deep, rim, intensity, pulseHz, false);
        }

        /// <summary>
        /// Outline limited to the held item instances, or to both hands when none can be read; see
        /// HeldItems.
        /// </summary>
        public static FxOutline AttachWeapons(Character player, string key, Color deep, Color rim, float intensity, float pulseHz)
        {
            return AttachHeld(player, key, deep, rim, intensity, pulseHz, true);
        }

        /// <summary>
        /// Same construction as Attach, but sets exactly one of the two held-item flags and leaves
        /// heartbeat off.
        /// </summary>
        private static FxOutline AttachHeld(Character player, string key, Color deep, Color rim, float intensity, float pulseHz, bool weapons)
        {
            if (player == null)
            {
                return null;
            }

            // Find hands back the stored entry as is; a destroyed component compares equal to null
            // here, so a new outline replaces it.
            FxOutline existing = Find(player, key);
            if (existing != null)
            {
                return existing;
            }

            Material template = BrawlerBundledFx.OutlineMaterial();
            if (template == null)
            {
                return null;
            }

            string liveKey = KeyFor(player, key);
            GameObject go = new GameObject("ClassFx_outline_" + key);
            go.transform.SetParent(player.transform, false);
            FxOutline outline = go.AddComponent<FxOutline>();
            outline._player = player;
            outline._key = liveKey;
            outline._shieldOnly = !weapons;
            outline._weaponsOnly = weapons;
            outline._intensity = intensity;
            outline._pulseHz = pulseHz;
            outline._material = new Material(template) { name = "ClassFx_outline_" + key };
            outline._material.SetColor("_ColorDeep", deep);
            outline._material.SetColor("_ColorRim", rim);
            outline._material.SetFloat("_Intensity", intensity);
            Live[liveKey] = outline;
            outline.Rebuild(null);
            return outline;
        }

        /// <summary>
        /// Ties the outline's life to a status effect. On the owning client Update removes the
        /// outline once the effect is gone; on other clients it removes it the given number of
        /// seconds after this call. Returns this so it can be chained onto an Attach call, and a
        /// hash of zero turns the watch off.
        /// </summary>
        public FxOutline Watch(int statusHash, float seconds)
        {
            _watchHash = statusHash;
            _until = Time.time + seconds;
            return this;
        }

        /// <summary>
        /// Does nothing when the owner is null or no live entry exists; the destroyed object's
        /// OnDestroy then calls Unregister, which finds nothing left to remove.
        /// </summary>
        public static void Remove(Character player, string key)
        {
            string liveKey = player != null ? KeyFor(player, key) : null;
            FxOutline outline;
            if (liveKey != null && Live.TryGetValue(liveKey, out outline) && outline != null)
            {
                Live.Remove(liveKey);
                Destroy(outline.gameObject);
            }
        }

        /// <summary>
        /// Returns the stored entry without Unity's null test, so a destroyed outline that is still
        /// registered comes back as an object that compares equal to null.
        /// </summary>
        public static FxOutline Find(Character player, string key)
        {
            FxOutline outline;
            if (player == null || !Live.TryGetValue(KeyFor(player, key), out outline))
            {
                return null;
            }
            return outline;
        }

        /// <summary>
        /// Order each frame: owner check, then status watch, then either only a rescan for static
        /// shells, or intensity animation followed by a rescan.
        /// </summary>
        private void Update()
        {
            // The owner was destroyed while this object survived, so the outline removes itself.
            if (_player == null)
            {
                Unregister();
                Destroy(gameObject);
                return;
            }

            if (_watchHash != 0)
            {
                // Only the owning client reads the status effect manager, and a missing manager
                // counts as expired; other clients fall back to the _until time set by Watch.
                bool expired = _player.IsOwner()
                    ? _player.GetSEMan() == null || !_player.GetSEMan().HaveStatusEffect(_watchHash)
                    : Time.time > _until;
                if (expired)
                {
                    Unregister();
                    Destroy(gameObject);
                    return;
                }
            }

            if (!_animate)
            {
                RescanIfChanged();
                return;
            }

            // Number of pulse cycles since start: at 2 Hz and Time.time 3.25 it is 6.5.
            float phase = Time.time * _pulseHz;
            float pulse;
            if (_heartbeat)
            {
                // beat is the fractional part, in [0, 1). Two Gaussian bumps at 0.08 and 0.3 of
                // the cycle, the second at 0.7 strength, make a double thump. At beat 0.08 the sum
                // is about 1, so the multiplier is 0.75 + 0.65 = 1.4; at 0.3 it is about 1.2, and
                // away from both bumps it settles at 0.75.
                float beat = phase - Mathf.Floor(phase);
                pulse = Mathf.Exp(-Mathf.Pow((beat - 0.08f) * 14f, 2f)) + 0.7f * Mathf.Exp(-Mathf.Pow((beat - 0.3f) * 14f, 2f));
                pulse = 0.75f + 0.65f * pulse;
            }
            else
            {
                // Smooth sine between 0.7 and 1.0 of the base intensity, for example 0.85 at a
                // whole-number phase.
                pulse = 0.85f + 0.15f * Mathf.Sin(phase * Mathf.PI * 2f);
            }
            // Always scales the stored base intensity, so values from earlier frames never
            // compound.
            _material.SetFloat(IntensityId, _intensity * pulse);
            RescanIfChanged();
        }

        /// <summary>
        /// Runs at most once per _rescanEvery seconds and is skipped while hidden. Clones are
        /// rebuilt only when the ordered list of eligible renderer ids differs from _signature, for
        /// example when a renderer is added, removed or replaced.
        /// </summary>
        private void RescanIfChanged()
        {
            if (!_visible || Time.time < _nextScan)
            {
                return;
            }

            _nextScan = Time.time + _rescanEvery;
            List<Renderer> current = Eligible();
            bool changed = current.Count != _signature.Count;
            for (int i = 0; !changed && i < current.Count; i++)
            {
                changed = current[i].GetInstanceID() != _signature[i];
            }
            if (changed)
            {
                // current is the shared _eligible buffer, which Rebuild uses directly instead of
                // scanning again.
                Rebuild(current);
            }
        }

        /// <summary>
        /// Hiding deactivates the existing clones without destroying them and pauses rescans.
        /// Showing again reactivates them and zeroes _nextScan, so the next Update rescans at once.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (visible == _visible)
            {
                return;
            }

            _visible = visible;
            if (visible)
            {
                _nextScan = 0f;
            }
            foreach (GameObject clone in _clones)
            {
                if (clone != null)
                {
                    clone.SetActive(visible);
                }
            }
        }

        /// <summary>
        /// Creates a non-animated shell from a copy of any given material; no colors or intensity
        /// are set on it. With skinHoles, every clone is passed to SkinHoles.Tell together with its
        /// source renderer.
        /// </summary>
        public static FxOutline AttachMaterial(Character owner, string key, Material source, bool skinHoles = false)
        {
            if (owner == null || source == null)
            {
                return null;
            }

            string liveKey = KeyFor(owner, key);
            FxOutline existing;
            if (Live.TryGetValue(liveKey, out existing) && existing != null)
            {
                return existing;
            }

            GameObject go = new GameObject("ClassFx_outline_" + key);
            go.transform.SetParent(owner.transform, false);
            FxOutline outline = go.AddComponent<FxOutline>();
            outline._player = owner;
            outline._key = liveKey;
            outline._animate = false;
            outline._skinHoles = skinHoles;
            outline._rescanEvery = owner is Player ? PlayerRescanSeconds : CreatureRescanSeconds;
            outline._material = new Material(source) { name = "ClassFx_shell_" + key };
            Live[liveKey] = outline;
            outline.Rebuild(null);
            return outline;
        }

        /// <summary>
        /// Collects every shell outline in the owner's hierarchy, inactive children included, and
        /// hands its material, current eligible renderers and sorting order to BodyShell.Add. Each
        /// Eligible call here refreshes that outline's shared buffer.
        /// </summary>
        public static void KeepOn(Character owner, BodyCarry carry)
        {
            if (owner == null || carry == null)
            {
                return;
            }

            foreach (FxOutline outline in owner.GetComponentsInChildren<FxOutline>(true))
            {
                // The _player check skips shells under this hierarchy that belong to a different
                // character.
                if (outline != null && !outline._animate && outline._material != null && outline._player == owner)
                {
                    BodyShell.Add(carry, outline._material, outline.Eligible(), outline._sortingOrder);
                }
            }
        }

        /// <summary>
        /// Stored for clones that Rebuild creates later, and applied to the existing ones now.
        /// </summary>
        public void SetSortingOrder(int order)
        {
            _sortingOrder = order;
            foreach (GameObject clone in _clones)
            {
                Renderer renderer = clone != null ? clone.GetComponent<Renderer>() : null;
                if (renderer != null)
                {
                    renderer.sortingOrder = order;
                }
            }
        }

        /// <summary>
        /// Each Set method does nothing when the material lacks the property, so one call can
        /// target materials made from different shaders.
        /// </summary>
        public void SetColor(string property, Color value)
        {
            int id = PropertyId(property);
            if (_material != null && _material.HasProperty(id))
            {
                _material.SetColor(id, value);
            }
        }

        public void SetTexture(string property, Texture value)
        {
            int id = PropertyId(property);
            if (_material != null && _material.HasProperty(id))
            {
                _material.SetTexture(id, value);
            }
        }

        public void SetVector(string property, Vector4 value)
        {
            int id = PropertyId(property);
            if (_material != null && _material.HasProperty(id))
            {
                _material.SetVector(id, value);
            }
        }

        public void SetFloat(string property, float value)
        {
            int id = PropertyId(property);
            if (_material != null && _material.HasProperty(id))
            {
                _material.SetFloat(id, value);
            }
        }

        /// <summary>
        /// Caches Shader.PropertyToID per name; the first lookup of a name adds it to the static
        /// table.
        /// </summary>
        private static int PropertyId(string property)
        {
            int id;
            if (!PropertyIds.TryGetValue(property, out id))
            {
                id = Shader.PropertyToID(property);
                PropertyIds[property] = id;
            }
            return id;
        }

        /// <summary>
        /// Removes the entry only while it still points to this instance, so a newer outline
        /// registered under the same key is left alone.
        /// </summary>
        private void Unregister()
        {
            FxOutline outline;
            if (_key != null && Live.TryGetValue(_key, out outline) && outline == this)
            {
                Live.Remove(_key);
            }
        }

        /// <summary>
        /// Runs whether destruction came from Remove, Update or the owner going away, and releases
        /// the clones, the registry entry and the material copy.
        /// </summary>
        private void OnDestroy()
        {
            ClearClones();
            Unregister();
            if (_material != null)
            {
                Destroy(_material);
            }
        }

        private void ClearClones()
        {
            foreach (GameObject clone in _clones)
            {
                if (clone != null)
                {
                    Destroy(clone);
                }
            }
            _clones.Clear();
        }

        /// <summary>
        /// Destroys all current clones and makes one per renderer in pieces, then records their ids
        /// as the signature and schedules the next scan. Every piece must have a mesh, since the
        /// MeshRenderer path reads its MeshFilter directly; Eligible only returns such renderers.
        /// </summary>
        private void Rebuild(List<Renderer> pieces = null)
        {
            ClearClones();
            if (pieces == null)
            {
                pieces = Eligible();
            }

            foreach (Renderer piece in pieces)
            {
                // Every material slot gets the outline material so the clone covers the whole
                // mesh, and a renderer with no materials still gets one slot. Example: a renderer
                // with 3 materials yields an array of three references to _material.
                Material[] materials = new Material[Mathf.Max(1, piece.sharedMaterials.Length)];
                for (int i = 0; i < materials.Length; i++)
                {
                    materials[i] = _material;
                }

                SkinnedMeshRenderer skinned = piece as SkinnedMeshRenderer;
                // Skinned clones share the source's mesh, bone array and root bone, so they deform
                // with the same skeleton while living under this outline object.
                if (skinned != null)
                {
                    GameObject go = new GameObject("ClassFx_outline_piece");
                    go.transform.SetParent(transform, false);
                    SkinnedMeshRenderer clone = go.AddComponent<SkinnedMeshRenderer>();
                    clone.sharedMesh = skinned.sharedMesh;
                    clone.bones = skinned.bones;
                    clone.rootBone = skinned.rootBone;
                    clone.sharedMaterials = materials;
                    clone.shadowCastingMode = ShadowCastingMode.Off;
                    clone.receiveShadows = false;
                    // Keeps the clone skinning even when Unity considers it off screen.
                    clone.updateWhenOffscreen = true;
                    clone.sortingOrder = _sortingOrder;
                    if (_skinHoles)
                    {
                        SkinHoles.Tell(clone, piece);
                    }
                    _clones.Add(go);
                }
                else
                {
                    // For plain meshes the clone is parented under the source renderer with an
                    // identity local transform, so it moves with the source.
                    MeshFilter filter = piece.GetComponent<MeshFilter>();
                    GameObject go = new GameObject("ClassFx_outline_piece");
                    go.transform.SetParent(piece.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    MeshRenderer clone = go.AddComponent<MeshRenderer>();
                    clone.sharedMaterials = materials;
                    clone.shadowCastingMode = ShadowCastingMode.Off;
                    clone.receiveShadows = false;
                    clone.sortingOrder = _sortingOrder;
                    if (_skinHoles)
                    {
                        SkinHoles.Tell(clone, piece);
                    }
                    _clones.Add(go);
                }
            }

            // Clones built while hidden start inactive, matching SetVisible.
            if (!_visible)
            {
                foreach (GameObject clone in _clones)
                {
                    clone.SetActive(false);
                }
            }

            _signature.Clear();
            foreach (Renderer piece in pieces)
            {
                _signature.Add(piece.GetInstanceID());
            }
            // Pushes the next rescan a full period out from this rebuild.
            _nextScan = Time.time + _rescanEvery;
        }

        /// <summary>
        /// Reads the right and left held item instances by reflection and skips any read that
        /// fails. When neither gives an object, returns the two hand attach points instead, which
        /// may themselves be null. A null VisEquipment gives an empty array.
        /// </summary>
        internal static Transform[] HeldItems(VisEquipment vis)
        {
            if (vis == null)
            {
                return new Transform[0];
            }

            List<Transform> held = new List<Transform>();
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    FieldInfo field = i == 0 ? RightItem : LeftItem;
                    object value = field != null ? field.GetValue(vis) : null;
                    GameObject item = value as GameObject;
                    if (item != null)
                    {
                        held.Add(item.transform);
                    }
                }
                catch (Exception)
                {
                }
            }

            if (held.Count == 0)
            {
                held.Add(vis.m_rightHand);
                held.Add(vis.m_leftHand);
            }
            return held.ToArray();
        }

        /// <summary>
        /// Returns the renderers to cover, reusing _eligible. Shield mode walks only the left hand
        /// subtree and weapons mode only the held items; both keep enabled, active renderers that
        /// have a mesh and are not outline objects. Otherwise it takes the whole character minus
        /// equipment attach points, held and shoulder items, renderers found only in lower LODs,
        /// non-mesh renderer types, capes and outline objects.
        /// </summary>
        private List<Renderer> Eligible()
        {
            List<Renderer> result = _eligible;
            result.Clear();
            VisEquipment vis = _player.GetComponent<VisEquipment>();

            if (_shieldOnly || _weaponsOnly)
            {
                // Without a VisEquipment, shield mode gets one null root and weapons mode an empty
                // array, so nothing is covered.
                Transform[] roots = _weaponsOnly
                    ? HeldItems(vis)
                    : new Transform[] { vis != null ? vis.m_leftHand : null };
                foreach (Transform root in roots)
                {
                    if (root == null)
                    {
                        continue;
                    }

                    // Inactive children are not collected, and this overload refills _renderers in
                    // place.
                    root.GetComponentsInChildren(false, _renderers);
                    foreach (Renderer renderer in _renderers)
                    {
                        if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && !IsOurs(renderer.transform) && HasMesh(renderer))
                        {
                            result.Add(renderer);
                        }
                    }
                }
                return result;
            }

            // Subtrees left out of the body pass: every equipment attach point, held item instance
            // and shoulder item.
            List<Transform> excluded = _excluded;
            excluded.Clear();
            if (vis != null)
            {
                Transform[] attachPoints = new Transform[]
                {
                    vis.m_rightHand, vis.m_leftHand, vis.m_backShield, vis.m_backMelee,
                    vis.m_backTwohandedMelee, vis.m_backBow, vis.m_backTool, vis.m_backAtgeir
                };
                foreach (Transform point in attachPoints)
                {
                    if (point != null)
                    {
                        excluded.Add(point);
                    }
                }
                foreach (Transform item in HeldItems(vis))
                {
                    if (item != null)
                    {
                        excluded.Add(item);
                    }
                }
                // Shoulder items are read by reflection; a missing field, an unexpected type or a
                // failed read leaves them out.
                try
                {
                    List<GameObject> shoulderItems = ShoulderItems?.GetValue(vis) as List<GameObject>;
                    if (shoulderItems != null)
                    {
                        foreach (GameObject item in shoulderItems)
                        {
                            if (item != null)
                            {
                                excluded.Add(item.transform);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Computed before _renderers is refilled; LowerLods uses its own buffers.
            HashSet<Renderer> lowerLods = LowerLods(_player);
            _player.GetComponentsInChildren(false, _renderers);
            foreach (Renderer renderer in _renderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || lowerLods.Contains(renderer))
                {
                    continue;
                }
                // Rebuild can only clone skinned and plain mesh renderers, so every other renderer
                // type is dropped.
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer))
                {
                    continue;
                }

                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned != null && skinned.sharedMesh == null)
                {
                    continue;
                }
                if (renderer is MeshRenderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null)
                    {
                        continue;
                    }
                }

                if (!IsUnder(renderer.transform, excluded) && !IsOurs(renderer.transform) && !IsCape(renderer))
                {
                    result.Add(renderer);
                }
            }
            return result;
        }

        /// <summary>
        /// Collects the renderers that appear only in LOD levels below the most detailed one,
        /// across every LODGroup under the owner. Example: LOD0 {A} and LOD1 {A, B} mark only B, so
        /// A is outlined and B is skipped. Groups with fewer than two levels add nothing.
        /// </summary>
        private HashSet<Renderer> LowerLods(Component owner)
        {
            HashSet<Renderer> lower = _lower;
            lower.Clear();
            owner.GetComponentsInChildren(false, _lodGroups);
            foreach (LODGroup group in _lodGroups)
            {
                LOD[] lods = group.GetLODs();
                if (lods.Length < 2)
                {
                    continue;
                }

                HashSet<Renderer> top = _top;
                top.Clear();
                foreach (Renderer renderer in lods[0].renderers)
                {
                    top.Add(renderer);
                }
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer renderer in lods[i].renderers)
                    {
                        if (renderer != null && !top.Contains(renderer))
                        {
                            lower.Add(renderer);
                        }
                    }
                }
            }
            return lower;
        }

        /// <summary>
        /// True for a skinned renderer with a mesh, or a MeshRenderer whose MeshFilter has one;
        /// every other renderer type gives false.
        /// </summary>
        private static bool HasMesh(Renderer renderer)
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                return skinned.sharedMesh != null;
            }

            MeshFilter filter = renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>() : null;
            return filter != null && filter.sharedMesh != null;
        }

        /// <summary>
        /// Walks up to the root and treats anything under an object whose name starts with
        /// "ClassFx_" or "Rage" as an effect object, which keeps clones and other effect meshes
        /// from being outlined again.
        /// </summary>
        private static bool IsOurs(Transform t)
        {
            for (Transform current = t; current != null; current = current.parent)
            {
                string name = current.name;
                if (name.StartsWith("ClassFx_", StringComparison.Ordinal) || name.StartsWith("Rage", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// IsChildOf holds for any descendant, not only direct children.
        /// </summary>
        private static bool IsUnder(Transform t, List<Transform> roots)
        {
            foreach (Transform root in roots)
            {
                if (t == root || t.IsChildOf(root))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A renderer counts as a cape if it has a Cloth component, or if its own name or any
        /// ancestor's, up to but not including the first object with a Character component,
        /// contains "cape" in any case.
        /// </summary>
        private static bool IsCape(Renderer renderer)
        {
            Component cloth = ClothType != null ? renderer.GetComponent(ClothType) : renderer.GetComponent("Cloth");
            if (cloth != null)
            {
                return true;
            }

            for (Transform current = renderer.transform; current != null && current.GetComponent<Character>() == null; current = current.parent)
            {
                if (current.name.IndexOf("cape", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists each live outline's key (the part after the first '|') with its clone count, for
        /// one character or for all when player is null, and gives "no outlines" when nothing
        /// matches.
        /// </summary>
        public static string DebugState(Character player)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, FxOutline> entry in Live)
            {
                if (entry.Value == null)
                {
                    continue;
                }
                if (player == null || entry.Value._player == player)
                {
                    sb.Append(entry.Key.Substring(entry.Key.IndexOf('|') + 1)).Append('=').Append(entry.Value.Pieces).Append(" pieces ");
                }
            }

            if (sb.Length <= 0)
            {
                return "no outlines";
            }
            return sb.ToString();
        }
    }
}
