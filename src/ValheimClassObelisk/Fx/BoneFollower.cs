using UnityEngine;
namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Moves and turns a child by a body bone plus an offset held in that
    /// body's own frame — so the fire arm stays where the fist is, however
    /// the body turns, and the palm field points along the arm.
    /// </summary>
    internal sealed class BoneFollower : MonoBehaviour
    {
        private Transform _body;
        private Transform _bone;
        private Vector3 _offset;
        private Vector3 _direction;

        public static GameObject Create(GameObject root, string name, Transform body, Transform bone,
            Vector3 offset = default, Vector3 direction = default)
        {
            var go = new GameObject("ClassFx_" + name);
            go.transform.SetParent(root.transform, false);
            var f = go.AddComponent<BoneFollower>();
            f._body = body;
            // A missing bone falls back to the body itself, so the child then tracks the body
            // origin plus the offset.
            f._bone = bone != null ? bone : body;
            f._offset = offset;
            f._direction = direction;
            // Places the child before its first frame, so it is never drawn one frame late.
            f.LateUpdate();
            return go;
        }

        private void LateUpdate()
        {
            if (_body == null || _bone == null) { return; }
            var tf = transform;
            tf.position = _bone.position + _body.TransformDirection(_offset);
            // A zero direction can't be normalised into a look rotation, so the rotation is left
            // as it was.
            if (_direction.sqrMagnitude > 0.0001f)
            {
                tf.rotation = Quaternion.LookRotation(_body.TransformDirection(_direction.normalized), _body.up);
            }
        }
    }
}
