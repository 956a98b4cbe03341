using UnityEngine;
using Random = UnityEngine.Random;

namespace ValheimClassObelisk.Fx;
// A warm point light with a flickering intensity, so a burning effect lights its
// surroundings like fire.
internal sealed class FxFlickerLight : MonoBehaviour
{
    private Light _light;
    private float _peak, _seed, _born, _flicker;

    public static Light Add(GameObject root, Color colour, float range, float intensity, float flicker)
    {
        if (root == null) return null;
        var go = new GameObject("light");
        go.transform.SetParent(root.transform, false);
        // The light lives on its own child, driven by this component; it fades in
        // from zero.
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = colour;
        light.range = range;
        light.intensity = 0f;
        light.shadows = LightShadows.None;
        var fx = go.AddComponent<FxFlickerLight>();
        fx._light = light;
        fx._peak = intensity;
        fx._flicker = flicker;
        // A per-light noise row, so neighbouring lights do not flicker in step.
        fx._seed = Random.value * 100f;
        fx._born = Time.time;
        return light;
    }

    /// <summary>Grow or shrink the light without restarting it (windup swell).</summary>
    public void Set(float range, float intensity)
    {
        // _born is left alone, so a light already past its fade-in keeps full strength.
        _peak = intensity;
        if (_light != null) _light.range = range;
    }

    private void Update()
    {
        if (_light == null) return;
        // Fades in linearly over a quarter second.
        float rise = Mathf.Clamp01((Time.time - _born) / 0.25f);
        float noise = Mathf.PerlinNoise(_seed, Time.time * 7f);
        // With flicker 0.3, noise from 0 to 1 gives roughly 70-100% of peak. Flicker 0 holds it
        // steady.
        _light.intensity = _peak * rise * (1f - _flicker + _flicker * noise);
    }
}
