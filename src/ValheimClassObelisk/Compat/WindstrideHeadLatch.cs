using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using ValheimClassObelisk.View;
using Logger = Jotunn.Logger;

namespace ValheimClassObelisk.Compat
{
    /// <summary>
    /// Keeps Windstride's Bow Animations from fixing the head against the aim
    /// while the body is still turning, and turns the head toward the aim once
    /// the follow has been released.
    /// </summary>
    internal static class WindstrideHeadLatch
    {
        /// <summary>
        /// Install only patches when the plugin with this GUID is loaded; these names must match
        /// the driver's members exactly.
        /// </summary>
        private const string PluginGuid = "windstride.bowanimations";
        private const string DriverType = "QuickMod.BowString.BowDrawDriver";
        private const string AlignMethod = "AlignBow";
        private const string CapturedField = "headFollowCaptured";
        private const string RelativeField = "headRelativeToAim";
        private const string PoseField = "poseWeight";
        private const string PoseMethod = "ApplyPose";

        /// <summary>
        /// Fields the lead needs; it is only patched in when the driver carries them.
        /// </summary>
        private const string BonesField = "bones";
        private const string AppliedField = "applied";
        private const string AimYawField = "aimYaw";
        /// <summary>
        /// Index into both the driver's bones and applied arrays; the lead bails out unless both
        /// arrays are longer than this.
        /// </summary>
        private const int HeadBone = 12;

        private const float LeadSpeed = 300.0f;
        private const float NeckTurn = 80.0f;
        /// <summary>
        /// Gives FaceInHead of about (-0.927, 0.375, 0) for 22 degrees.
        /// </summary>
        private const float FaceTilt = 22.0f;

        private const string FrameMethod = "LateUpdate";

        /// <summary>Pose weight from which a remembered head follow may be lent.</summary>
        private const float LendFromPose = 0.5f;

        private const string OwnerField = "owner";

        /// <summary>
        /// A body turn above TurnedDegrees between close frames counts as turning
        /// for SettleSeconds afterwards.
        /// </summary>
        private const float TurnedDegrees = 1.2f;
        /// <summary>
        /// Example: the body yaw going from 10 to 12 between close runs (2 &gt; 1.2) keeps it
        /// counted as turning for the next 0.06 seconds.
        /// </summary>
        private const float SettleSeconds = 0.06f;

        /// <summary>
        /// Degrees the body may be off the look direction before it still counts
        /// as turning.
        /// </summary>
        private const float AwayFromLook = 3.0f;

        /// <summary>
        /// Passed to HeadLatchRules.Decide together with the seconds since the player was last off
        /// the ground.
        /// </summary>
        private const float LandSettleSeconds = 0.2f;

        /// <summary>Most frames apart two runs of the driver may be and still be compared.</summary>
        private const int FramesApart = 2;

        /// <summary>
        /// Only the first exception from any patch is logged; later ones are swallowed silently.
        /// </summary>
        private static bool _failed;

        /// <summary>Most frames one recording keeps.</summary>
        private const int MostSamples = 600;

        private static bool _recording;
        private static float _recordStart;

        /// <summary>True once the driver has been found and patched.</summary>
        public static bool Installed { get; private set; }

        /// <summary>Frames the head was held open rather than settled onto the screen.</summary>
        public static int Held { get; private set; }

        /// <summary>Frames a held-open head was lent the rotation Windstride had settled on.</summary>
        public static int Lent { get; private set; }

        /// <summary>Frames the head bone was turned toward the aim.</summary>
        public static int Led { get; private set; }

        /// <summary>
        /// Patch the driver if Windstride's Bow Animations is installed.
        /// </summary>
        /// <param name="harmony">The mod's harmony instance.</param>
        public static void Install(Harmony harmony)
        {
            if (Installed || harmony == null)
                return;

            // Without the plugin this returns quietly, and nothing is logged.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PluginGuid))
                return;

            try
            {
                var driver = AccessTools.TypeByName(DriverType);
                var align = driver != null ? AccessTools.Method(driver, AlignMethod) : null;

                // The prefix and postfix take these as ___ parameters, so all four are checked
                // first to warn rather than fail inside Patch.
                if (align == null || AccessTools.Field(driver, CapturedField) == null
                    || AccessTools.Field(driver, OwnerField) == null
                    || AccessTools.Field(driver, RelativeField) == null
                    || AccessTools.Field(driver, PoseField) == null)
                {
                    Logger.LogWarning("[WindstrideHeadLatch] Windstride's Bow Animations is installed but its bow driver has changed; the head-turn mend is off");
                    return;
                }

                // BeforeAlign sets __state and AfterAlign reads it, so both must be on the same
                // method.
                harmony.Patch(align,
                    prefix: new HarmonyMethod(typeof(WindstrideHeadLatch), nameof(BeforeAlign)),
                    postfix: new HarmonyMethod(typeof(WindstrideHeadLatch), nameof(AfterAlign)));

                var frame = AccessTools.Method(driver, FrameMethod);

                // LateUpdate is optional; without it, AirAt is updated only when ActionFor runs.
                if (frame != null)
                {
                    harmony.Patch(frame,
                        prefix: new HarmonyMethod(typeof(WindstrideHeadLatch), nameof(EveryFrame)));
                }

                // The lead is patched only when the driver carries the fields it needs.
                if (FieldIs(driver, BonesField, typeof(Transform[]))
                    && FieldIs(driver, AppliedField, typeof(Quaternion[]))
                    && FieldIs(driver, AimYawField, typeof(float))
                    && FieldIs(driver, PoseField, typeof(float)))
                {
                    // A second postfix on the same method, added only after the field types are
                    // confirmed.
                    harmony.Patch(align,
                        postfix: new HarmonyMethod(typeof(WindstrideHeadLatch), nameof(LeadAfterAlign)));
                }

                // Set even when the lead postfix was not added.
                Installed = true;
                Logger.LogInfo("[WindstrideHeadLatch] Windstride's Bow Animations found: the head is not fixed against the aim while the body still turns");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[WindstrideHeadLatch] could not mend Windstride's head turn: " + ex.Message);
            }
        }

        /// <summary>True when the type has a field of that name and type.</summary>
        private static bool FieldIs(Type type, string name, Type fieldType)
        {
            var field = AccessTools.Field(type, name);

            return field != null && field.FieldType == fieldType;
        }

        private static void BeforeAlign(object __instance, Humanoid ___owner, float ___poseWeight, ref bool ___headFollowCaptured, ref Quaternion ___headRelativeToAim, out bool __state)
        {
            // An out __state must be set on every path, including the early returns.
            __state = false;

            try
            {
                if (___owner == null)
                {
                    return;
                }

                var turn = Turns.GetOrCreateValue(__instance);
                // A pose weight of 0.5 or more counts as settled.
                var action = ActionFor(turn, ___owner, ___poseWeight >= LendFromPose);

                switch (action)
                {
                    case HeadLatchAction.Release:
                        // Held counts only follows that were actually captured when released.
                        if (___headFollowCaptured)
                            Held++;
                        ___headFollowCaptured = false;
                        break;

                    case HeadLatchAction.Lend:
                        ___headRelativeToAim = turn.Good;
                        ___headFollowCaptured = true;
                        Lent++;
                        break;

                    default:
                        // Asks AfterAlign to remember only when the follow is still uncaptured, so
                        // the rotation kept is one the driver captures during this run.
                        __state = HeadLatchRules.MayRemember(action) && !___headFollowCaptured;
                        break;
                }
            }
            catch (Exception ex)
            {
                Failed(ex);
            }
        }

        /// <summary>
        /// Remembers what a held hold settled on, for the frames that hold it
        /// open afterwards.
        /// </summary>
        private static void AfterAlign(object __instance, bool ___headFollowCaptured, Quaternion ___headRelativeToAim, bool __state)
        {
            // Only a fresh capture, uncaptured before the run and captured after it, is
            // remembered.
            if (!__state || !___headFollowCaptured)
            {
                return;
            }

            try
            {
                var turn = Turns.GetOrCreateValue(__instance);

                turn.Good = ___headRelativeToAim;
                turn.GoodKnown = true;
            }
            catch (Exception ex)
            {
                Failed(ex);
            }
        }

        private static void Failed(Exception ex)
        {
            if (!_failed)
            {
                _failed = true;
                Logger.LogWarning("[WindstrideHeadLatch] the head-turn mend failed and does nothing: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns the face toward where the arrow is pointing, through the head
        /// bone, on the frames the driver released the head follow.
        /// </summary>
        private static void LeadAfterAlign(object __instance, Humanoid ___owner, Transform[] ___bones, Quaternion[] ___applied, float ___aimYaw, float ___poseWeight, bool ___headFollowCaptured)
        {
            try
            {
                // Only the local player's head is led, and both arrays must reach HeadBone.
                if (___owner == null || ___owner != Player.m_localPlayer || ___bones == null || ___applied == null || ___bones.Length <= HeadBone || ___applied.Length <= HeadBone || ___bones[HeadBone] == null)
                    return;

                // Needs ActionFor to have decided this frame, and leads at most once per frame
                // even if the driver runs again.
                if (!Turns.TryGetValue(__instance, out var turn) || turn.Frame != Time.frameCount || turn.LedFrame == Time.frameCount)
                    return;

                // Marked before leading, so a repeat call in the same frame returns early.
                turn.LedFrame = Time.frameCount;

                if (turn.Action == HeadLatchAction.Release)
                    LeadHead(turn, ___bones[HeadBone], ___applied, ___aimYaw, ___poseWeight);

                // Samples are taken whatever the action, not only on Release frames.
                Record(turn, ___owner, ___bones[HeadBone], ___aimYaw, ___poseWeight, ___headFollowCaptured);
            }
            catch (Exception ex)
            {
                Failed(ex);
            }
        }

        /// <summary>
        /// Yaws the head bone by the lead toward the aim, scaled by the pose weight,
        /// and stores the result as the bone's applied rotation.
        /// </summary>
        private static void LeadHead(Turn turn, Transform face, Quaternion[] applied, float aimYaw, float poseWeight)
        {
            // Only the level part of the face direction carries its yaw.
            Vector3 onFace = face.rotation * FaceInHead;

            // A horizontal length under 0.01 leaves the yaw undefined, so nothing is turned.
            if (onFace.x * onFace.x + onFace.z * onFace.z < 1.0e-4f)
                return;

            // Atan2(x, z) measures yaw from +Z toward +X, as eulerAngles.y does; DeltaAngle brings
            // the error into -180..180.
            float aimError = Mathf.DeltaAngle(Mathf.Atan2(onFace.x, onFace.z) * Mathf.Rad2Deg, aimYaw);
            // The lead is scaled by the pose weight clamped to 0..1, so a weight of 0.4 gives 40
            // percent of it.
            float lead = HeadLatchRules.Lead(aimError, Time.time - turn.ReleasedAt, LeadSpeed, NeckTurn) * Mathf.Clamp01(poseWeight);

            if (Mathf.Abs(lead) < 0.01f)
                return;

            // Premultiplying turns the head about world up, keeping its tilt.
            face.rotation = Quaternion.AngleAxis(lead, Vector3.up) * face.rotation;

            // Stores the turned local rotation at the head index of the driver's applied array.
            applied[HeadBone] = face.localRotation;

            Led++;
        }

        /// <summary>
        /// Notes when the local player was last off the ground.
        /// </summary>
        private static void EveryFrame(object __instance, Humanoid ___owner)
        {
            try
            {
                // GetOrCreateValue makes the Turn before the driver's first align.
                NoteAir(Turns.GetOrCreateValue(__instance), ___owner);
            }
            catch (Exception ex)
            {
                Failed(ex);
            }
        }

        private static bool NoteAir(Turn turn, Humanoid owner)
        {
            // False means the caller treats the player as long landed (infinite airtime).
            if (owner == null || owner != Player.m_localPlayer)
                return false;

            // Refreshed every airborne frame, so Time.time - AirAt is the time since landing, 0
            // while still in the air.
            if (!owner.IsOnGround())
                turn.AirAt = Time.time;

            return true;
        }

        /// <summary>
        /// Decides once per frame what to do with the head follow.
        /// </summary>
        private static HeadLatchAction ActionFor(Turn turn, Humanoid owner, bool poseSettled)
        {
            // Caching keeps every run in one frame on the same action and stops StillTurning
            // comparing the yaw with itself.
            if (turn.Frame == Time.frameCount)
            {
                return turn.Action;
            }

            bool turning = StillTurning(turn, owner);
            float airBorne = NoteAir(turn, owner) ? Time.time - turn.AirAt : float.PositiveInfinity;
            bool frameSkipped = turn.Frame >= 0 && Time.frameCount - turn.Frame <= FramesApart;

            var action = HeadLatchRules.Decide(turning, airBorne, LandSettleSeconds, turn.GoodKnown, poseSettled);

            // ReleasedAt restarts only after a gap longer than FramesApart or straight after a
            // Leave, so a run of Release frames keeps one start time.
            if (action == HeadLatchAction.Release && (!frameSkipped || turn.Action == HeadLatchAction.Leave))
            {
                turn.ReleasedAt = Time.time;
            }

            // Set only after StillTurning, which still needs the previous run's frame.
            turn.Frame = Time.frameCount;
            turn.Action = action;

            return action;
        }

        private static bool StillTurning(Turn turn, Humanoid owner)
        {
            // The body's yaw, compared with the one from the driver's last run.
            float yaw = owner.transform.eulerAngles.y;

            // Yaw changes are compared only across runs at most FramesApart frames apart.
            if (turn.Frame >= 0 && Time.frameCount - turn.Frame <= FramesApart && Mathf.Abs(Mathf.DeltaAngle(turn.Yaw, yaw)) > TurnedDegrees)
            {
                turn.TurnedAt = Time.time;
            }

            turn.Yaw = yaw;

            // TurnedAt starts at negative infinity, so nothing counts as turning before the first
            // turn.
            bool turning = Time.time - turn.TurnedAt < SettleSeconds;

            if (!turning && owner == Player.m_localPlayer)
            {
                // The local player also counts as turning while the body is off
                // the look direction.
                turning = Mathf.Abs(Mathf.DeltaAngle(yaw, owner.GetLookYaw().eulerAngles.y)) > AwayFromLook;
            }

            return turning;
        }

        public static void StartRecording()
        {
            Samples.Clear();
            _recording = true;
            _recordStart = Time.time;
        }

        /// <summary>
        /// Reads back the recording, and ends it when asked.
        /// </summary>
        public static string Recorded(bool stop)
        {
            if (stop)
            {
                _recording = false;
            }

            // Stopping keeps the samples; only StartRecording clears them.
            return Samples.Count + " frames: " + string.Join(" ", Samples.ToArray());
        }

        private static void Record(Turn turn, Humanoid owner, Transform head, float aimYaw, float poseWeight, bool captured)
        {
            // At most one sample per frame, and at most MostSamples; once full, recording stays on
            // but adds nothing.
            if (!_recording || _lastSampleFrame == Time.frameCount || Samples.Count >= MostSamples)
                return;

            _lastSampleFrame = Time.frameCount;

            Vector3 onFace = head.rotation * FaceInHead;
            float faceError = Mathf.DeltaAngle(Mathf.Atan2(onFace.x, onFace.z) * Mathf.Rad2Deg, aimYaw);
            float bodyError = Mathf.DeltaAngle(owner.transform.eulerAngles.y, aimYaw);
            // Anything other than Leave or Lend is written as "Re".
            string action = turn.Action == HeadLatchAction.Leave ? "Lv" : turn.Action == HeadLatchAction.Lend ? "Ld" : "Re";

            // Example sample: "1.25gRec1.0f-3b12" for 1.25 s, on ground, Release, captured, pose
            // 1.0, face error -3, body error 12.
            Samples.Add((Time.time - _recordStart).ToString("0.00") + (owner.IsOnGround() ? "g" : "a") + action + (captured ? "c" : "-")
                + poseWeight.ToString("0.0") + "f" + faceError.ToString("0") + "b" + bodyError.ToString("0"));
        }

        public static string Describe()
        {
            return "windstride head latch: " + (Installed ? "installed" : "not installed") + ", held open " + Held + " frames, lent " + Lent + " frames, led " + Led + " frames";
        }

        private static readonly List<string> Samples = new List<string>();
        private static int _lastSampleFrame = -1;

        /// <summary>
        /// Keyed weakly by driver instance, so the table does not keep a driver alive and its Turn
        /// goes with it.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Turn> Turns = new ConditionalWeakTable<object, Turn>();

        /// <summary>
        /// Where the facing direction runs in the head bone: -cos, +sin, 0 of the
        /// face tilt.
        /// </summary>
        private static readonly Vector3 FaceInHead = new Vector3(-Mathf.Cos(FaceTilt * Mathf.Deg2Rad), Mathf.Sin(FaceTilt * Mathf.Deg2Rad), 0.0f);

        private sealed class Turn
        {
            public float Yaw;
            public HeadLatchAction Action;
            public float ReleasedAt;
            public Quaternion Good;
            public bool GoodKnown;
            /// <summary>
            /// Negative infinity makes elapsed times infinite until the first turn or airborne
            /// frame.
            /// </summary>
            public float TurnedAt = float.NegativeInfinity;
            public float AirAt = float.NegativeInfinity;
            /// <summary>
            /// -1 means the driver has not run yet; the Frame &gt;= 0 checks rely on it.
            /// </summary>
            public int Frame = -1;
            public int LedFrame = -1;
        }
    }
}
