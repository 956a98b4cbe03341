using UnityEngine;

namespace ValheimClassObelisk.Fx;

/// Lets ONE creature wear the status-effect look Valheim itself uses (the start
/// effect's visuals, without its sounds) for a bounded time, or until the status it
/// watches is gone.
internal sealed class VanillaStatusLook : MonoBehaviour
{
    private const int Slots = 3; // fire, spirit, poison
    private const float PollSeconds = 0.25f;
    private const float FirstSeen = 0.75f; // the watched status may arrive a little after the look

    private readonly GameObject[][] _made = new GameObject[Slots][];
    private readonly float[] _until = new float[Slots];
    private readonly int[] _watch = new int[Slots];     // the status hash whose removal ends a look
    private readonly bool[] _seen = new bool[Slots];    // that hash has been on the character
    private readonly float[] _born = new float[Slots];
    private float _nextPoll;
    private Character _character;

    public static bool Covers(Element element) => Slot(element) >= 0;

    public static void Show(Character target, Element element, float seconds, int watchHash = 0)
    {
        int slot = Slot(element);
        if (target == null || slot < 0 || seconds <= 0f) return;
        try
        {
            // One component per character holds all three slots.
            var look = target.GetComponent<VanillaStatusLook>() ?? target.gameObject.AddComponent<VanillaStatusLook>();
            look._character = target;
            look.Begin(slot, element, seconds, watchHash);
        }
        catch (System.Exception e) { Jotunn.Logger.LogWarning("[ClassFx] the game's own status look could not be shown: " + e.Message); }
    }

    private static int Slot(Element element) => element switch
    {
        Element.Fire => 0,
        Element.Spirit => 1,
        Element.Poison => 2,
        _ => -1,
    };

    private void Begin(int slot, Element element, float seconds, int watchHash)
    {
        enabled = true;
        // The end time only moves later. A 1 s call at t=10 leaves an end of t=12 as it is.
        _until[slot] = Mathf.Max(_until[slot], Time.time + seconds);
        // A running look keeps its original watched hash and start time.
        if (Showing(slot)) return; // a look already on: the next poll takes it down on time
        // Objects destroyed elsewhere leave a non-null array behind; it is cleared before the look
        // is built anew.
        if (_made[slot] != null) Clear(slot); // leftovers whose objects are gone

        _watch[slot] = watchHash;
        _seen[slot] = false;
        _born[slot] = Time.time;
        var status = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(VanillaFxSuppressor.StatusHash(element)) : null;
        var effects = status != null ? VanillaFxSuppressor.VisualsOf(status.m_startEffects) : null;
        // A status with no visual entries leaves the slot empty, and the next Update switches the
        // component off.
        if (effects == null || effects.m_effectPrefabs.Length == 0) return;
        // Create the effects without initializing any ZNetView on them.
        bool forceInit = ZNetView.m_forceDisableInit;
        // Restored in finally, so a failing Create cannot leave the global flag set for other
        // spawns.
        ZNetView.m_forceDisableInit = true;
        try
        {
            _made[slot] = effects.Create(_character.GetCenterPoint(), _character.transform.rotation,
                _character.transform, _character.GetRadius() * 2f, -1, default);
        }
        finally { ZNetView.m_forceDisableInit = forceInit; }
    }

    private void Update()
    {
        bool dead = _character == null || _character.IsDead();
        bool poll = Time.time >= _nextPoll;
        // Status checks run every 0.25 s; death and the end time are checked every frame.
        if (poll) _nextPoll = Time.time + PollSeconds;
        bool any = false;
        for (int slot = 0; slot < Slots; slot++)
        {
            if (_made[slot] == null) continue;
            if (dead || Time.time >= _until[slot] || (poll && StatusGone(slot))) Clear(slot);
            else any = true;
        }
        // The component stays off while no slot has objects, and Begin switches it on again.
        enabled = any;
    }

    private bool Showing(int slot)
    {
        if (_made[slot] == null) return false;
        foreach (var g in _made[slot]) if (g != null) return true;
        return false;
    }

    // Whether the status this look announces has ended: it was on the character and is
    // gone now, or it never arrived within FirstSeen on the owner.
    private bool StatusGone(int slot)
    {
        // A hash of 0 means nothing is watched, so only the end time or death ends the look.
        if (_watch[slot] == 0 || _character == null) return false;
        var sem = _character.GetSEMan();
        if (sem != null && sem.HaveStatusEffect(_watch[slot])) { _seen[slot] = true; return false; }
        // Never seen: only the owner, after a short wait, takes that as the end.
        return _seen[slot] || (Time.time - _born[slot] > FirstSeen && _character.IsOwner());
    }

    private void Clear(int slot)
    {
        foreach (var g in _made[slot])
            if (g != null) Object.Destroy(g);
        _made[slot] = null;
    }

    private void OnDestroy()
    {
        for (int slot = 0; slot < Slots; slot++)
            if (_made[slot] != null) Clear(slot); // the effect persists only while shown
    }
}
