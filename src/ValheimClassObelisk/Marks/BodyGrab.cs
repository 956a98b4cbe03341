using UnityEngine;

namespace ValheimClassObelisk.Marks;

// The grab reach around a kept body: a non-solid trigger that names the body and lets the local
// player hold the use key to loot it. Where the body's limbs carry their own grab parts, the
// sphere is switched off.
internal sealed class BodyGrab : MonoBehaviour, Hoverable, Interactable
{
    private const string Layer = "piece_nonsolid";
    /// <summary>
    /// ZDO key for the body's stored display name. NameHash exposes it to other code.
    /// </summary>
    private static readonly int NameKey = "vwc_body_name".GetStableHashCode();
    /// <summary>
    /// Shared by every grab and keyed by instance ID, so a press on one body does not count as a
    /// hold on another.
    /// </summary>
    private static HoldPress _press;

    private KeptBody? _body;
    private Vector3 _placed;

    public static int NameHash => NameKey;

    public static BodyGrab Add(KeptBody body)
    {
        var holder = new GameObject("vwc_body_grab")
        {
            layer = LayerMask.NameToLayer(Layer),
        };
        holder.transform.SetParent(body.transform, false);
        // The position is set after parenting, so it is in world space.
        holder.transform.position = body.Centre;
        var sphere = holder.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        sphere.radius = Reach(body);
        var grab = holder.AddComponent<BodyGrab>();
        grab._body = body;
        grab._placed = body.Centre;
        grab.Cover();
        return grab;
    }

    // Refits the sphere to the body and rebuilds the grab parts.
    public void Fit()
    {
        var sphere = GetComponent<SphereCollider>();
        if (sphere != null && _body != null)
        {
            // A sphere radius is scaled by the transform. Dividing by the scale keeps the world
            // reach: scale 2 with reach 1 gives radius 0.5. The 0.001 floor guards against a zero
            // scale.
            sphere.radius = Reach(_body) / Mathf.Max(0.001f, transform.lossyScale.x);
            transform.position = _body.Centre;
            _placed = _body.Centre;
        }
        Cover();
    }

    // Replaces the grab parts on the body's limbs; the sphere only answers when no part was made.
    private void Cover()
    {
        if (_body == null) return;

        foreach (var part in _body.GetComponentsInChildren<BodyGrabPart>(true))
        {
            if (part == null) continue;
            // Destroy waits until the frame ends, so the old parts stay in the hierarchy until
            // then. The new name sets them apart.
            part.name = "vwc_body_grab_part_gone";
            Destroy(part.gameObject);
        }

        int layer = LayerMask.NameToLayer(Layer);
        int made = 0;
        // Limbs that are inactive get no part, because inactive objects are not included here.
        foreach (var limb in _body.GetComponentsInChildren<Rigidbody>())
            if (BodyGrabPart.Make(limb, layer, this)) made++;

        var sphere = GetComponent<SphereCollider>();
        if (sphere != null) sphere.enabled = made == 0;
        // Disabling the behaviour also stops LateUpdate from moving the sphere.
        enabled = made == 0;
    }

    private static float Reach(KeptBody body)
    {
        var bounds = new Bounds(body.transform.position, Vector3.zero);
        bool any = false;
        foreach (var renderer in body.GetComponentsInChildren<Renderer>())
        {
            if (renderer is ParticleSystemRenderer) continue;
            if (!any) { bounds = renderer.bounds; any = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        // Particle renderers are left out, so spray does not inflate the reach. Example: a largest
        // extent of 2 gives 1.2. An extent of 0.5 gives 0.3, raised to 0.5. No renderers gives
        // 0.36, raised to 0.5.
        return Mathf.Clamp((any ? Mathf.Max(bounds.extents.x, bounds.extents.y, bounds.extents.z) : 0.6f) * 0.6f, 0.5f, 1.5f);
    }

    // A moving body: the sphere follows it.
    private void LateUpdate()
    {
        if (_body == null || _body.Resting) return;
        Vector3 centre = _body.Centre;
        // An exact match means the body has not moved, so the transform is not touched.
        if (centre.x == _placed.x && centre.y == _placed.y && centre.z == _placed.z) return;
        transform.position = centre;
        _placed = centre;
    }

    // The body's stored name, or else its creature's name without the ragdoll ending.
    public string GetHoverName()
    {
        // With no valid ZDO the name is empty.
        if (_body == null || _body.Zdo == null || !_body.Zdo.IsValid()) return "";
        string name = _body.Zdo.GetString(NameKey, "");
        // Both casings of the suffix are removed.
        if (string.IsNullOrEmpty(name)) name = _body.CreatureName.Replace("_ragdoll", "").Replace("_Ragdoll", "");
        if (Localization.instance == null) return name;
        return Localization.instance.Localize(name);
    }

    public string GetHoverText()
    {
        // Looting is offered only when there is loot.
        string text = GetHoverName();
        if (_body == null || !BodyStore.HasLoot(_body.Zdo) || Localization.instance == null) return text;
        return text + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") +
               Loc.T("Hold to Loot");
    }

    public float GetHoverOffset() => 0f;

    // Holding the use key on the body asks for its loot.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only the local player can loot. The method always returns false.
        if (_body == null || user != Player.m_localPlayer) return false;
        int id = GetInstanceID();
        // The first press records the body and the time. Loot is requested once the key has been
        // held on the same body for 0.2 s.
        if (!hold) _press.Press(id, Time.time);
        else if (_press.Held(id, Time.time, 0.2f) && BodyStore.HasLoot(_body.Zdo)) BodyStore.RequestLoot(_body);
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
