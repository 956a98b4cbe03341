using UnityEngine;
using UnityEngine.EventSystems;

public class ButtonHoverEffect : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private Vector3 originalScale;
    private bool isHovering;
    /// <summary>
    /// Set once, so originalScale keeps the first, unenlarged scale even if CaptureScale is called
    /// again later.
    /// </summary>
    private bool scaleCaptured;

    void Start()
    {
        CaptureScale();
    }

    private void CaptureScale()
    {
        if (!scaleCaptured)
        {
            scaleCaptured = true;
            originalScale = transform.localScale;
        }
    }
    public void OnPointerEnter(PointerEventData eventData)
    {
        // Captures here as well in case this runs before Start, so the enlargement and its restore
        // use the real scale rather than an unset one.
        CaptureScale();
        if (!isHovering)
        {
            isHovering = true;
            // For example, a scale of (2, 2, 1) becomes (2.1, 2.1, 1.05).
            transform.localScale = originalScale * 1.05f;
        }
    }
    public void OnPointerExit(PointerEventData eventData)
    {
        if (isHovering)
        {
            isHovering = false;
            transform.localScale = originalScale;
        }
    }
    /// <summary>
    /// Restores the scale so the object is not left enlarged if it is disabled while hovered.
    /// </summary>
    private void OnDisable()
    {
        if (isHovering)
        {
            isHovering = false;
            transform.localScale = originalScale;
        }
    }
}
