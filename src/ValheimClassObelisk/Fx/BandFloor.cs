using UnityEngine;
namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Reads the body's real height every frame so the band's floor is always
    /// the actual ground, not the estimate the shader started from.
    /// </summary>
    internal sealed class BandFloor : MonoBehaviour
    {
        private FxOutline _outline;
        private Transform _body;

        public void Bind(FxOutline outline, Transform body)
        {
            _outline = outline;
            _body = body;
            // Pushes the floor once at bind time, so the first frame already uses the body's real
            // height and not the shader's estimate.
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (_outline != null && _body != null)
            {
                _outline.SetFloat("_FloorY", _body.position.y);
            }
        }
    }
}
