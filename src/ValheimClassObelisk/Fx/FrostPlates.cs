using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// A covering of ice plates over the body, laid on a shell copy of that body.
    /// </summary>
    /// <remarks>
    /// The covering grows toward <see cref="AuraTune.FrostPlateCover"/> while it is on and
    /// melts off once <see cref="Melt"/> is called, after which the shell is removed.
    /// </remarks>
    internal sealed class FrostPlates : MonoBehaviour
    {
        private const string Key = "frostplates";

        /// <summary>How fast the covering spreads while it is on.</summary>
        private const float GrowPerSecond = 0.7f;

        /// <summary>How fast it melts once the frost ends - quicker than it forms.</summary>
        private const float MeltPerSecond = 1.6f;

        private FxOutline _shell;
        private Character _owner;
        private float _cover;
        private bool _melting;

        /// <summary>The shell for this body, growing toward the configured coverage. Null when the body could not be wrapped.</summary>
        public static FrostPlates Add(Player player)
        {
            Material material = FxAssets.Ice;
            // Without the ice material there is no shell, and null is returned.
            FxOutline plates = material != null ? FxOutline.AttachMaterial(player, Key, material, true) : null;
            if (plates == null) return null;
            FrostPlates script = plates.GetComponent<FrostPlates>();
            // Adding to a body that already has a shell keeps its script and coverage, so a re-add
            // during a melt grows back from where it is.
            if (script == null)
            {
                script = plates.gameObject.AddComponent<FrostPlates>();
                script._shell = plates;
                script._owner = player;
                IceVariant.Pick(player).ApplyTo(plates);
                plates.SetFloat("_Spike", AuraTune.FrostPlateLump);
                plates.SetFloat("_Coverage", 0f);
            }
            // A new frost cancels any melt in progress.
            script._melting = false;
            return script;
        }

        /// <summary>The frost ended - melt off now.</summary>
        public void Melt() { _melting = true; }

        private void Update()
        {
            float target = _melting ? 0f : AuraTune.FrostPlateCover;
            // Growing from 0 to 0.42 at 0.7 per second takes 0.6 s; melting it at 1.6 per second
            // takes about 0.26 s.
            _cover = Mathf.MoveTowards(_cover, target, Time.deltaTime * (target > _cover ? GrowPerSecond : MeltPerSecond));
            if (_shell != null) _shell.SetFloat("_Coverage", _cover);
            // Stops at 0.01 rather than exactly zero.
            if (_melting && _cover <= 0.01f) FxOutline.Remove(_owner, Key);
        }
    }
}
