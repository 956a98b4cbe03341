using System;
using UnityEngine;

namespace ValheimClassObelisk.Fx;
// A flame (or anything that should shine from a boot) has to track the FOOT, and a
// child of the whole body does not: a walk cycle swings the foot fore and aft. The
// foot bone's own rotation is the whole motion, so the offset is carried into its
// frame each frame - the same idea as a weapon holder, minus the socket. With no
// foot, the offset is taken in the body's frame.
internal sealed class FootFollower : MonoBehaviour
{
    // Rest rotations carrying each foot bone's frame to a toe-forward frame, for the
    // left and the right foot.
    internal static Quaternion RestLeft = new Quaternion(0.002f, -0.454f, -0.891f, -0.001f);
    internal static Quaternion RestRight = new Quaternion(0.003f, -0.455f, -0.89f, -0.001f);

    private Transform _body, _foot;
    private bool _left;
    private Vector3 _offset, _direction;

    public static GameObject Create(GameObject root, string name, Transform body,
        Transform foot, Vector3 offset, Vector3 direction)
    {
        var go = new GameObject("ClassFx_" + name);
        go.transform.SetParent(root.transform, false);
        var f = go.AddComponent<FootFollower>();
        f._body = body;
        f._foot = foot;
        // The side comes from an ordinal "Left" prefix. Every other name, or a missing foot, uses
        // RestRight.
        f._left = foot != null && foot.name.StartsWith("Left", StringComparison.Ordinal);
        f._offset = offset;
        f._direction = direction;
        // Placed at once, so the effect does not sit at the root for its first frame.
        f.LateUpdate();
        return go;
    }

    internal static Transform Toe(Transform foot) =>
        foot == null ? null : foot.Find(foot.name.Replace("Foot", "ToeBase"));

    // The rotation from the foot bone to a frame looking from foot to toe, upright on
    // the body.
    internal static bool MeasureRest(Transform body, Transform foot, out Quaternion rest)
    {
        rest = Quaternion.identity;
        var toe = Toe(foot);
        if (body == null || foot == null || toe == null) return false;
        // Flattened onto the body's up plane, so the frame stays level with the body. A toe
        // straight above or below the foot gives no usable direction.
        var forward = Vector3.ProjectOnPlane(toe.position - foot.position, body.up);
        if (forward.sqrMagnitude < 1e-6f) return false;
        // Rest is chosen so that foot.rotation × rest equals the upright toe-forward frame at the
        // moment of measuring. Afterwards it turns with the foot.
        rest = Quaternion.Inverse(foot.rotation) * Quaternion.LookRotation(forward, body.up);
        return true;
    }

    private void LateUpdate()
    {
        if (_body == null) return;
        var r = _foot != null ? _foot.rotation * (_left ? RestLeft : RestRight) : _body.rotation;
        // Runs in LateUpdate, after animation has posed the bones for the frame.
        transform.position = (_foot != null ? _foot.position : _body.position) + r * _offset;
        var world = r * _direction;
        // A zero direction would give LookRotation nothing to aim along, so rotation is then left
        // as it was.
        if (world.sqrMagnitude > 1e-6f)
            transform.rotation = Quaternion.LookRotation(world, r * Vector3.up);
    }
}
