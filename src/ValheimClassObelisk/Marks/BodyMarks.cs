using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk.Marks
{
    /// <summary>
    /// Carries over to a kept body what belonged to the living creature: the projectiles
    /// and weapons stuck in it, and its wounds, soot, veins, cracks and ice.
    /// </summary>
    internal static class BodyMarks
    {
        /// <summary>Moves to a body what was the living creature's: the stuck projectiles and
        /// lodged weapons are hung on its bones, and the marks are moved over to it.</summary>
        public static void Carry(Character creature, KeptBody body)
        {
            // A missing creature or body means nothing is carried over.
            if (creature == null || body == null) return;

            // One carry serves every step, so stuck copies, wounds, soot and outlines are matched
            // against the same bones.
            BodyCarry carry = new BodyCarry(body.transform);

            // Each step runs on its own, so one that throws leaves the steps after it still
            // running.
            Try("stuck arrows", delegate
            {
                StuckProjectiles stuck = creature.GetComponent<StuckProjectiles>();
                if (stuck != null)
                    foreach (GameObject copy in stuck.Release())
                        if (Hang(copy, carry)) body.HoldMark(copy);
            });

            // Each lodged weapon keeps its key, so the body holds it under the same key it had on
            // the creature.
            Try("lodged weapons", delegate
            {
                LodgedWeapons lodged = LodgedWeapons.Of(creature);
                if (lodged != null)
                    foreach (KeyValuePair<int, GameObject> weapon in lodged.Release())
                        if (Hang(weapon.Value, carry)) body.HoldLodged(weapon.Key, weapon.Value);
            });

            Try("wounds", delegate { BodyWounds.MoveTo(creature, carry); });
            Try("soot", delegate { BodySoot.MoveTo(creature, carry); });
            Try("veins, cracks and ice", delegate { FxOutline.KeepOn(creature, carry); });
        }

        /// <summary>Rewrites lodged records so they name the body's bones instead of the
        /// creature's: the matching bone where the body has one, otherwise the nearest part
        /// (or the body itself), with the local point and direction recomputed for it.</summary>
        internal static void RebaseRecords(Character creature, KeptBody body, List<LodgedRecord> records)
        {
            BodyCarry carry = new BodyCarry(body.transform);
            foreach (LodgedRecord record in records)
            {
                // The world point is taken from the creature's bone before the record is moved
                // onto the body.
                Transform from = LodgedRecord.BoneAt(creature.transform, record.Bone);
                Vector3 world = from.TransformPoint(record.Local);
                Transform onBody = carry.Bone(from);
                // A matching bone keeps the recorded local point and direction as they are.
                if (onBody == null)
                {
                    // With no part near, the body's root takes the record.
                    onBody = carry.Nearest(world) ?? body.transform;
                    record.Local = onBody.InverseTransformPoint(world);
                    // The direction goes out to world space through the creature's bone and comes
                    // back through the new one.
                    record.LocalDir = onBody.InverseTransformDirection(from.TransformDirection(record.LocalDir));
                }
                // The bone path is rewritten in every case, relative to the body's root.
                record.Bone = LodgedRecord.PathOf(onBody, body.transform);
            }
        }

        private static void Try(string what, Action move)
        {
            try { move(); }
            catch (Exception e)
            {
                // Work a step finished before it threw is left as it is.
                Jotunn.Logger.LogWarning(
                    "[Marks] " + what + " could not be carried over to the body: " + e.Message);
            }
        }

        /// <summary>Hangs a copy of what was stuck in the creature on the body: on the matching
        /// bone keeping its local placement, otherwise on the nearest part keeping its world
        /// placement. A copy with nowhere to hang is destroyed.</summary>
        private static bool Hang(GameObject copy, BodyCarry carry)
        {
            if (copy == null) return false;
            try
            {
                // A matching bone means the copy can sit at the same local spot it had on the
                // creature.
                Transform on = carry.Bone(copy.transform.parent);
                if (on != null)
                {
                    Vector3 p  = copy.transform.localPosition;
                    Quaternion r = copy.transform.localRotation;
                    Vector3 s = copy.transform.localScale;
                    copy.transform.SetParent(on, false);
                    copy.transform.localPosition = p;
                    copy.transform.localRotation = r;
                    copy.transform.localScale = s;
                }
                else
                {
                    // A copy on a part with no match is moved to the nearest part and keeps its
                    // place in the world.
                    on = carry.Nearest(copy.transform.position);
                    if (on == null) { UnityEngine.Object.Destroy(copy); return false; }
                    copy.transform.SetParent(on, true);
                }
                // The copy is shown only once it hangs on the body.
                copy.SetActive(true);
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[Marks] a stuck weapon could not be hung on the body: " + e.Message);
                // A copy that failed to hang is destroyed so none are left loose.
                UnityEngine.Object.Destroy(copy);
                return false;
            }
        }

    }

}
