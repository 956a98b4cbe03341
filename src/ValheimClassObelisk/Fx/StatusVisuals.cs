/*
 * Entry points for status visuals on characters. Every public call except Chill, and Apply with
 * localOnly, first offers a message to FxNet.Send and stops if it was sent. Otherwise, when
 * effects are on, the call draws locally, mostly through BodyStatusFx. Apply chooses the look per
 * element and hands covered elements to VanillaStatusLook when the class look is off. It draws
 * lightning itself as a crackle plus a spark loop, which a repeat hit refreshes rather than
 * duplicates.
 */
using System;
using UnityEngine;
using ValheimClassObelisk.Marks;

namespace ValheimClassObelisk.Fx
{
    internal static class StatusVisuals
    {
        /// <summary>
        /// seconds at or below 0 means the element's default length. For lightning, level is a
        /// packed value that ShockedDebuff decodes.
        /// </summary>
        public static void Apply(Character target, Element element,
                                 float seconds = -1f, int level = 1,
                                 bool watch = true, bool localOnly = false)
        {
            if (target != null && !localOnly
                && FxNet.Send(new FxMsg
                {
                    Id = FxId.Status, Z1 = FxNet.IdOf(target),
                    I1 = (int)element, F1 = seconds, I2 = level, Flag = watch,
                }))
                return;
            // A null target is neither sent nor drawn.
            if (target == null) return;
            if (seconds <= 0f) seconds = DefaultSeconds(element);
            int stacks = 1;
            // Recorded before the Fx.Enabled check, so the shock is noted even with effects off.
            if (element == Element.Lightning)
            {
                float amount;
                ShockedDebuff.DecodeLevel(level, out stacks, out amount);
                ShockedDebuff.Note(target, stacks, seconds, amount);
            }
            if (!Fx.Enabled) return;
            VanillaFxSuppressor.Mark(target, element);
            // With the class look off, covered elements are shown the vanilla way; the rest fall
            // through to the class visuals.
            if (!MarksConfig.ClassStatusLook
                && VanillaStatusLook.Covers(element))
            {
                VanillaStatusLook.Show(target, element, seconds,
                    watch ? VanillaFxSuppressor.StatusHash(element) : 0);
                return;
            }
            int watchHash = watch
                ? VanillaFxSuppressor.StatusHash(element)
                : 0;
            // Elements without a case draw nothing.
            switch (element)
            {
                case Element.Fire:
                    BodyStatusFx.Burn(target, seconds, level, watchHash);
                    break;
                case Element.Spirit:
                    BodyStatusFx.Spirit(target, seconds, level, watchHash);
                    break;
                case Element.Poison:
                    Venom(target, seconds, level, watchHash);
                    break;
                case Element.Frost:
                    BodyStatusFx.Frost(target, seconds, level, watchHash, false);
                    break;
                case Element.Lightning:
                    // The clamp to 1..3 also keeps Shock's divisions by stacks away from zero.
                    Shock(target, seconds, watchHash,
                          Mathf.Clamp(stacks, 1, 3));
                    break;
            }
        }

        public static void Chill(Character target, float seconds,
                                 int level = 1)
        {
            // Never sent; drawn locally with no watch hash and the last flag set.
            if (target != null && Fx.Enabled)
                BodyStatusFx.Frost(target, seconds, level, 0, true);
        }

        // The length the game itself gives this element, read from the
        // status's own definition. The numbers here are the fallback for
        // when that cannot be read.
        private static float DefaultSeconds(Element element)
        {
            try
            {
                StatusEffect effect = ObjectDB.instance != null
                    ? ObjectDB.instance.GetStatusEffect(
                        VanillaFxSuppressor.StatusHash(element))
                    : null;
                // A non-positive ttl, or any exception, falls back to 2 seconds for lightning and
                // 5 for the other elements.
                if (effect != null && effect.m_ttl > 0f) return effect.m_ttl;
            }
            catch (Exception)
            {
            }
            return element != Element.Lightning ? 5f : 2f;
        }

        public static void Venom(Character target, float seconds,
                                 int stacks, int watchHash = 0)
        {
            if (target != null
                && FxNet.Send(new FxMsg
                {
                    Id = FxId.Venom, Z1 = FxNet.IdOf(target),
                    F1 = seconds, I1 = stacks, I2 = watchHash,
                }))
                return;
            if (target != null && Fx.Enabled)
            {
                // Unlike Apply, this takes the vanilla look whenever the class look is off,
                // without checking Covers. Only this path replaces a non-positive seconds;
                // BodyStatusFx.Venom gets seconds as passed.
                if (!MarksConfig.ClassStatusLook)
                {
                    VanillaStatusLook.Show(target, Element.Poison,
                        seconds > 0f ? seconds
                        : DefaultSeconds(Element.Poison), watchHash);
                    return;
                }
                BodyStatusFx.Venom(target, seconds, stacks, watchHash);
            }
        }

        private static void Shock(Character target, float seconds,
                                  int hash, int stacks)
        {
            float scale = Body.Of(target).Scale;
            // Example for stacks 2 at scale 1: rate (6 + 12) × 1 = 18, gaps 0.045 to 0.12, and a
            // third value of 0.022 + 0.016 = 0.038.
            float rate = (6f + 6f * stacks) * scale;
            float gapFrom = 0.09f / stacks;
            float gapTo = 0.24f / stacks;
            // If a shock is already running, only its rate and crackle gaps are updated, so repeat
            // hits add no extra roots.
            FxAttachment run = FxAttachment.Refresh(target, "shock",
                                                   seconds, stacks);
            if (run != null)
            {
                run.SetRate("sparks", rate);
                FxCrackle crackle = run.GetComponent<FxCrackle>();
                if (crackle != null)
                    crackle.SetGaps(gapFrom, gapTo,
                                    0.022f + 0.008f * stacks);
                return;
            }
            Body body = Body.Of(target);
            // Anchored at the body centre under the target's transform; without a root nothing is
            // drawn.
            GameObject root = Fx.Root("shock", body.Centre, 0f,
                                      target.transform, true);
            if (root == null) return;
            FxAttachment attachment = FxAttachment.Create(
                target, "shock", seconds, stacks, root).Watch(hash);
            // Bolts of current crackling around the body.
            FxCrackle.Add(root, target, attachment, Pal.StormCore,
                          0.022f + 0.008f * stacks, gapFrom, gapTo);
            // Looping sparks with no burst, emitted over a box shell at 0.9 of the body box.
            Fx.Layer(root, new FxSpec
            {
                Name = "sparks",
                Texture = "fx_glow",
                Loop = true,
                Burst = 0,
                Rate = rate,
                LifeMin = 0.08f, LifeMax = 0.16f,
                SpeedMin = 1.0f, SpeedMax = 2.5f,
                SizeMin = 0.02f, SizeMax = 0.035f,
                ColorA = Pal.StormCore, ColorB = Pal.Storm,
                Render = ParticleSystemRenderMode.Stretch,
                LengthScale = 1f, VelocityScale = 0.05f,
                Shape = FxShape.BoxShell,
                BoxSize = body.Box(0.9f),
                Intensity = 1.5f,
            });
        }

        public static void Bleed(Character target, float seconds,
                                 int stacks, bool heavy = false,
                                 float puncture = 0f,
                                 Vector3 point = default(Vector3),
                                 Vector3 direction = default(Vector3))
        {
            // heavy, puncture, point and direction go into the message, or pass unchanged to
            // BodyStatusFx.Bleed.
            if (target != null
                && FxNet.Send(new FxMsg
                {
                    Id = FxId.Bleed, Z1 = FxNet.IdOf(target),
                    F1 = seconds, I1 = stacks, Flag = heavy, F2 = puncture,
                    A = point, B = direction,
                }))
                return;
            if (target != null && Fx.Enabled)
                BodyStatusFx.Bleed(target, seconds, stacks, heavy,
                                   puncture, point, direction);
        }

        // Sent across the network first; drawn here only when nothing
        // was sent.
        public static void HitWound(Character target, Vector3 point,
                                    Vector3 direction, float hole)
        {
            if (target != null
                && FxNet.Send(new FxMsg
                {
                    Id = FxId.HitWound, Z1 = FxNet.IdOf(target),
                    A = point, B = direction, F1 = hole,
                }))
                return;
            if (target != null && Fx.Enabled)
                BodyStatusFx.HitWound(target, point, direction, hole);
        }
    }
}
