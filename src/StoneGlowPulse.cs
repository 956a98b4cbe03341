/*
 * Pulses a UI graphic's alpha on a sine wave once Bind has supplied the graphic; until then,
 * Update does nothing.
 */
using UnityEngine;
using UnityEngine.UI;

public class StoneGlowPulse : MonoBehaviour
{
    private Graphic _image;
    private float _base;
    private float _phase;
    private Color _tint = new Color(0.45f, 0.78f, 1f, 1f);

    public void Bind(Graphic image, float baseAlpha, Color tint)
    {
        _image = image;
        _base = Mathf.Clamp01(baseAlpha);
        _tint = tint;
        _image.color = new Color(_tint.r, _tint.g, _tint.b, 1f);
        _image.canvasRenderer.SetAlpha(_base);
        _phase = Random.Range(0f, 6.28f);
    }

    private void Update()
    {
        if (_image == null)
            return;

        _phase += Time.deltaTime * 1.05f;
        var pulse = (Mathf.Sin(_phase) + 1f) * 0.5f;
        // With base 0.8, alpha swings between 0.44 and 0.8, one full cycle about every 6 seconds.
        _image.canvasRenderer.SetAlpha(Mathf.Lerp(_base * 0.55f, _base, pulse));
    }
}
