using System;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using ValheimClassObelisk.Marks;

namespace ValheimClassObelisk.Fx
{
    // What a broken arrow looks like in the world after it lands. Whether the shaft stays,
    // snaps off, or shatters is all ArrowRules; this script only makes it on every machine,
    // judges how thick the wood is, hangs the stub on whatever stood the shot, and drops it
    // after a minute.
    internal static class ArrowRest
    {
        /// <summary>How long a broken shaft stays in the world.</summary>
        public const float Seconds = 60f;
        private const float Size = 1f;
        /// <summary>The share of the shaft the stub keeps when it breaks.</summary>
        private const float StubShare = 0.35f;
        /// <summary>The whole shaft's share when the stub is too slim to keep.</summary>
        private const float WholeStubShare = 0.45f;
        /// <summary>Into the ground, so the flight does not hang above the tuft that snapped off.</summary>
        private const float Sink = 0.15f;
        private const float InsideKept = 0.1f;
        /// <summary>Enough past the contact that the bolt sits in the shield.</summary>
        private const float ShieldSink = 0.05f;
        /// <summary>The part of a shaft that stays when it snaps against stone.</summary>
        private const float ShaftShare = 0.6f;
        /// <summary>The share used to judge where a shaft breaks against stone.</summary>
        private const float PointShare = 0.45f;
        private const float KickBack = 2.4f;
        private const float KickUp = 1.6f;
        /// <summary>How far before and after the tip to look for the thing that stopped it.</summary>
        private const float HoldLook = 0.5f;
        /// <summary>
        /// One shared buffer, reused on every call; more than 32 hits falls back to RaycastAll.
        /// </summary>
        private static readonly RaycastHit[] HoldHits = new RaycastHit[32];
        private const float EvenSize = 1.05f;

        /// <summary>What the last shot landed in, for the test panel to show.</summary>
        public static string LastHold
        {
            get
            {
                // The note is shown only when no holder was recorded.
                return _lastHolder == null
                    ? _lastHoldNote
                    : _lastHolder.name + " " + _lastHolder.lossyScale.ToString("0.00") + " -> " + (_lastEven != null ? _lastEven.name : "none");
            }
        }
        private static string _lastHoldNote = "";

        // What this copy was actually carried by and which transform it was parented to.
        private static Transform _lastHolder;
        private static Transform _lastEven;

        /// <summary>
        /// The shaft a shot left behind. The flight, the point and whatever stopped it are the
        /// caller's; this only paints them all where everyone is.
        /// </summary>
        /// <param name="piece">The piece it landed on - the stub hangs on it and goes when it does.</param>
        /// <param name="shieldOwner">Whoever held the shield, for the shaft to hang on.</param>
        public static void Show(int projectile, Vector3 tip, Vector3 direction, ArrowOutcome outcome, Character shieldOwner, ZNetView piece = null, int ammo = 0)
        {
            // When FxNet.Send takes the message, nothing is drawn here. The outcome travels as a
            // number in F1, so the ArrowOutcome values must mean the same on every machine.
            if (FxNet.Send(new FxMsg { Id = FxId.ArrowRest, A = tip, B = direction, I1 = projectile, I2 = ammo, F1 = (int)outcome, Z1 = FxNet.IdOf(shieldOwner), Z2 = FxNet.IdOf(piece) })) return;
            // A direction shorter than 0.001 cannot be normalized into a facing, so nothing is
            // drawn.
            if (!Fx.Enabled || direction.sqrMagnitude < 1e-6f) return;
            try
            {
                // From here the direction is unit length, so every offset along it (Sink,
                // ShieldSink, the shaft share) is in world units.
                direction.Normalize();
                // Any outcome not listed draws nothing.
                switch (outcome)
                {
                    case ArrowOutcome.StubInGround: Stub(projectile, ammo, tip, direction, HolderOf(piece, tip, direction)); break;
                    case ArrowOutcome.ShaftOnStone: Shaft(projectile, ammo, tip, direction); break;
                    case ArrowOutcome.InShield:     Shield(projectile, ammo, tip, direction, shieldOwner); break;
                }
            }
            catch (Exception exception)
            {
                // Only the message is logged, and the exception does not reach the caller.
                Jotunn.Logger.LogWarning("[ClassFx] a broken arrow could not be drawn: " + exception.Message);
            }
        }

        private static void Stub(int projectile, int ammo, Vector3 tip, Vector3 direction, Transform holder)
        {
            float shaft;
            // BuildFree may give null, and then nothing is drawn for this outcome.
            GameObject stub = StuckProjectiles.BuildFree(projectile, ammo, tip, direction, out shaft, Size, arrow: true);
            if (stub == null) return;
            // The removal is scheduled right after building, so every later path still drops the
            // stub after Seconds.
            UnityEngine.Object.Destroy(stub, Seconds);
            float along, across;
            StuckProjectiles.Extent(stub.transform, out along, out across);
            float sink = Sink;                 // into the tuft it stood in, so it does not hang over the snapped-off bit
            float breakAt = ArrowRules.BreakAt(along, across, sink, StubShare);
            // The same roll goes to KeepStub and DropEnd, so both agree on how this shaft broke.
            float roll = UnityEngine.Random.value * 100f;
            // The last argument is the shaft less the sunk part plus InsideKept: along 0.8 gives
            // 0.8 - 0.15 + 0.1 = 0.75. The stone and shield cases pass 1000 here instead.
            if (BrokenArrow.KeepStub(stub.transform, breakAt, roll, along - sink + InsideKept))
            {
                stub.transform.position += direction * sink;
                BrokenArrow.DropEnd(stub, projectile, ammo, breakAt, roll, -direction);
            }
            else
            {
                // Too thin to stand on its own - leave the whole shaft.
                stub.transform.position += direction * (shaft * (1f - WholeStubShare));
            }
            // Once parented, the stub also goes if its holder is destroyed before the minute is
            // up.
            HangOn(stub, holder);
        }
        private static void Shaft(int projectile, int ammo, Vector3 tip, Vector3 direction)
        {
            float shaft;
            // Built ShieldSink short of the tip, so the copy starts outside the stone; the shield
            // case adds it instead.
            GameObject copy = StuckProjectiles.BuildFree(projectile, ammo, tip - direction * ShieldSink, direction, out shaft, Size, arrow: true);
            // Even with no copy, the snapped-off bits are still shown at the tip.
            if (copy == null) { BrokenArrow.Snapped(tip, -direction); return; }
            UnityEngine.Object.Destroy(copy, Seconds);
            float along, across;
            StuckProjectiles.Extent(copy.transform, out along, out across);
            // Nothing sinks into stone, so the sink is zero.
            float breakAt = ArrowRules.BreakAt(along, across, 0f, PointShare);
            float roll = UnityEngine.Random.value * 100f;
            if (BrokenArrow.KeepStub(copy.transform, breakAt, roll, 1000f))
            {
                // The kept part drops its end and falls back off the stone.
                BrokenArrow.DropEnd(copy, projectile, ammo, breakAt, roll, -direction);
                // Thrown back along -direction with KickBack and lifted with KickUp.
                BrokenArrow.Fall(copy, breakAt, along, -direction, KickBack, KickUp);
            }
            else
            {
                // The shaft is shortened to the part that survives, falls back off the stone,
                // and the snapped-off rest is shown at the tip.
                Vector3 sh = copy.transform.localScale;
                // Only local z is shortened, so the shaft must run along its local z. A z of 1.0
                // becomes 0.6.
                copy.transform.localScale = new Vector3(sh.x, sh.y, sh.z * ShaftShare);
                // Measured again because the shortened shaft has a new length.
                StuckProjectiles.Extent(copy.transform, out along, out across);
                BrokenArrow.Fall(copy, across, along, -direction, KickBack, KickUp);
                BrokenArrow.Snapped(tip, -direction);
            }
        }
        private static void Shield(int projectile, int ammo, Vector3 tip, Vector3 direction, Character owner)
        {
            // The stub hangs on the shield in the owner's hand, so it moves with it. The bolt
            // goes into the shield a little, so it stands like an arrow stuck in something.
            Transform arm = ShieldOf(owner);
            float shaft;
            // ShieldSink past the contact, into the shield.
            GameObject copy = StuckProjectiles.BuildFree(projectile, ammo, tip + direction * ShieldSink, direction, out shaft, Size, arrow: true);
            if (copy == null) return;
            UnityEngine.Object.Destroy(copy, Seconds);
            float along, across;
            StuckProjectiles.Extent(copy.transform, out along, out across);
            // The same ShieldSink is given as the buried length, so the break is judged on the
            // part that shows.
            float breakAt = ArrowRules.BreakAt(along, across, ShieldSink, StubShare);
            float roll = UnityEngine.Random.value * 100f;
            if (BrokenArrow.KeepStub(copy.transform, breakAt, roll, 1000f))
                BrokenArrow.DropEnd(copy, projectile, ammo, breakAt, roll, -direction);
            // The arm may be the owner's own transform, or null when there is no owner.
            HangOn(copy, arm);
        }

        /// <summary>
        /// Parents the stub onto the nearest transform, from the holder upward, whose scale is
        /// even on every axis, so the stub is not squashed or skewed by its parent.
        /// </summary>
        private static void HangOn(GameObject copy, Transform holder)
        {
            // The note is cleared too, so the test panel never shows an older shot.
            if (holder == null)
            {
                _lastEven = null;
                _lastHolder = null;
                _lastHoldNote = "none";
                return;
            }
            Transform t = holder;
            while (t != null && !Even(t.lossyScale)) t = t.parent;
            _lastHolder = holder;
            _lastEven = t;
            // true keeps the stub's world pose, so the moves already made along direction survive
            // the parenting.
            if (t != null) copy.transform.SetParent(t, true);
        }

        /// <summary>
        /// Every axis within EvenSize of every other. A zero axis is always uneven, since a
        /// child parented to it would be squashed along that axis.
        /// </summary>
        private static bool Even(Vector3 size)
        {
            // Absolute values, so a mirrored (negative) axis can still count as even.
            float big = Mathf.Max(Mathf.Abs(size.x), Mathf.Max(Mathf.Abs(size.y), Mathf.Abs(size.z)));
            float small = Mathf.Min(Mathf.Abs(size.x), Mathf.Min(Mathf.Abs(size.y), Mathf.Abs(size.z)));
            // (1, 1, 1.04) is even; (1, 1, 1.1) is not, since 1.1 / 1 is not below 1.05.
            return small > 1e-5f && big / small < EvenSize;
        }

        /// <summary>Who the shot landed in, from the collider the tip struck rather than the piece at the tip.</summary>
        /// <remarks>
        /// Only colliders under the piece count. A collider with a rigidbody is preferred;
        /// otherwise the nearest hit decides.
        /// </remarks>
        private static Transform HolderOf(ZNetView piece, Vector3 tip, Vector3 direction)
        {
            if (piece == null)
            {
                _lastEven = null; _lastHolder = null; _lastHoldNote = "no piece";
                return null;
            }
            RaycastHit[] greens = HoldHits;
            // A ray of length 1.0 from half a unit behind the tip to half past it, on all layers,
            // ignoring triggers.
            int count = Physics.RaycastNonAlloc(tip - direction * HoldLook, direction, greens, HoldLook * 2f, -1, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the allocating RaycastAll is used instead.
            if (count == greens.Length) { greens = Physics.RaycastAll(tip - direction * HoldLook, direction, HoldLook * 2f, -1, QueryTriggerInteraction.Ignore); count = greens.Length; }
            Transform best = null;
            float bestDistance = float.MaxValue;
            bool bestBody = false;
            for (int g = 0; g < count; g++)
            {
                RaycastHit hit = greens[g];
                // IsChildOf is also true for the piece's own transform, so the piece's own
                // colliders count.
                if (hit.collider == null || !hit.collider.transform.IsChildOf(piece.transform)) continue;
                bool body = hit.collider.attachedRigidbody != null;
                // NonAlloc results are unsorted, so distance is compared here. Any rigidbody hit
                // beats any hit without one.
                if ((body && !bestBody) || (body == bestBody && hit.distance < bestDistance))
                {
                    bestBody = body;
                    bestDistance = hit.distance;
                    best = hit.collider.transform;
                }
            }
            // Null when nothing under the piece was struck, and then the stub is left unparented.
            return best;
        }

        /// <summary>The item that holds the shield the shot struck, for the stub to follow.</summary>
        /// <remarks>
        /// The left-hand item first, then the right-hand item, and only then the owner itself.
        /// </remarks>
        private static Transform ShieldOf(Character owner)
        {
            VisEquipment visual = owner != null ? owner.GetComponent<VisEquipment>() : null;
            // The private fields are read by name; if a name is not found, the item stays null and
            // the search falls through.
            GameObject item = visual != null ? Traverse.Create(visual).Field("m_leftItemInstance").GetValue<GameObject>() : null;
            if (item == null && visual != null) item = Traverse.Create(visual).Field("m_rightItemInstance").GetValue<GameObject>();
            return item != null ? item.transform : (owner != null ? owner.transform : null);
        }
    }
}
