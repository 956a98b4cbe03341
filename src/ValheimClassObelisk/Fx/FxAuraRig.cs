/*
 * Keeps at most one active aura per player and status name in a static registry, and a repeat
 * Begin only pushes back the existing aura's deadline. Begin makes a root parented to the player,
 * and Ring adds ground circles to that root. Update retires the rig when the player is gone or
 * dead, the deadline passes, or the owner no longer has the status effect. Retire stops the pieces
 * and destroys the root two seconds later, and OnDestroy repeats the cleanup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Fx;

/// <summary>
/// The lifecycle of an on-player FX ensemble: attaching pieces, linking them both
/// ways, and being carried on the body.
/// </summary>
internal sealed class FxAuraRig : MonoBehaviour
{
    private static readonly Dictionary<string, FxAuraRig> Live =
        new Dictionary<string, FxAuraRig>();

    private readonly List<FxGroundCircle> _rings = new List<FxGroundCircle>();

    public static GameObject Begin(Player player, string statusName, float seconds)
    {
        if (player == null) return null;
        // An instance ID of 5 and status "Storm" give the key "5|Storm".
        var key = player.GetInstanceID() + "|" + statusName;
        if (Live.TryGetValue(key, out var live) && live != null && !live._stopping)
        {
            // A repeat call only extends the deadline and returns null, so no second root is
            // handed out.
            live._until = Time.time + seconds + 0.5f;
            return null;
        }

        var root = Fx.Root("aura_" + statusName, player.transform.position, 0f, player.transform, true);
        if (root == null) return null;

        var rig = root.AddComponent<FxAuraRig>();
        rig._key = key;
        rig._player = player;
        // Update uses this hash to look the status effect up on the player.
        rig._hash = statusName.GetStableHashCode();
        rig._born = Time.time;
        rig._until = Time.time + seconds + 0.5f;
        Live[key] = rig;
        return root;
    }

    private string _key;
    private Player _player;
    private int _hash;
    private float _born;
    private float _until;
    private bool _stopping;

    public static void Ring(GameObject root, Func<float> radius, Color colour, float width)
    {
        var rig = root != null ? root.GetComponent<FxAuraRig>() : null;
        if (rig == null) return;
        var ring = FxGroundCircle.Standing(rig._player.transform, radius, colour, width, 1.1f);
        if (ring != null) rig._rings.Add(ring);
    }

    /// <summary>
    /// Retire every aura standing on this player.
    /// </summary>
    public static void Stop(Player player)
    {
        if (player == null) return;
        // Iterates over a copy because Retire removes entries from Live.
        foreach (var rig in new List<FxAuraRig>(Live.Values))
        {
            if (rig != null && rig._player == player) rig.Retire();
        }
    }

    public static int Count => Live.Count;

    private void Update()
    {
        if (_stopping) return;
        var gone = _player == null || _player.IsDead() || Time.time > _until;
        // Skips the status check for the first 0.5 s after Begin, and runs it only on the owning
        // client.
        if (!gone && Time.time - _born > 0.5f && _player.IsOwner())
        {
            var se = _player.GetSEMan();
            gone = se == null || !se.HaveStatusEffect(_hash);
        }
        if (gone) Retire();
    }

    private void Retire()
    {
        if (_stopping) return;
        _stopping = true;

        foreach (var attachment in GetComponents<FxAttachment>()) attachment.End();
        foreach (var wing in GetComponentsInChildren<StormWingMesh>()) wing.gameObject.SetActive(false);

        // Clearing the callback before invoking it makes it fire only once, even though OnDestroy
        // invokes it too.
        var retired = Retired;
        Retired = null;
        retired?.Invoke();

        // Removes the entry only if it still points to this rig, since a newer rig may have
        // replaced it.
        if (_key != null && Live.TryGetValue(_key, out var live) && live == this) Live.Remove(_key);

        foreach (var system in GetComponentsInChildren<ParticleSystem>())
        {
            system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        foreach (var light in GetComponentsInChildren<Light>())
        {
            UnityEngine.Object.Destroy(light.gameObject);
        }
        foreach (var crackle in GetComponents<FxCrackle>())
        {
            UnityEngine.Object.Destroy(crackle);
        }
        foreach (var ring in _rings)
        {
            if (ring != null) ring.Stop();
        }
        // The two-second delay gives stopped particles and rings time to fade.
        UnityEngine.Object.Destroy(gameObject, 2f);
    }

    private void OnDestroy()
    {
        if (_key != null && Live.TryGetValue(_key, out var live) && live == this) Live.Remove(_key);
        var retired = Retired;
        Retired = null;
        retired?.Invoke();
        foreach (var ring in _rings)
        {
            if (ring != null) ring.Stop();
        }
    }

    public System.Action Retired;
}
