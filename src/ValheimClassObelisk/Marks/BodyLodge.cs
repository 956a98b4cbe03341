using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk.Fx;
using Object = UnityEngine.Object;

namespace ValheimClassObelisk.Marks;

/// <summary>
/// Places, draws and wounds hits on kept bodies, and finds the creature prefab a body stands for.
/// </summary>
internal static class BodyLodge
{
    internal struct Entry
    {
        public Transform Bone;
        public Vector3 Point;
        public Vector3 Local;
        public float Through;
        /// the point was laid on the skin rather than found on the collider - only then does it
        /// say how to open a wound
        public bool OnSkin;
        public BodyAnchors.Anchor Anchor;
    }

    /// <summary>
    /// Thickness is measured only within 3 m of the hit. A thicker collider gives zero.
    /// </summary>
    private const float LookThrough = 3f;
    private const string RagdollEnd = "_ragdoll";
    private static readonly Dictionary<string, Character> Creatures = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> NoMatch = new(StringComparer.OrdinalIgnoreCase);
    private static ZNetScene _noMatchScene;
    /// <summary>
    /// The no-match list is reset when the scene changes or its prefab count changes, so a prefab
    /// added later can still be found.
    /// </summary>
    private static int _noMatchCount;

    /// the kept body a collider belongs to, if any
    public static KeptBody BodyOf(Collider collider) =>
        collider == null ? null : collider.GetComponentInParent<KeptBody>();

    /// whether a body can hold records - its ZDO is valid and persistent
    public static bool CanHold(KeptBody body)
    {
        var zdo = body != null ? body.Zdo : null;
        return zdo != null && zdo.IsValid() && zdo.Persistent;
    }

    /// where a hit enters a body: on the body's skin anchors when one is found, otherwise on the
    /// bone of the collider that was hit
    public static bool Find(KeptBody body, Collider collider, Vector3 point, Vector3 direction, out Entry entry)
    {
        entry = default;
        // A near-zero direction cannot be normalised.
        if (body == null || direction.sqrMagnitude < 1e-8f) return false;
        direction.Normalize();
        var anchors = BodyAnchors.OfBody(body.transform, ScaleOf(body));
        if (anchors != null && anchors.Find(point, direction, out var on) && on.Bone != null)
        {
            // the point is kept relative to the anchor's bone, so it moves with the body
            var at = BodyAnchors.Point(on);
            entry = new Entry { Bone = on.Bone, Point = at, Local = on.Bone.InverseTransformPoint(at),
                Through = on.Through, OnSkin = on.Source != null, Anchor = on };
            return true;
        }

        var where = collider == null ? null
            : collider.attachedRigidbody != null ? collider.attachedRigidbody.transform : collider.transform;
        if (where == null) return false;
        var from = where.InverseTransformPoint(point);
        entry = new Entry { Bone = where, Point = point, Local = from, Through = Thickness(collider, point, direction) };
        return true;
    }

    /// writes a record of a weapon lodged on the entry's bone into the body's store and returns its id
    public static int Lodge(KeptBody body, Entry entry, Vector3 direction,
        ItemDrop.ItemData item, int projectile, int itemHash, long thrower)
    {
        var record = LodgedRecord.OnBone(body.transform, entry.Bone, entry.Point,
            direction, entry.Through, item, projectile, itemHash, thrower);
        LodgedStore.Lodge(body.Zdo, record, body.Centre);
        return record.Id;
    }

    /// the part drawn for a weapon in a body - with seconds > 0 it is a mark that goes after that
    /// time, otherwise it is held for the record
    public static void Picture(KeptBody body, Entry entry, Vector3 direction,
        int projectile, int itemHash, float seconds, int record = 0)
    {
        var made = StuckProjectiles.Build(null, entry.Bone, entry.Point,
            direction, entry.Through, projectile, itemHash);
        if (made == null) return;
        if (seconds > 0f) { Object.Destroy(made, seconds); body.HoldMark(made); }
        else body.HoldLodged(record, made);
    }

    /// a lodged weapon opens a spear-sized hole in the body
    public static void Wound(KeptBody body, Entry entry, Vector3 direction)
    {
        Open(body, entry, BodyFxTune.BleedHoleSpear);
    }

    /// an arrow opens an arrow-sized hole
    public static void ArrowWound(KeptBody body, Entry entry)
    {
        if (body != null) Open(body, entry, BodyFxTune.BleedHoleArrow);
    }

    /// a blow that did not lodge: a piercing blow makes a hole, a cutting blow a cut, a blunt one
    /// only blood
    public static void Blow(KeptBody body, Collider collider, Vector3 point, Vector3 direction, HitData.DamageTypes damage)
    {
        if (body == null || SurfaceRules.NameIsHard(body.CreatureName)) return;
        if (!Find(body, collider, point, direction, out var entry)) return;
        // Pierce must strictly exceed both others, so ties fall through. Pierce 10, slash 10 and
        // blunt 0 gives a cut. Slash 5 and blunt 5 also gives a cut. Blunt alone gives only blood.
        bool pierce = damage.m_pierce > damage.m_slash && damage.m_pierce > damage.m_blunt;
        bool cut = !pierce && damage.m_slash > 0f && damage.m_slash >= damage.m_blunt;
        Open(body, entry, pierce ? BodyFxTune.BleedHoleSpear : cut ? -1f : 0f);
    }

    /// opens a wound at the entry - a hole when hole > 0, a cut when below zero, none at zero - and
    /// splashes the creature's blood, if it bleeds at all
    private static void Open(KeptBody body, Entry entry, float hole)
    {
        var creature = CreatureOf(body);
        var look = Blood.Of(creature);
        if (!look.Bleeds) return;
        // Only entries laid on skin anchors open wounds. An entry found on a collider, or a hole
        // of zero, only splashes blood.
        if (entry.OnSkin && hole != 0f)
        {
            var wounds = BodyWounds.OnBody(body.transform, ScaleOf(body), look.Bright, BodyStatusFx.Dried(look));
            if (wounds != null && hole > 0f) wounds.PunctureAt(entry.Anchor, hole);
            else if (wounds != null) wounds.CutAtAnchor(entry.Anchor);
        }
        Splash(creature, body, entry.Point);
    }

    /// where an entry's point is after the bone has moved
    public static Vector3 EntryPoint(Entry entry)
    {
        // When the bone is gone, the world point stored at the hit is used.
        return entry.Bone == null ? entry.Point : entry.Bone.TransformPoint(entry.Local);
    }

    /// a weapon pulled out of a body - drawn again at the entry and slid back out
    public static void RipOut(Entry entry, Vector3 direction, int projectile, int itemHash)
    {
        var made = StuckProjectiles.Build(null, entry.Bone, EntryPoint(entry), direction, entry.Through, projectile, itemHash);
        if (made != null)
        {
            var slide = made.AddComponent<RipSlide>();
            slide.Go(-direction, 0.5f, 0.15f);
        }
    }

    /// only the creature's hit effects that carry splats are played, each tied to this body as
    /// the one that bled
    private static void Splash(Character creature, KeptBody body, Vector3 point)
    {
        var effects = creature != null && creature.m_hitEffects != null
            ? creature.m_hitEffects.m_effectPrefabs : null;
        if (effects == null) return;
        var usable = new List<EffectList.EffectData>();
        foreach (var effect in effects)
        {
            if (effect == null || !effect.m_enabled || !BloodKeep.CarriesSplats(effect.m_prefab)) continue;
            usable.Add(effect);
        }
        if (usable.Count == 0) return;
        var bleeder = new BloodKeep.Bleeder { Found = true, Body = body, At = point };
        var effectList = new EffectList();
        effectList.m_effectPrefabs = usable.ToArray();
        var made = effectList.Create(point, Quaternion.identity, null, 1f, -1);
        foreach (var go in made)
        {
            var catcher = go != null ? go.GetComponent<SplatCatch>() : null;
            if (catcher != null) catcher.From(bleeder);
        }
    }

    /// meters of collider from the hit to where the ray comes out behind it, or zero when it
    /// finds no way out
    private static float Thickness(Collider collider, Vector3 point, Vector3 direction)
    {
        if (collider != null &&
            collider.Raycast(new Ray(point + direction * LookThrough, -direction), out var exit, LookThrough))
            return Vector3.Distance(point, exit.point);
        return 0f;
    }

    /// the creature a kept body stands for, found in the prefab list - the creature's own list is
    /// what its blood is read from
    internal static Character CreatureOf(KeptBody body)
    {
        if (body == null || ZNetScene.instance == null) return null;
        var name = body.CreatureName;
        const string Prefix = "vwc_body:";
        // A "vwc_body:" prefix or a "_ragdoll" suffix is stripped, for example "X_ragdoll" becomes
        // "X".
        if (name.StartsWith(Prefix, StringComparison.Ordinal)) name = name.Substring(Prefix.Length);
        else if (name.EndsWith(RagdollEnd, StringComparison.OrdinalIgnoreCase))
            name = name.Substring(0, name.Length - RagdollEnd.Length);
        return CreatureNamed(name);
    }

    /// a creature by its prefab name, cached once found
    internal static Character CreatureNamed(string name)
    {
        if (string.IsNullOrEmpty(name) || ZNetScene.instance == null) return null;
        // A destroyed prefab compares equal to null in Unity, so a stale cache entry is looked up
        // again.
        if (Creatures.TryGetValue(name, out var cached) && cached != null) return cached;
        if (!ReferenceEquals(_noMatchScene, ZNetScene.instance) || _noMatchCount != ZNetScene.instance.m_prefabs.Count)
        {
            NoMatch.Clear();
            _noMatchScene = ZNetScene.instance;
            _noMatchCount = ZNetScene.instance.m_prefabs.Count;
        }
        // each name is searched for once per scene - a body that does not match any creature would
        // otherwise be searched for in full on every call
        var prefab = ZNetScene.instance.GetPrefab(name);
        bool sameScene = false;
        if (prefab == null && !NoMatch.Contains(name))
        {
            sameScene = true;
            foreach (var created in ZNetScene.instance.m_prefabs)
            {
                if (created != null && string.Equals(created.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    prefab = created;
                    break;
                }
            }
        }
        cached = prefab != null ? prefab.GetComponent<Character>() : null;
        if (cached != null) Creatures[name] = cached;
        else if (sameScene) NoMatch.Add(name);
        return cached;
    }

    /// the creature's standing height against 1.8 m, clamped; 1 when it is not known
    private static float ScaleOf(KeptBody body)
    {
        var creature = CreatureOf(body);
        var bounds = creature != null ? creature.GetComponent<CapsuleCollider>() : null;
        if (bounds == null) return 1f;
        // A capsule of height 1.8 at scale 1 gives 1. Height 5.4 gives 3, clamped to 2.5. Height
        // 0.9 gives 0.5, raised to 0.6.
        return Mathf.Clamp(bounds.height * Mathf.Abs(creature.transform.localScale.y) / 1.8f, 0.6f, 2.5f);
    }

}
