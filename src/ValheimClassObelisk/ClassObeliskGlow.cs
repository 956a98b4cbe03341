/*
 * Drives the glow of the class obelisks by tinting shared materials according to how many players
 * have each class active. Plaque, wave-band and rune materials are cloned from a template on
 * demand, cached by name or band, and destroyed together on reset. Class counts arrive over a
 * routed RPC as one packed long; they are unpacked into a shared array, and each plaque is then
 * lit to a level derived from its count. A hidden persistent host created by Ensure runs the
 * per-frame work: it registers the RPC, animates the wave, eases plaque glow and copies shared
 * values onto each nearby obelisk's material copies, while the server periodically re-sends the
 * full roster.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValheimClassObelisk
{
    /// <summary>
    /// All state is static, so every obelisk that renders with these shared materials changes
    /// together; the component only exists so that Update runs once per frame on the single host
    /// that Ensure makes.
    /// </summary>
    internal sealed class ClassObeliskGlow : MonoBehaviour
    {
        /// <summary>
        /// Builds a one-line diagnostic of every loaded obelisk's emblem renderers: the name suffix
        /// after "Emblem_", whether the renderer uses the registered plaque, whether it is hidden,
        /// its _Glow, and any property-block overrides. For example, a renderer named
        /// "Plaque_Emblem_Archer" using the registered plaque at rest gives " Archer reg glow
        /// 2.2;".
        /// </summary>
        public static string DebugRunes()
        {
            StringBuilder sb = new StringBuilder();
            // One block is reused for every renderer; GetPropertyBlock overwrites its contents
            // each time, so earlier values do not leak into later entries.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            int emisId    = Shader.PropertyToID("_EmissionColor");
            int colourId  = Shader.PropertyToID("_Color");
            int glowId    = Shader.PropertyToID("_Glow");

            foreach (ClassObeliskNearby nb in ClassObeliskNearby.All)
            {
                if (nb == null)
                {
                    continue;
                }
                sb.Append("obelisk at ").Append(nb.transform.position.ToString("0.0")).Append(':');
                foreach (Renderer r in nb.GetComponentsInChildren<Renderer>(true))
                {
                    string objName = r.gameObject.name ?? "";
                    int idx = objName.IndexOf("Emblem_", StringComparison.OrdinalIgnoreCase);
                    if (idx < 0)
                    {
                        continue;
                    }
                    Material sm = r.sharedMaterial;
                    Material reg;
                    // A matching name is not enough, because only the exact registered instance is
                    // written by the glow code; a same-named copy would stay dark, so it is
                    // reported as OTHER.
                    bool isReg = sm != null && Plaques.TryGetValue(sm.name, out reg) && ReferenceEquals(reg, sm);
                    sb.Append(' ').Append(objName.Substring(idx + "Emblem_".Length))
                      .Append(isReg ? " reg" : " OTHER(" + (sm != null ? sm.name : "none") + ")");
                    if (!r.enabled || !r.gameObject.activeInHierarchy)
                    {
                        sb.Append(" off");
                    }
                    if (sm != null && sm.HasProperty(glowId))
                    {
                        sb.Append(" glow ").Append(sm.GetFloat(glowId).ToString("0.0"));
                    }
                    // A property block overrides the material's values on that renderer alone, so
                    // any values listed here can hide glow changes made to the shared material.
                    if (r.HasPropertyBlock())
                    {
                        r.GetPropertyBlock(block);
                        sb.Append(" BLOCK");
                        if (block.HasColor(emisId))   { sb.Append(" emission ").Append(block.GetColor(emisId).ToString()); }
                        if (block.HasColor(colourId)) { sb.Append(" colour ").Append(block.GetColor(colourId).ToString()); }
                        if (block.HasFloat(glowId))  { sb.Append(" _Glow ").Append(block.GetFloat(glowId).ToString("0.0")); }
                    }
                    sb.Append(';');
                }
                sb.Append(" | ");
            }
            // The fallback appears only when nothing was appended, that is, when the obelisk list
            // is empty or holds only null entries.
            return sb.Length > 0 ? sb.ToString() : "no obelisk loaded";
        }

        /// <summary>
        /// Clients register a handler under this name; its payload is the packed per-class counts
        /// that Unpack reads.
        /// </summary>
        private const string RpcName = "CO_ObeliskClassCounts";
        private const float RecomputeInterval = 2.0f;
        private const float RefreshInterval = 12f;
        // Re-ship the *full* roster to every client periodically, not just when a count changes.
        private const float RosterInterval = 10f;

        private static readonly Color Bronze = new Color(0.86f, 0.62f, 0.26f);
        private static readonly Color BronzeDull = new Color(0.30f, 0.27f, 0.22f);
        /// <summary>
        /// Base colour of the rune; the initial emission is three times this, until SetGlow
        /// rescales it.
        /// </summary>
        private static readonly Color Gold     = new Color(1.0f, 0.84f, 0.42f);

        // ---- the body ------------------------------------------------------------

        private static readonly Color Bone       = new Color(0.90f, 0.86f, 0.76f);
        private static readonly Color BoneShadow = new Color(0.42f, 0.38f, 0.31f);
        private static readonly Color StagRust   = new Color(0.42f, 0.23f, 0.16f);
        private static readonly Color StagRustDeep = new Color(0.22f, 0.10f, 0.07f);
        private static readonly Color EyeRed     = new Color(1.0f, 0.12f, 0.05f);
        private static readonly Color Seam       = new Color(0.30f, 0.62f, 1.0f);

        /// <summary>
        /// The IDs are resolved once so that the per-frame calls do not hash property names again.
        /// </summary>
        private static readonly int GlowProperty = Shader.PropertyToID("_Glow");
        private static readonly int EmissionProperty = Shader.PropertyToID("_EmissionColor");
        private static readonly int ColourProperty = Shader.PropertyToID("_Color");

        // Each plaque is addressed by its class name (material "MAT_Emblem_<name>"), not by order.
        private static readonly Dictionary<string, Material> Plaques =
            new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Material> WeaponMaterials =
            new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled lazily by Glowing; unlike Plaques it compares ordinally and case-sensitively, so
        /// a lookup in another case falls through to the slower scans.
        /// </summary>
        private static readonly Dictionary<string, Material> NamedMaterials =
            new Dictionary<string, Material>(StringComparer.Ordinal);

        /// <summary>
        /// The index of each entry fixes its slot in _counts, _shownGlow and PlaqueKeys and its
        /// 5-bit field in the packed RPC value; ten classes use 50 of the long's 64 bits, and
        /// reordering the list changes what every peer reads.
        /// </summary>
        internal static readonly string[] Classes =
        {
            "Archer", "Assassin", "Brawler", "Bulwark", "Crusher",
            "Executioner", "Lancer", "SwordMaster", "Warlock", "Wizard",
        };

        private static readonly string[] Weapons = { "Sword", "Axe", "Bow", "Mace" };
        // Which classes brighten each weapon material; the caster classes drive the rune.
        private static readonly string[][] WeaponClasses =
        {
            new[] { "SwordMaster", "Lancer" }, new[] { "Executioner", "Brawler" },
            new[] { "Archer", "Assassin" },    new[] { "Crusher", "Bulwark" },
        };
        /// <summary>
        /// Their summed counts drive the rune's glow in ApplySecondary.
        /// </summary>
        private static readonly string[] CasterClasses = { "Warlock", "Wizard" };
        /// <summary>
        /// Precomputed with the same "MAT_Emblem_" prefix used by PlaqueMaterial and
        /// RegisterPlaque, so ApplyPlaque can look plaques up without building strings every frame.
        /// </summary>
        private static readonly string[] PlaqueKeys =
            Array.ConvertAll(Classes, name => "MAT_Emblem_" + name);

        /// <summary>
        /// Holds each material this class creates with new Material, so that ResetPlaques can
        /// destroy them; materials passed to RegisterPlaque are never added.
        /// </summary>
        private static readonly List<Material> OwnedMaterials = new List<Material>();

        /// <summary>
        /// Returns the cached plaque for the class if one exists, whether made here or registered;
        /// otherwise it clones the template, tints it gold, sets its glow to the lit base level and
        /// caches it. The lookup ignores case, so "archer" finds the Archer plaque, and a missing
        /// template with no cached plaque gives null.
        /// </summary>
        internal static Material PlaqueMaterial(string classInternalName, Material template)
        {
            if (Plaques.TryGetValue("MAT_Emblem_" + classInternalName, out Material made) && made != null)
            {
                return made;
            }
            if (template == null)
            {
                return null;
            }
            // This tint stays as the plaque's _Color, so SetGlow later derives the emission from
            // it; at BaseGlow 2.2 the emission becomes the tint times 1.1.
            Color glintTint = new Color(1f, 0.74f, 0.18f);
            Material plaque = new Material(template);
            plaque.name = "MAT_Emblem_" + classInternalName;
            OwnedMaterials.Add(plaque);
            if (plaque.HasProperty("_Color"))
            {
                plaque.SetColor("_Color", glintTint);
            }
            if (plaque.HasProperty("_EmissionColor"))
            {
                // Standard-style shaders render emission only while this keyword is enabled, so
                // without it the emission colour set here would show nothing.
                plaque.EnableKeyword("_EMISSION");
                plaque.SetColor("_EmissionColor", glintTint * 2f);
            }
            if (plaque.HasProperty("_Glow"))
            {
                plaque.SetFloat("_Glow", BaseGlow);
            }
            if (plaque.HasProperty("_Glossiness"))
            {
                plaque.SetFloat("_Glossiness", 0.65f);
            }
            // The key is the material's own name, which equals the lookup key above, so a later
            // call for the same class returns this instance.
            Plaques[plaque.name] = plaque;
            return plaque;
        }

        // ---- the wave ------------------------------------------------------------
        // One light front runs top→bottom across the obelisk's bands.
        //
        // The light is a continuous Gaussian of DISTANCE to the active wave front — never
        // a per-band on/off — so next → front → previous read as ONE smooth roll rather than
        // separate switches.

        internal const int WaveBands = 9;
        private static readonly Color WaveColour = new Color(0.22f, 0.58f, 1f);
        private static readonly Color WaveBase   = new Color(0.14f, 0.42f, 0.85f);
        /// <summary>
        /// The wave runs between these two heights, so the span h used by TickWave is 3.12 − 0.55 =
        /// 2.57.
        /// </summary>
        private const float WaveTopY    =  3.12f;
        private const float WaveBottomY =  0.55f;
        // One lap of the wave front, in seconds.
        private const float WavePeriod  = 4.6f;
        /// <summary>
        /// The Gaussian width in the same units as the heights; a band 0.4 away from the front has
        /// d = 1.
        /// </summary>
        private const float WaveWidth   = 0.4f;
        private const float WaveDim     =  0.55f;
        private const float WaveBright  =  3.10f;

        /// <summary>
        /// One material per band, indexed by band number; an empty slot means that band is not
        /// animated.
        /// </summary>
        private static readonly Material[] WaveMaterials = new Material[WaveBands];

        /// <summary>
        /// A band outside 0..8 gets the template back unchanged, neither copied nor owned. A new
        /// band material starts at the dim level until TickWave brightens it.
        /// </summary>
        internal static Material WaveMaterial(int band, Material template)
        {
            if (band < 0 || band >= WaveBands)
            {
                return template;
            }
            if (WaveMaterials[band] != null)
            {
                return WaveMaterials[band];
            }
            if (template == null)
            {
                return null;
            }
            Material mat = new Material(template);
            mat.name = "MAT_Wave_" + band;
            OwnedMaterials.Add(mat);
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", WaveBase);
            }
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", WaveColour * WaveDim);
            }
            if (mat.HasProperty("_Glow"))
            {
                mat.SetFloat("_Glow", WaveDim);
            }
            WaveMaterials[band] = mat;
            return mat;
        }

        // Lights each band by its band centre's distance from the active wave front.
        internal static void TickWave()
        {
            // For example, at Time.time = 2.3 we get t01 = 0.5, so the front sits halfway, at
            // 1.835.
            float t01 = Mathf.Repeat(Time.time / WavePeriod, 1f);  // front: 0=top .. 1=bottom
            float front = Mathf.Lerp(WaveTopY, WaveBottomY, t01);
            float h = WaveTopY - WaveBottomY;

            for (int i = 0; i < WaveBands; i++)
            {
                Material mat = WaveMaterials[i];
                if (mat == null)
                {
                    continue;
                }

                // Band centres are evenly spaced from the top: band 0 sits at about 2.977 and band
                // 8 at about 0.693.
                float bandY = WaveTopY - h * ((i + 0.5f) / WaveBands);
                // Wraps the signed distance into [−h/2, h/2) so that a front leaving the bottom
                // lights the top band smoothly. With the front at 0.6, band 0 gives 2.377 + 1.285
                // = 3.662, which wraps to 1.092 and then −0.193, so band 0 is already warming.
                float d = Mathf.Repeat(bandY - front + h * 0.5f, h) - h * 0.5f;
                d /= WaveWidth;
                // At d = 0 the glow is 0.55 + 2.55 = 3.10; one width away it is 0.55 + 2.55 × e^−1
                // ≈ 1.49; far away it settles back toward 0.55.
                float glow = WaveDim + (WaveBright - WaveDim) * Mathf.Exp(-d * d);

                if (mat.HasProperty(GlowProperty))
                {
                    mat.SetFloat(GlowProperty, glow);
                }
                if (mat.HasProperty(EmissionProperty))
                {
                    mat.SetColor(EmissionProperty, WaveColour * glow);
                }
            }
        }

        // ---- the rune ------------------------------------------------------------

        internal static Material RuneMaterial(Material template)
        {
            if (_stag != null)
            {
                SetGlow(_stag, 0.35f);
            }
            // After the first call the rune is cached and later templates are ignored.
            if (_rune != null)
            {
                return _rune;
            }
            if (template == null)
            {
                return null;
            }
            Material rune = new Material(template);
            rune.name = "MAT_Rune";
            OwnedMaterials.Add(rune);
            if (rune.HasProperty("_Color"))
            {
                rune.SetColor("_Color", Gold);
            }
            if (rune.HasProperty("_Metallic"))
            {
                rune.SetFloat("_Metallic", 0.7f);
            }
            if (rune.HasProperty("_EmissionColor"))
            {
                rune.EnableKeyword("_EMISSION");
                rune.SetColor("_EmissionColor", Gold * 3f);
            }
            if (rune.HasProperty("_Glow"))
            {
                // This is only a starting value; ApplySecondary replaces it based on the caster
                // counts.
                rune.SetFloat("_Glow", BaseGlow);
            }
            _rune = rune;
            return rune;
        }

        /// <summary>
        /// Destroys every material this class created and forgets every cache entry, including
        /// registered plaques, which are dropped but not destroyed. The next PlaqueMaterial,
        /// WaveMaterial or RuneMaterial call builds fresh copies from its template.
        /// </summary>
        internal static void ResetPlaques()
        {
            foreach (Material mat in OwnedMaterials)
            {
                if (mat != null)
                {
                    Destroy(mat);
                }
            }
            OwnedMaterials.Clear();
            NamedMaterials.Clear();
            Plaques.Clear();
            WeaponMaterials.Clear();
            _rune = null;
            _stag = null;
            _eye = null;
            _seams = null;
            for (int i = 0; i < WaveMaterials.Length; i++)
            {
                WaveMaterials[i] = null;
            }
        }

        private static Color ColourFor(string classInternalName)
        {
            switch (classInternalName)
            {
                case "Archer":      return new Color(0.42f, 0.92f, 0.30f);
                case "Assassin":    return new Color(0.62f, 0.32f, 1.0f);
                case "Brawler":     return new Color(1.0f, 0.44f, 0.14f);
                case "Bulwark":     return new Color(0.28f, 0.62f, 1.0f);
                case "Crusher":     return new Color(1.0f, 0.76f, 0.24f);
                case "Executioner": return new Color(1.0f, 0.20f, 0.20f);
                case "Lancer":      return new Color(0.20f, 0.95f, 0.88f);
                case "SwordMaster": return new Color(1.0f, 0.88f, 0.55f);
                case "Warlock":     return new Color(0.86f, 0.22f, 1.0f);
                case "Wizard":      return new Color(0.52f, 0.86f, 1.0f);
                default:            return Color.white;
            }
        }

        /// <summary>
        /// Lists the classes with a positive count, in Classes order, and ignores entries past the
        /// tenth. For example, a 2 at index 1 and a 1 at index 9 give "Assassin 2, Wizard 1"; a
        /// null array or all zeros gives "none".
        /// </summary>
        internal static string DescribeCounts(int[] counts)
        {
            if (counts == null)
            {
                return "none";
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < counts.Length && i < Classes.Length; i++)
            {
                if (counts[i] <= 0)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(Classes[i]).Append(' ').Append(counts[i]);
            }
            return sb.Length != 0 ? sb.ToString() : "none";
        }

        private static string DescribeCounts()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _counts.Length; i++)
            {
                if (_counts[i] <= 0)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(Classes[i]).Append(' ').Append(_counts[i]);
            }
            return sb.Length != 0 ? sb.ToString() : "none";
        }

        /// <summary>
        /// Raw per-class counts in Classes order, written by Unpack or SetCounts and read by every
        /// glow calculation.
        /// </summary>
        private static readonly int[] _counts = new int[Classes.Length];
        /// <summary>
        /// The glow level currently written to each plaque, which TickGlowFade eases toward the
        /// count's target.
        /// </summary>
        private static readonly float[] _shownGlow = new float[Classes.Length];
        private static long _lastBroadcast = -1;

        /// <summary>
        /// The rate of the exponential easing, per second: after one second about 1 − e^−2.2 ≈ 89%
        /// of the gap to the target is closed.
        /// </summary>
        private const float GlowFadeSpeed = 2.2f;
        private const float DormantGlow = 0.1f;
        private const float BaseGlow = 2.2f;
        private const float PerExtraPlayer = 0.55f;
        private const int CountCap = 12;
        private static Material _rune, _stag, _eye, _seams;

        private static float _sinceBroadcast;
        private static float _rosterTimer;

        // ---- player copies (CO-V2) -----------------------------------------------

        private const float CopyReach = 80f;

        /// <summary>
        /// Pairs a material copy with the shared material it mirrors. The flags record which
        /// properties both materials have, so SyncCopies can skip HasProperty checks every frame.
        /// </summary>
        internal struct CopyLink
        {
            internal Material Copy;
            internal Material Shared;
            internal bool Glow;
            internal bool Emission;
            internal bool Colour;
        }

        /// <summary>
        /// Both materials must be non-null, since HasProperty is called on each; a property counts
        /// only if it exists on both sides.
        /// </summary>
        internal static CopyLink Link(Material copy, Material shared)
        {
            return new CopyLink
            {
                Copy = copy,
                Shared = shared,
                Glow = shared.HasProperty(GlowProperty) && copy.HasProperty(GlowProperty),
                Emission = shared.HasProperty(EmissionProperty) && copy.HasProperty(EmissionProperty),
                Colour = shared.HasProperty(ColourProperty) && copy.HasProperty(ColourProperty),
            };
        }

        // Copies of shared materials are synced from their source every frame.
        private static void SyncCopies()
        {
            // Without a camera the position falls back to zero and the distance test below is
            // skipped, so every obelisk is synced.
            Vector3 here = GameCamera.instance != null
                ? GameCamera.instance.transform.position : Vector3.zero;
            IReadOnlyList<ClassObeliskNearby> obelisks = ClassObeliskNearby.All;
            for (int i = 0; i < obelisks.Count; i++)
            {
                ClassObeliskNearby nb = obelisks[i];
                if (nb == null)
                {
                    continue;
                }
                if (GameCamera.instance != null
                    && Vector3.Distance(nb.transform.position, here) > CopyReach)
                {
                    continue;   // too far from the camera to matter
                }
                // This runs every frame, so the copies follow the shared material's glow and wave
                // animation with no extra bookkeeping.
                foreach (CopyLink link in nb.Copies())
                {
                    Material copy = link.Copy;
                    Material shared = link.Shared;
                    if (copy == null || shared == null)
                    {
                        continue;
                    }
                    if (link.Glow)
                    {
                        copy.SetFloat(GlowProperty, shared.GetFloat(GlowProperty));
                    }
                    if (link.Emission)
                    {
                        copy.SetColor(EmissionProperty, shared.GetColor(EmissionProperty));
                        // The keyword is only ever switched on here, never off, because a copy
                        // without it would not show the emission just copied.
                        if (shared.IsKeywordEnabled("_EMISSION") && !copy.IsKeywordEnabled("_EMISSION"))
                        {
                            copy.EnableKeyword("_EMISSION");
                        }
                    }
                    if (link.Colour)
                    {
                        copy.SetColor(ColourProperty, shared.GetColor(ColourProperty));
                    }
                }
            }
        }

        // Looks a material up by name: the cache first, then plaques, weapon, wave and shared
        // materials. Hits found by scanning are cached.
        internal static Material Glowing(string name)
        {
            // Returns null for a null or empty name. Plaque hits are not added to the cache, since
            // the Plaques lookup is already a direct dictionary hit.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (NamedMaterials.TryGetValue(name, out Material hit) && hit != null)
            {
                return hit;
            }
            if (Plaques.TryGetValue(name, out hit) && hit != null)
            {
                return hit;
            }
            foreach (Material mat in WeaponMaterials.Values)
            {
                if (mat != null && mat.name == name)
                {
                    NamedMaterials[name] = mat;
                    return mat;
                }
            }
            foreach (Material mat in WaveMaterials)
            {
                if (mat != null && mat.name == name)
                {
                    NamedMaterials[name] = mat;
                    return mat;
                }
            }
            // The array is built on each call, so it always reflects the current cached fields,
            // including any cleared by ResetPlaques.
            Material[] shared = { _rune, _stag, _eye, _seams };
            for (int i = 0; i < shared.Length; i++)
            {
                Material mat = shared[i];
                if (mat != null && mat.name == name)
                {
                    NamedMaterials[name] = mat;
                    return mat;
                }
            }
            return null;
        }

        internal static int ClassCount => Classes.Length;

        /// <summary>
        /// Copies the first ten values, pads a shorter array with zeros and leaves the counts
        /// unchanged on null. Only secondary materials update at once; plaques then ease toward
        /// their new targets through TickGlowFade rather than snapping as Apply does.
        /// </summary>
        internal static void SetCounts(int[] counts)
        {
            if (counts == null)
            {
                return;
            }
            for (int i = 0; i < _counts.Length; i++)
            {
                _counts[i] = i < counts.Length ? counts[i] : 0;
            }
            ApplySecondary();
        }

        // Registers a plaque material for the given class.
        internal static void RegisterPlaque(string classInternalName, Material material)
        {
            // A null or empty class name or a null material is ignored. A registered material is
            // not owned, so ResetPlaques forgets it without destroying it.
            if (string.IsNullOrEmpty(classInternalName) || material == null)
            {
                return;
            }
            // Stored under "MAT_Emblem_<class>", matched case-insensitively, replacing any
            // earlier entry for it.
            Plaques["MAT_Emblem_" + classInternalName] = material;
        }

        /// <summary>
        /// Tries an exact match that ignores case, then retries with spaces and underscores
        /// removed. For example, "sword_master" or "Sword Master" both give 7; anything else gives
        /// −1.
        /// </summary>
        internal static int IndexOfClass(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return -1;
            }
            for (int i = 0; i < Classes.Length; i++)
            {
                if (string.Equals(Classes[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            string trimmed = name.Replace(" ", string.Empty).Replace("_", string.Empty);
            for (int i = 0; i < Classes.Length; i++)
            {
                if (string.Equals(Classes[i], trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// RegisterRpc runs first so that a newly created RPC instance gets its handler in the same
        /// frame. The rendering work is skipped in batch mode, where nothing is drawn, while the
        /// server's roster timer runs regardless.
        /// </summary>
        private void Update()
        {
            RegisterRpc();
            ClassObeliskVisuals.Tick();
            if (!Application.isBatchMode)
            {
                TickWave();
                TickGlowFade();
                SyncCopies();
            }
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // The timer advances only on the server and resets to zero rather than subtracting
                // the interval, so each roster send can lag by up to a frame.
                _rosterTimer += Time.deltaTime;
                if (_rosterTimer >= RosterInterval)
                {
                    _rosterTimer = 0f;
                    PlayerClassManager.BroadcastFullRoster();
                }
            }
        }

        private static float _timer;
        /// <summary>
        /// Does nothing if a host already exists. HideAndDontSave and DontDestroyOnLoad keep one
        /// hidden host across scene loads, and Unity's null check on a destroyed component lets a
        /// later call recreate it.
        /// </summary>
        internal static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }
            GameObject host = new GameObject("ValheimWeaponClasses_ObeliskGlow");
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<ClassObeliskGlow>();
        }

        private static ClassObeliskGlow _instance;
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// A new ZRoutedRpc instance appears with each network session, so comparing references
        /// registers the handler once per instance. On failure _registeredOn stays unset, so
        /// registration is retried on the next frame.
        /// </summary>
        private static void RegisterRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registeredOn))
            {
                return;
            }
            try
            {
                rpc.Register<long>(RpcName, RPC_ReceiveCounts);
                _registeredOn = rpc;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ValheimWeaponClasses] Obelisk glow RPC registration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The sender is ignored. The counts are replaced wholesale, then Apply snaps every plaque
        /// to its new level without easing.
        /// </summary>
        private static void RPC_ReceiveCounts(long sender, long packed)
        {
            Unpack(packed);
            Apply();
        }

        // ---- counting ------------------------------------------------------------

        private static void RecomputeCounts()
        {
            for (int i = 0; i < _counts.Length; i++)
            {
                _counts[i] = 0;
            }
            try
            {
                List<Player> players = Player.GetAllPlayers();
                if (players == null)
                {
                    return;
                }
                for (int i = 0; i < players.Count; i++)
                {
                    Player player = players[i];
                    if (player == null)
                    {
                        continue;
                    }
                    PlayerClassData data = PlayerClassManager.GetPlayerData(player);
                    if (data == null || data.activeClasses == null)
                    {
                        continue;
                    }
                    for (int c = 0; c < data.activeClasses.Count; c++)
                    {
                        int index = IndexOfClass(data.activeClasses[c]);
                        if (index < 0)
                        {
                            continue;
                        }
                        if (_counts[index] < CountCap)
                        {
                            _counts[index]++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ValheimWeaponClasses] Obelisk glow count failed: " + ex.Message);
            }
        }

        private static int CountOf(string classInternalName)
        {
            int index = IndexOfClass(classInternalName);
            return index < 0 ? 0 : _counts[index];
        }

        private static long Pack(int[] counts)
        {
            long packed = 0;
            for (int i = 0; i < Classes.Length; i++)
            {
                int count = Mathf.Clamp(counts[i], 0, 31);  // 5 bits, drawn capped at CountCap=12
                packed |= ((long)count) << (i * 5);
            }
            return packed;
        }

        /// <summary>
        /// Slot i occupies bits 5i to 5i+4, so each count is 0 to 31. For example, packed = 3 | (2L
        /// &lt;&lt; 35) gives Archer (slot 0) a count of 3 and SwordMaster (slot 7) a count of 2.
        /// </summary>
        private static void Unpack(long packed)
        {
            for (int i = 0; i < _counts.Length; i++)
            {
                _counts[i] = (int)((packed >> (i * 5)) & 31L);
            }
        }

        // ---- glowing these, and only these ---------------------------------------

        internal static void Apply()
        {
            // Setting the shown glow straight to the target leaves TickGlowFade nothing to ease,
            // so the change appears immediately.
            for (int i = 0; i < Classes.Length; i++)
            {
                _shownGlow[i] = GlowForCount(_counts[i]);
                ApplyPlaque(i, _shownGlow[i]);
            }
            ApplySecondary();
        }

        private static void ApplyPlaque(int index, float glow)
        {
            // A class with no plaque cached under its key is skipped silently.
            if (!Plaques.TryGetValue(PlaqueKeys[index], out Material mat) || mat == null)
            {
                return;
            }
            SetGlow(mat, glow);
        }

        private static void ApplySecondary()
        {
            for (int w = 0; w < Weapons.Length; w++)
            {
                if (!WeaponMaterials.TryGetValue(Weapons[w], out Material mat) || mat == null)
                {
                    continue;
                }
                string[] owners = WeaponClasses[w];
                int held = 0;
                for (int c = 0; c < owners.Length; c++)
                {
                    held += CountOf(owners[c]);
                }
                if (mat.HasProperty(ColourProperty))
                {
                    mat.SetColor(ColourProperty, held > 0 ? Bronze : BronzeDull);
                }
                SetGlow(mat, held > 0 ? GlowForCount(held) : DormantGlow);
            }

            // For example, one Warlock and one Wizard give casters = 2, so the rune glows at
            // GlowForCount(2) × 1.1 = 3.41 × 1.1 ≈ 3.75; with no casters it drops to 0.08.
            int casters = 0;
            for (int c = 0; c < CasterClasses.Length; c++)
            {
                casters += CountOf(CasterClasses[c]);
            }

            if (_rune != null)
            {
                SetGlow(_rune, casters > 0 ? GlowForCount(casters) * 1.1f : DormantGlow * 0.8f);
            }
            int lit = 0;
            for (int i = 0; i < _counts.Length; i++)
            {
                lit += _counts[i];
            }
            if (_seams != null)
            {
                SetGlow(_seams, Mathf.Clamp(0.8f + lit * 0.22f, 0.8f, 3f));
            }
        }

        // Eases each plaque's shown glow toward its target, frame-rate independent;
        // once close enough it snaps to the target and stays at rest.
        private static void TickGlowFade()
        {
            // At 60 frames per second the factor is 1 − e^(−2.2/60) ≈ 0.036. Because it is derived
            // from deltaTime, the fade takes the same time at any frame rate.
            float factor = 1f - Mathf.Exp(-Time.deltaTime * GlowFadeSpeed);
            for (int i = 0; i < Classes.Length; i++)
            {
                float target = GlowForCount(_counts[i]);
                // Inside the 0.005 band the value snaps once and then stops writing, so settled
                // plaques do not touch their materials every frame.
                if (Mathf.Abs(_shownGlow[i] - target) < 0.005f)
                {
                    if (_shownGlow[i] != target)
                    {
                        _shownGlow[i] = target;
                        ApplyPlaque(i, target);
                    }
                    continue;
                }
                _shownGlow[i] = _shownGlow[i] + (target - _shownGlow[i]) * factor;
                ApplyPlaque(i, _shownGlow[i]);
            }
        }

        /// <summary>
        /// Gives 0.1 for zero players, then 2.2, 3.41, 4.62 and 5.83 for one to four. Counts above
        /// four saturate at 5.83.
        /// </summary>
        private static float GlowForCount(int count)
        {
            if (count <= 0)
            {
                return DormantGlow;
            }
            return BaseGlow * (1f + PerExtraPlayer * (Mathf.Min(count, 4) - 1));
        }

        /// <summary>
        /// The material must be non-null. The emission is derived from the material's current
        /// _Color rather than a stored colour, so for the rune (Gold) at glow 3.41 it becomes Gold
        /// × 1.705, and any colour written earlier also changes the emission.
        /// </summary>
        private static void SetGlow(Material material, float glow)
        {
            if (material.HasProperty(GlowProperty))
            {
                material.SetFloat(GlowProperty, glow);
            }
            if (material.HasProperty(EmissionProperty))
            {
                // Emission follows the main colour, scaled with the level.
                Color tint = material.HasProperty(ColourProperty) ? material.GetColor(ColourProperty) : Color.white;
                material.SetColor(EmissionProperty, tint * (glow * 0.5f));
            }
        }
    }
}
