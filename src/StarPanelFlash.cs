/*
 * Fades the Text on the same GameObject over its final 0.6 unscaled seconds, then destroys the
 * GameObject once Life elapses.
 */
using UnityEngine;
using UnityEngine.UI;

public class StarPanelFlash : MonoBehaviour
{
    public float Life = 3.0f;
    private float _start;
    private Text _text;

    void Start()
    {
        _start = Time.unscaledTime;
        _text = GetComponent<Text>();
    }

    void Update()
    {
        float elapsed = Time.unscaledTime - _start;
        if (elapsed >= Life) { Destroy(gameObject); return; }
        if (_text != null)
        {
            Color c = _text.color;
            // With Life 3, alpha stays 1 until 2.4s, then is 0.5 at 2.7s.
            c.a = Mathf.Clamp01((Life - elapsed) / 0.6f);
            _text.color = c;
        }
    }
}
