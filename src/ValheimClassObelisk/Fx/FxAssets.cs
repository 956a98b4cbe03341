/*
 * Loads the class_fx asset bundle from the DLL on first use, keeps its named effect materials and
 * all its textures, and builds tinted particle materials on request. Every public getter goes
 * through Ready, which runs the one-time load, so callers never load first. Mat copies the
 * additive or alpha template, binds a texture and intensity, and caches the copy under two keys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// The effect materials. They live in the class_fx bundle in the DLL.
    /// </summary>
    internal static class FxAssets
    {
        private const string BundleFile = "class_fx";
        /// <summary>
        /// Holds the outcome of the load attempt (the loader's error text, an exception message, or
        /// the loaded summary) and reads "(not tried)" until Ready is first touched.
        /// </summary>
        public static string Status { get; private set; } = "(not tried)";

        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        private static readonly Dictionary<(string, bool, float), Material> MaterialInputs =
            new Dictionary<(string, bool, float), Material>();
        /// <summary>
        /// Set before the load is tried, so a failed load is never retried and effects stay off for
        /// the rest of the session.
        /// </summary>
        private static bool _attempted;
        private static AssetBundle _bundle;
        private static Material _additive;
        private static Material _alpha;
        private static Material _ice;
        private static Material _band;
        private static Material _patch;
        private static Material _cuts;
        private static Material _cloak;
        private static Material _arrowCut;

        public static bool Ready
        {
            get
            {
                EnsureLoaded();
                // Only the two templates decide readiness; the other named materials may still be
                // null when this is true.
                return _additive != null && _alpha != null;
            }
        }

        private static void EnsureLoaded()
        {
            if (_attempted) { return; }
            _attempted = true;
            try
            {
                _bundle = EmbeddedBundle.Load(BundleFile, out var err);
                if (_bundle == null)
                {
                    Status = err;
                    Jotunn.Logger.LogWarning("[ClassFx] class_fx is " + err + " in the DLL; class effects are off");
                    return;
                }
                _additive = _bundle.LoadAsset<Material>("FxAdditive");
                _alpha = _bundle.LoadAsset<Material>("FxAlpha");
                _ice = _bundle.LoadAsset<Material>("FxIce");
                _band = _bundle.LoadAsset<Material>("FxBandOutline");
                _patch = _bundle.LoadAsset<Material>("FxBodyPatch");
                _cuts = _bundle.LoadAsset<Material>("FxBodyCuts");
                _cloak = _bundle.LoadAsset<Material>("FxShadowCloak");
                _arrowCut = _bundle.LoadAsset<Material>("FxArrowCut");
                // Textures are keyed by asset name, so a later texture with a duplicate name
                // replaces the earlier one.
                foreach (var tex in _bundle.LoadAllAssets<Texture2D>())
                {
                    Textures[tex.name] = tex;
                }
                Status = "loaded " + Textures.Count + " textures, additive="
                    + (_additive != null) + " alpha=" + (_alpha != null);
                Jotunn.Logger.LogInfo("[ClassFx] " + Status);
            }
            catch (Exception e)
            {
                Status = "error: " + e.Message;
                Jotunn.Logger.LogWarning("[ClassFx] bundle failed: " + e.Message);
            }
        }

        public static Material BandOutline => Ready ? _band : null;
        public static Material BodyCuts => Ready ? _cuts : null;
        public static Material ShadowCloak => Ready ? _cloak : null;
        public static Material ArrowCut => Ready ? _arrowCut : null;

        public static Texture2D Texture(string name)
        {
            return Ready && Textures.TryGetValue(name, out var t) ? t : null;
        }

        public static Material BodyPatch => Ready ? _patch : null;
        public static Material Ice => Ready ? _ice : null;

        /// <summary>Shader with this texture bound. Added tints the colour; Alpha covers.</summary>
        public static Material Mat(string texture, bool additive, float intensity = 1f)
        {
            if (!Ready) { return null; }
            // Fast path on the exact inputs, so a repeat call skips building the string key.
            if (MaterialInputs.TryGetValue((texture, additive, intensity), out var cachedInput)
                && cachedInput != null)
            {
                return cachedInput;
            }
            // The string key rounds intensity to two decimals, so 0.501 and 0.504 both become
            // "fx_glow|a|0.50" and share one material, whose _Intensity is whichever value created
            // it.
            var key = texture + (additive ? "|a|" : "|b|") + intensity.ToString("0.00");
            if (Materials.TryGetValue(key, out var m) && m != null)
            {
                // The tuple cache is cleared whenever it reaches 512 entries; the materials stay
                // in Materials, so a cleared input falls back to the string-key lookup.
                if (MaterialInputs.Count >= 512) { MaterialInputs.Clear(); }
                MaterialInputs[(texture, additive, intensity)] = m;
                return m;
            }
            // A missing texture leaves the template's own texture on the copy.
            Textures.TryGetValue(texture, out var tex);
            m = new Material(additive ? _additive : _alpha) { name = "ClassFx_" + key };
            if (tex != null) { m.mainTexture = tex; }
            m.SetFloat("_Intensity", intensity);
            Materials[key] = m;
            if (MaterialInputs.Count >= 512) { MaterialInputs.Clear(); }
            MaterialInputs[(texture, additive, intensity)] = m;
            return m;
        }
    }
}
