/*
 * Gives a physics bone a trigger collider, shaped like its first solid collider but larger, on a
 * new child object, so hover and interact on that bone are passed to a shared BodyGrab. Make picks
 * the shape and builds the child, Copy sizes it, and the remaining methods forward to the grab, or
 * give empty text or false when none is set.
 */
using UnityEngine;

namespace ValheimClassObelisk.Marks;

/// a trigger copy of a bone rigidbody's collider, grown a little and never thinner than a floor,
/// so the body answers hover and interact through its own grab
internal sealed class BodyGrabPart : MonoBehaviour, Hoverable, Interactable
{
    private const float Grow = 1.25f;
    private const float Thinnest = 0.12f;

    private BodyGrab _grab;

    public static bool Make(Rigidbody part, int layer, BodyGrab grab)
    {
        Collider shape = null;
        foreach (var c in part.GetComponents<Collider>())
        {
            // Triggers are skipped, so only the first solid collider on the bone is copied; with
            // none, nothing is made.
            if (c == null || c.isTrigger) continue;
            shape = c;
            break;
        }
        if (shape == null) return false;

        var host = new GameObject("vwc_body_grab_part");
        host.layer = layer;
        host.transform.SetParent(part.transform, false);
        // The world floor is turned into local units by the bone's x scale: at scale 0.5, least is
        // 0.24 locally, which is 0.12 in the world.
        float least = Thinnest / Mathf.Max(0.0001f, Mathf.Abs(part.transform.lossyScale.x));
        var copied = Copy(shape, host, least);
        if (copied == null)
        {
            // A shape other than capsule, box or sphere leaves no child behind.
            Object.Destroy(host);
            return false;
        }
        copied.isTrigger = true;
        host.AddComponent<BodyGrabPart>()._grab = grab;
        return true;
    }

    private static Collider Copy(Collider shape, GameObject onto, float least)
    {
        if (shape is CapsuleCollider cc)
        {
            var cap = onto.AddComponent<CapsuleCollider>();
            cap.center = cc.center;
            cap.direction = cc.direction;
            cap.radius = Mathf.Max(least, cc.radius * Grow);
            // The height is never below the diameter: radius 0.2 grows to 0.25, so a 0.3 height
            // becomes 0.5, not 0.375.
            cap.height = Mathf.Max(cap.radius * 2f, cc.height * Grow);
            return cap;
        }
        if (shape is BoxCollider bc)
        {
            var box = onto.AddComponent<BoxCollider>();
            box.center = bc.center;
            // The floor is doubled because a box's size is its full width, not a radius.
            box.size = Vector3.Max(bc.size * Grow, Vector3.one * least * 2f);
            return box;
        }
        if (shape is SphereCollider sc)
        {
            var ball = onto.AddComponent<SphereCollider>();
            ball.center = sc.center;
            ball.radius = Mathf.Max(least, sc.radius * Grow);
            return ball;
        }
        return null;
    }

    public string GetHoverText() => _grab == null ? "" : _grab.GetHoverText();
    public string GetHoverName() => _grab == null ? "" : _grab.GetHoverName();
    public float GetHoverOffset() => 0f;
    public bool Interact(Humanoid user, bool hold, bool alt) =>
        _grab != null && _grab.Interact(user, hold, alt);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
