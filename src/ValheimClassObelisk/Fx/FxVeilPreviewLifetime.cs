/*
 * Clears ShadowVeilTune.PreviewAsOther and removes itself once its player is gone, Until has
 * passed or no shadow_veil attachment remains; destruction also clears it.
 */
using UnityEngine;

namespace ValheimClassObelisk.Fx;
internal sealed class FxVeilPreviewLifetime : MonoBehaviour
{
    internal float Until;
    private void Update()
    {
        var player = GetComponent<Player>();
        if (player == null || Time.time >= Until
            || FxAttachment.Find(player, "shadow_veil") == null)
        {
            ShadowVeilTune.PreviewAsOther = false;
            Destroy(this);
        }
    }
    private void OnDestroy() => ShadowVeilTune.PreviewAsOther = false;
}
