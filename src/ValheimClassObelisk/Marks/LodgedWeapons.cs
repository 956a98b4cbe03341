/*
 * Keeps one shown object on a creature for each lodged-weapon record that LodgedStore holds for
 * it. Refresh compares the store's revision with the last one it saw. On a change, Rebuild reuses
 * objects whose record id is still stored, builds the rest through StuckProjectiles.Build and
 * destroys those whose record is gone. Refresh also deactivates every copy while BodySpots reports
 * no nearness at the creature. TryAimed and HideNearest pick a copy by aim line or by point, and
 * Release hands the objects over so destroying the component no longer destroys them.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk.Marks
{
    // The shown copies of every weapon a creature still carries, rebuilt from
    // the stored records.
    internal sealed class LodgedWeapons : MonoBehaviour
    {
        /// <summary>
        /// Largest sideways distance, in world units, between the aim line and a copy that TryAimed
        /// still accepts.
        /// </summary>
        private const float AimReach = 0.7f;

        private Character _owner;
        private ZNetView _view;
        private readonly List<Copy> _copies = new List<Copy>();
        /// <summary>
        /// Starts at -1 so the first Refresh rebuilds, unless the store itself reports -1.
        /// </summary>
        private int _revision = -1;
        /// <summary>
        /// Lets Refresh touch the copies only when the hidden state flips, and lets Rebuild create
        /// new copies already in that state.
        /// </summary>
        private bool _hidden;

        public static LodgedWeapons Of(Character character)
        {
            // Only looks the component up; unlike For, it never adds one.
            return character != null ? character.GetComponent<LodgedWeapons>() : null;
        }

        public static LodgedWeapons For(Character character)
        {
            LodgedWeapons weapons = character.GetComponent<LodgedWeapons>();
            if (weapons == null)
            {
                // Owner and view are set only here, so a component added any other way keeps a
                // null owner and its Refresh does nothing.
                weapons = character.gameObject.AddComponent<LodgedWeapons>();
                weapons._owner = character;
                weapons._view = character.GetComponent<ZNetView>();
            }
            return weapons;
        }

        public int Count { get { return _copies.Count; } }

        public LodgedRecord Newest
        {
            // Rebuild adds copies in the order LodgedStore.Read yields records, so this is the
            // last record read, whether or not its object still exists.
            get { return _copies.Count > 0 ? _copies[_copies.Count - 1].Record : null; }
        }

        // The copies follow the store.
        public void Refresh()
        {
            if (_owner == null)
            {
                return;
            }
            // A creature without a valid network view passes null to the store.
            int revision = LodgedStore.Revision(_view != null && _view.IsValid() ? _view.GetZDO() : null);
            if (revision != _revision)
            {
                _revision = revision;
                Rebuild();
            }
            // Zero or less nearness at the creature's position hides the copies; they are
            // deactivated, not destroyed.
            bool hidden = BodySpots.NearnessAt(transform.position) <= 0f;
            if (hidden != _hidden)
            {
                _hidden = hidden;
                foreach (Copy copy in _copies)
                {
                    if (copy.Object != null)
                    {
                        copy.Object.SetActive(!hidden);
                    }
                }
            }
        }

        // The copy closest to the aim line, ahead of the origin and within reach,
        // or none.
        public bool TryAimed(Vector3 origin, Vector3 direction, out LodgedRecord record)
        {
            record = null;
            float best = AimReach;
            foreach (Copy copy in _copies)
            {
                if (copy.Object == null)
                {
                    continue;
                }
                Vector3 toPoint = copy.Object.transform.position - origin;
                // Direction is taken to be unit length, so along is the distance ahead of the
                // origin and across is the perpendicular distance to the line. Example: a copy 2
                // ahead and 0.5 to the side gives across 0.5, under the 0.7 reach, and wins unless
                // another copy lies closer to the line.
                float along = Vector3.Dot(toPoint, direction);
                if (along < 0f)
                {
                    continue;
                }
                float across = (toPoint - direction * along).magnitude;
                if (across < best)
                {
                    best = across;
                    record = copy.Record;
                }
            }
            return record != null;
        }

        // The copy nearest the point, within reach, goes.
        public void HideNearest(Vector3 point)
        {
            Copy nearest = null;
            float best = 1f;
            foreach (Copy copy in _copies)
            {
                if (copy.Object == null || copy.Record == null)
                {
                    continue;
                }
                // Distance is measured from where the record places the weapon on its bone, not
                // from the copy's own transform.
                Vector3 world = LodgedRecord.BoneAt(_owner.transform, copy.Record.Bone).TransformPoint(copy.Record.Local);
                float distance = Vector3.Distance(world, point);
                if (distance < best)
                {
                    best = distance;
                    nearest = copy;
                }
            }
            if (nearest != null)
            {
                // The entry stays with a null object, so Count is unchanged and Release skips it.
                // The next Rebuild after a revision change finds no live object for the record and
                // builds it again.
                Object.Destroy(nearest.Object);
                nearest.Object = null;
            }
        }

        // Where a record sits on the target in the world, and which way it points.
        public static void PlaceOf(Character target, LodgedRecord record, out Vector3 point, out Vector3 direction)
        {
            Transform bone = LodgedRecord.BoneAt(target.transform, record.Bone);
            point = bone.TransformPoint(record.Local);
            direction = bone.TransformDirection(record.LocalDir);
            // A near-zero stored direction falls back to the target's facing, so Normalize gets a
            // usable vector.
            if (direction.sqrMagnitude < 0.000001f)
            {
                direction = target.transform.forward;
            }
            direction.Normalize();
        }

        private void Rebuild()
        {
            // Old copies move to a work list; matched ones are taken out of it, and whatever is
            // left at the end is destroyed.
            List<Copy> was = new List<Copy>(_copies);
            _copies.Clear();
            // With no local player, me is 0 and no copy glows.
            long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            foreach (LodgedRecord record in LodgedStore.Read(_owner))
            {
                int kept = was.FindIndex(delegate (Copy entry) { return entry.Record.Id == record.Id; });
                if (kept >= 0 && was[kept].Object != null)
                {
                    _copies.Add(was[kept]);
                    was.RemoveAt(kept);
                    continue;
                }
                PlaceOf(_owner, record, out Vector3 point, out Vector3 direction);

                GameObject copy = StuckProjectiles.Build(_owner, LodgedRecord.BoneAt(_owner.transform, record.Bone), point, direction, record.Through, record.Projectile, record.ItemHash, true, 0, 1f);
                if (copy != null)
                {
                    copy.SetActive(!_hidden);
                    if (me != 0L && record.Thrower == me)
                    {
                        MarksFx.Glow(copy.transform, -direction * 0.6f);
                    }
                }
                // A failed build still adds an entry with a null object, so a later rebuild tries
                // that record again.
                _copies.Add(new Copy { Record = record, Object = copy });
            }
            foreach (Copy left in was)
            {
                if (left.Object != null)
                {
                    Object.Destroy(left.Object);
                }
            }
        }

        // Hands over the live copies by record id and forgets them.
        internal Dictionary<int, GameObject> Release()
        {
            Dictionary<int, GameObject> kept = new Dictionary<int, GameObject>();
            foreach (Copy copy in _copies)
            {
                if (copy.Object != null)
                {
                    kept.Add(copy.Record.Id, copy.Object);
                }
            }
            // After clearing, OnDestroy no longer destroys these objects. _revision is not reset,
            // so no rebuild happens until the store's revision changes.
            _copies.Clear();
            return kept;
        }

        private void Clear()
        {
            foreach (Copy copy in _copies)
            {
                if (copy.Object != null)
                {
                    Object.Destroy(copy.Object);
                }
            }
            _copies.Clear();
        }

        private void OnDestroy()
        {
            // Destroying the component takes its copies with it, except those already released.
            Clear();
        }

        private sealed class Copy
        {
            public LodgedRecord Record;
            public GameObject Object;
        }
    }
}
