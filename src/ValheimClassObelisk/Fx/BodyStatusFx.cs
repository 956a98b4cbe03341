/*
 * Drives the on-body visuals for five conditions (burn, spirit, frost, venom and bleed) along with
 * lasting wound and soot marks. Each public entry point clamps its level, then calls Begin. Begin
 * either reuses the attachment already on the character or creates a new FX root carrying a
 * BodySpots. The entry point then builds skin layers and named particle streams, and finishes by
 * calling its Tune method. The same Tune method is handed to Begin, so a later call at a different
 * level reshapes the live effect instead of rebuilding it; it finds streams by the names given at
 * build time. Level helpers turn damage per second into ladder rungs, and Describe sums up the
 * state as one line of text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk.Marks;

namespace ValheimClassObelisk.Fx
{
    internal static class BodyStatusFx
    {
        /// <summary>
        /// Wound budget for a body of scale 1. ShowBleed multiplies it by body scale and clamps
        /// between this and MaxWounds, so scale 1.5 allows 48 wounds, scale 0.8 still allows 32,
        /// and any scale of 2 or more allows 64.
        /// </summary>
        private const int HumanWounds = 32;
        private const int MaxWounds = 64;
        // A character holds at most 15 bleed stacks.
        public const int BleedLevels = 15;
        /// <summary>
        /// One mirror offset shared by the venom vein pattern and by the spirit and crack skin
        /// looks.
        /// </summary>
        private static readonly UnityEngine.Vector2 VeinMirrorShift = new UnityEngine.Vector2(0.37f, 0.19f);
        /// <summary>
        /// Checked as substrings of the lowercased bone name, so a bone named "LeftHand" becomes
        /// "lefthand", contains "hand", and never takes a bleed wound.
        /// </summary>
        private static readonly string[] SmallParts = { "hand", "finger", "thumb", "foot", "toe", "head", "jaw", "neck" };
        /// <summary>
        /// Checked only as whole words, after splitting on WordBreaks and trimming trailing Digits.
        /// "Tail_01" is excluded, while a word that merely contains "ear" inside it is not.
        /// </summary>
        private static readonly string[] SmallWords = { "ear", "eye", "cheek", "nose", "lip", "tongue", "tail" };
        private static readonly char[] WordBreaks = { ' ', '_', '.', '-' };
        private static readonly char[] Digits = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

        // Each condition has its own level ladder.
        public const int BurnLevels = 5;
        public const int SpiritLevels = 5;
        public const int FrostLevels = 5;
        public const int VenomLevels = 3;
        /// <summary>
        /// Thresholds read by Step. Each value reached adds one rung, so these four entries give
        /// levels 1 to 5. SpiritLevel reads this same pair.
        /// </summary>
        private static readonly float[] BurnDamageSteps = { 3f, 5f, 7.5f, 10.5f };
        /// <summary>
        /// The same ladder, measured by damage per second as a fraction of the victim's max health.
        /// </summary>
        private static readonly float[] BurnShareSteps = { 0.005f, 0.01f, 0.02f, 0.035f };
        /// <summary>
        /// Two thresholds give poison levels 1 to 3, which matches VenomLevels.
        /// </summary>
        private static readonly float[] PoisonDamageSteps = { 4f, 10f };
        private static readonly float[] PoisonShareSteps = { 0.01f, 0.025f };

        /// <summary>
        /// Fixed palette for the burn skin and smoke. Where a colour is used, its alpha often
        /// serves as strength: Scorch's alpha, for example, is replaced by BodyFxTune.BurnScorch.
        /// </summary>
        private static readonly Color Scorch = new Color(0.06f, 0.035f, 0.025f, 1f);
        private static readonly Color SmoulderEdge = new Color(1f, 0.42f, 0.08f, 0.8f);
        private static readonly Color EmberHot = new Color(0.6f, 0.15f, 0.03f, 1f);
        private static readonly Color FlameStart = new Color(1f, 0.74f, 0.32f);
        private static readonly Color FireBody = new Color(1f, 0.50f, 0.14f);
        private static readonly Color Soot = new Color(0.07f, 0.06f, 0.06f, 0.3f);
        /// <summary>
        /// VeinShade and VeinFull share one colour and differ only in alpha, which gives the venom
        /// skin a clear core and an opaque rim.
        /// </summary>
        private static readonly Color VeinShade = new Color(0.06f, 0.22f, 0.03f, 0f);
        private static readonly Color VeinFull = new Color(0.06f, 0.22f, 0.03f, 1f);
        private static readonly Color VeinGreen = new Color(0.42f, 0.92f, 0.14f, 1f);
        private static readonly Color Ooze = new Color(0.4f, 0.85f, 0.12f, 0.9f);
        private static readonly Color OozeDark = new Color(0.22f, 0.55f, 0.06f, 0.9f);
        private static readonly Color Fume = new Color(0.45f, 0.95f, 0.2f, 0.2f);
        private static readonly Color FumeDark = new Color(0.3f, 0.7f, 0.1f, 0.16f);
        private static readonly Color SoulShine = new Color(0.86f, 1f, 0.97f, 1f);
        private static readonly Color ColdAir = new Color(0.86f, 0.93f, 1f, 0.2f);
        private static readonly Color ColdAirThin = new Color(0.92f, 0.96f, 1f, 0.12f);
        private static readonly Color SoulDeep = new Color(0.25f, 0.8f, 0.75f);
        private static readonly Color SoulLight = new Color(0.55f, 1f, 0.9f);
        // What each status FX is called, so the console can read them by name.
        public static readonly string[] Kinds = { "burn", "venom", "bleed", "spirit", "frost" };
        /// <summary>
        /// Indexes passed to BodySkin.OffsetFor for each kind's skin. They are not positions in
        /// Kinds: spirit is 3 there and 2 here.
        /// </summary>
        private const int BurnKind = 0;
        private const int VenomKind = 1;
        private const int SpiritKind = 2;
        /// <summary>
        /// The burn look at which smoke starts. The same number is also used as ember and flake
        /// Out, as mist noise, and as a wisp colour stop.
        /// </summary>
        private const float SmokeFrom = 0.2f;
        // dried blood runs darker than the wound's own blood
        private const float DriedBlood = 0.85f;
        /// <summary>
        /// Vein tiling shared by the spirit skin and CrackSkin.
        /// </summary>
        private const float SpiritCrackTile = 2.2f;
        private const float EmberScale = 3.1f;

        /// <summary>
        /// Scales the dark blood colour by 0.85 and forces it opaque, so a dark of (0.4, 0.05,
        /// 0.05) dries to (0.34, 0.0425, 0.0425, 1).
        /// </summary>
        internal static Color Dried(BloodLook blood) => new Color(blood.Dark.r * DriedBlood, blood.Dark.g * DriedBlood, blood.Dark.b * DriedBlood, 1f);
        /// <summary>
        /// Cosine limit used by TakesWound. An anchor whose normal lies within about 57 degrees of
        /// its bone axis counts as an end cap and is skipped.
        /// </summary>
        private const float EndCapDot = 0.55f;
        /// <summary>
        /// Allowed span of anchor Reach along a bone for bleed wounds. Anchors before 0.12 or past
        /// 0.88 take none.
        /// </summary>
        private const float MidBoneFrom = 0.12f;
        private const float MidBoneTo = 0.88f;

        /// <summary>
        /// Returns a rung from 1 to 5 on the burn thresholds, judged both by raw damage per second
        /// and by its share of max health.
        /// </summary>
        public static int BurnLevel(Character victim, float damagePerSecond)
        {
            return Strength(victim, damagePerSecond, BurnDamageSteps, BurnShareSteps);
        }

        /// <summary>
        /// Uses the burn thresholds, so a spirit effect at a given damage per second gets exactly
        /// the level a burn would.
        /// </summary>
        public static int SpiritLevel(Character victim, float damagePerSecond)
        {
            return Strength(victim, damagePerSecond, BurnDamageSteps, BurnShareSteps);
        }

        /// <summary>
        /// Returns 1 to 3. For example, 12 damage per second on 100 max health reaches both damage
        /// steps and both share steps (0.12), giving level 3.
        /// </summary>
        public static int PoisonLevel(Character victim, float damagePerSecond)
        {
            return Strength(victim, damagePerSecond, PoisonDamageSteps, PoisonShareSteps);
        }

        // A fire or a curse, felt either as actual damage or as a share of how
        // much health the victim has.
        private static int Strength(Character victim, float damagePerSecond, float[] damageSteps, float[] shareSteps)
        {
            // A null victim gives a share of 0, which still comes out as level 1. Max health below
            // 1 counts as 1, so the division never divides by zero.
            float share = victim != null ? damagePerSecond / Mathf.Max(1f, victim.GetMaxHealth()) : 0f;
            // The stronger ladder wins. 6 damage per second on 200 max health gives 3 by damage
            // (past 3 and 5) and 4 by share (0.03 is past 0.005, 0.01 and 0.02), so the result is
            // 4.
            return Mathf.Max(Step(damagePerSecond, damageSteps), Step(share, shareSteps));
        }

        /// <summary>
        /// Starts at 1 and adds one for every threshold the value meets or passes. Every entry is
        /// checked, so the result is the count of thresholds reached plus one.
        /// </summary>
        private static int Step(float value, float[] steps)
        {
            int level = 1;
            foreach (float step in steps)
            {
                if (value >= step)
                {
                    level++;
                }
            }
            return level;
        }

        private static float BodyFactor(float scale)
        {
            // Keeps spot counts from scaling past 0.8 to 1.5 times, however small or large the
            // body is.
            return Mathf.Clamp(scale, 0.8f, 1.5f);
        }


        // The searing CrackSkin over the whole body: one layer carries the edged
        // seam and its glow.
        internal static BodySkin CrackSkin(BodySpots fx, Character c, string kind, Color glow, Color line, float cover, int spots, float intensity, float throb, float pulse)
        {
            // Builds one skin layer from caller colours. The core takes glow's colour at zero
            // alpha, the rim takes line's colour at full alpha, and Hot uses line unchanged. It
            // takes its patch offset from RageKind, an index kept apart from the burn, venom and
            // spirit ones. The remaining crack settings come from the spirit tuning.
            BodySkin skin = BodySkin.Add(fx, c, fx.GetComponent<FxAttachment>(), kind, new SkinLook
            {
                Core = new Color(glow.r, glow.g, glow.b, 0f),
                Rim = new Color(line.r, line.g, line.b, 1f),
                Hot = line,
                Edge = BodyFxTune.SpiritEdge,
                RimWidth = 0.08f,
                RimBoost = 1f,
                RimMix = 0f,
                Glow = 1f,
                Vein = 0f,
                VeinFine = BodyFxTune.SpiritHair,
                VeinScale = SpiritCrackTile,
                Throb = throb,
                Crack = BodyFxTune.SpiritCrack,
                CrackCells = BodyFxTune.SpiritCrackCells,
                Warp = BodyFxTune.SpiritCrackWarp,
                MirrorShift = VeinMirrorShift,
                Heat = 0f,
                Intensity = intensity,
                Pulse = pulse,
                Scale = BodyFxTune.SpiritPatchScale,
                Offset = BodySkin.OffsetFor(c, RageKind)
            }, 0.8f, true, true);
            // Cover and spot count are set as a goal right after creation, with no level ladder;
            // the caller picks both.
            skin.SetGoal(cover, spots);
            return skin;
        }

        /// <summary>
        /// Offset index for CrackSkin patches, distinct from BurnKind, VenomKind and SpiritKind.
        /// </summary>
        private const int RageKind = 3;

        // Take the FX that is on the body, or start a new one.
        private static BodySpots Begin(Character c, string kind, float seconds, int level, int watchHash, Action<BodySpots, int> tune)
        {
            // When Refresh hands back an attachment, the effect already exists. Begin then returns
            // null so the caller builds nothing. Only a level change reaches the tune callback,
            // which works on the existing BodySpots.
            FxAttachment att = FxAttachment.Refresh(c, kind, seconds, level);
            if (att != null)
            {
                BodySpots was = att.GetComponent<BodySpots>();
                // A different level reshapes the look, but fresh time does no work.
                if (was != null && att.Level != was.Level)
                {
                    // Tune gets the attachment's level. Every tune method writes it into fx.Level,
                    // so the next comparison matches.
                    tune(was, att.Level);
                }
                return null;
            }

            // The root is parented to the character at its body centre. If it cannot be made, no
            // attachment is created and the caller returns.
            GameObject go = Fx.Root(kind, Body.Of(c).Centre, 0f, c.transform, true);
            if (go == null)
            {
                return null;
            }

            FxAttachment made = FxAttachment.Create(c, kind, seconds, level, go);
            // A watchHash of 0 means nothing is watched; Bleed always passes 0.
            if (watchHash != 0)
            {
                made.Watch(watchHash);
            }
            // Returning the new BodySpots signals the caller to build the skin and streams on it.
            return BodySpots.Add(go, c, made);
        }

        public static void Burn(Character c, float seconds, int level, int watchHash)
        {
            // The level is clamped to 1..5 before Begin, so the stored attachment level and every
            // later tune see a valid rung.
            level = Mathf.Clamp(level, 1, BurnLevels);
            BodySpots fx = Begin(c, "burn", seconds, level, watchHash, TuneBurn);
            if (fx == null)
            {
                return;
            }
            float body = fx.Scale;
            // Patch radius the streams scatter over, scaled by body size. The body-glow stream
            // uses half of it.
            float spotted = BodyFxTune.BurnPatch * body;
            // The skin must exist before TuneBurn runs, because ShowBurn fetches BodySkin and sets
            // its cover goal.
            BodySkin.Add(fx, c, fx.GetComponent<FxAttachment>(), "burn", new SkinLook
            {
                Core = new Color(Scorch.r, Scorch.g, Scorch.b, BodyFxTune.BurnScorch),
                Rim = SmoulderEdge,
                Hot = EmberHot,
                Edge = BodyFxTune.BurnEdge,
                RimWidth = BodyFxTune.BurnRimWidth,
                RimBoost = BodyFxTune.BurnRimBoost,
                RimMix = 0f,
                Glow = BodyFxTune.BurnSkinGlow,
                Vein = 0f,
                VeinScale = EmberScale,
                Heat = BodyFxTune.BurnHeat,
                Intensity = 1f,
                Pulse = BodyFxTune.BurnPulse,
                Scale = BodyFxTune.BurnPatchScale,
                Offset = BodySkin.OffsetFor(c, BurnKind)
            }, BodyFxTune.BurnScorchSeconds, true, false);

            // Soot is bound per character, and BurnLook later reads its Burnt time through
            // BodySoot.Find.
            BodySoot.For(c).Bind(fx, fx.GetComponent<FxAttachment>());

            // Rate, size and velocity for this stream, and for flames, tongues and smoke, are left
            // to ShowBurn, which finds each one by Name. Renaming a stream here breaks that
            // lookup.
            BodySpots.Stream surface = fx.AddStream(new FxSpec
            {
                Name = "body",
                Texture = "fx_glow",
                ColorA = FireBody,
                ColorB = Pal.FireMid,
                OverLife = Fx.FadeInOut(0.25f, 0.5f),
                SizeOverLife = Fx.Grow(0.8f, 1.2f),
                Intensity = BodyFxTune.BurnBodyIntensity
            }, 220);
            surface.PerSpot = BodyFxTune.BurnBodyRate;
            surface.Disc = spotted * 0.5f;
            surface.Push = 0.04f;
            surface.Lift = 0.25f;
            surface.Out = 0.05f;
            surface.LifeMin = 0.3f;
            surface.LifeMax = 0.45f;

            // One gradient shared by the flames and tongues streams.
            Gradient flames = Fx.Ramp(FlameStart, Pal.FireMid, Pal.FireEnd, 0.1f, 0.5f);

            BodySpots.Stream big = fx.AddStream(new FxSpec
            {
                Name = "flames",
                Texture = "fx_flame_sheet",
                SheetTiles = 4,
                RotationMin = -14f,
                RotationMax = 14f,
                OverLife = flames,
                SizeOverLife = Fx.PopShrink(),
                Intensity = BodyFxTune.BurnFlameIntensity
            }, 520);
            big.Disc = spotted;
            big.Push = 0.03f;
            big.Lift = BodyFxTune.BurnLift;
            big.Out = 0.08f;
            big.Jitter = 0.06f;
            big.LifeMin = BodyFxTune.BurnFlameLifeMin;
            big.LifeMax = BodyFxTune.BurnFlameLifeMax;

            // Taller tongues lick from the middle of the body and the higher
            // levels add more.
            BodySpots.Stream tongues = fx.AddStream(new FxSpec
            {
                Name = "tongues",
                Texture = "fx_flame_sheet",
                SheetTiles = 4,
                RotationMin = -8f,
                RotationMax = 8f,
                OverLife = flames,
                SizeOverLife = Fx.PopShrink(),
                Intensity = BodyFxTune.BurnFlameIntensity
            }, 200);
            tongues.Disc = spotted * 0.6f;
            tongues.Push = 0.03f;
            tongues.Lift = BodyFxTune.BurnLift;
            tongues.Out = 0.08f;
            tongues.Jitter = 0.06f;
            tongues.LifeMin = BodyFxTune.BurnFlameLifeMin * 1.4f;
            tongues.LifeMax = BodyFxTune.BurnFlameLifeMax * 1.4f;

            // Sparks leaping off the body.
            BodySpots.Stream embers = fx.AddStream(new FxSpec
            {
                Name = "embers",
                Texture = "fx_glow",
                ColorA = Pal.FireCore,
                ColorB = Pal.FireMid,
                Noise = 0.5f,
                NoiseFrequency = 1.5f,
                OverLife = Fx.FadeInOut(0.1f, 0.5f),
                Intensity = 1.5f
            }, 160);
            embers.PerSpot = BodyFxTune.BurnEmberRate;
            embers.Disc = spotted;
            embers.Push = 0.04f;
            embers.Out = SmokeFrom;
            embers.Velocity = new Vector3(0f, 0.7f, 0f);
            embers.Jitter = 0.25f;
            embers.SizeMin = 0.02f;
            embers.SizeMax = 0.04f;
            embers.LifeMin = 0.7f;
            embers.LifeMax = 1.2f;

            // Smoke curling off the body, sized by the body.

            BodySpots.Stream smoke = fx.AddStream(new FxSpec
            {
                Name = "smoke",
                Texture = "fx_smoke_sheet",
                Additive = false,
                SheetRandomRow = 2,
                ColorA = Soot,
                ColorB = Soot,
                Spin = 25f,
                SizeOverLife = Fx.Grow(0.7f, 1.5f),
                OverLife = Fx.FadeInOut(0.25f, 0.5f)
            }, 60);
            smoke.Disc = spotted;
            smoke.Push = 0.08f;
            smoke.Velocity = new Vector3(0f, 0.8f, 0f);
            smoke.Jitter = 0.1f;
            smoke.SizeMin = 0.3f * body;
            smoke.SizeMax = 0.5f * body;
            smoke.LifeMin = 0.9f;
            smoke.LifeMax = 1.2f;

            // The flickering light of the fire.
            Light glow = FxFlickerLight.Add(fx.gameObject, Pal.FireLight, 1.6f + Body.Of(c).Radius, 0.45f, 0.45f);
            // Left null if no light was added; ShowBurn and TuneSpirit check for that.
            fx.Glow = glow != null ? glow.GetComponent<FxFlickerLight>() : null;
            // Runs only after the skin, every stream and the light exist, since ShowBurn touches
            // all of them.
            TuneBurn(fx, level);
            // Registers BurnLook and ShowBurn with a BodyRamp, whose Shown value ShowBurn
            // refreshes on each call.
            BodyRamp.Add(fx, BurnLook, ShowBurn);
        }

        private static void TuneBurn(BodySpots fx, int level)
        {
            // The level is stored before ShowBurn, because BurnLook reads fx.Level.
            fx.Level = level;
            ShowBurn(fx);
        }

        internal static float BurnLook(BodySpots fx)
        {
            BodySoot soot = BodySoot.Find(fx.Owner);
            // Takes the larger of the effect's own age and the soot's burnt time, so burnt time
            // already built up in the soot can carry the look past a fresh effect's age.
            float age = Mathf.Max(fx.Age, soot != null ? soot.Burnt : 0f);
            // BurnRules turns level, age and ramp time into the 0..1 look that every value below
            // is blended by.
            return BurnRules.Look(fx.Level, BurnLevels, age, BodyFxTune.BurnRampSeconds);
        }

        internal static void ShowBurn(BodySpots fx)
        {
            // Recomputed each call, so the same method serves both the ramp and level changes.
            float look = BurnLook(fx);
            float body = fx.Scale;
            BodyRamp ramp = fx.GetComponent<BodyRamp>();
            if (ramp != null)
            {
                ramp.Shown = look;
            }

            // Cover and spot count blend from base to top along look raised to BurnCoverCurve. The
            // spot count also scales with BodyFactor, so a body at scale 1.5 wants half again as
            // many spots.
            float cover = Mathf.Lerp(BodyFxTune.BurnCover, BodyFxTune.BurnCoverTop, Mathf.Pow(look, BodyFxTune.BurnCoverCurve));
            int spots = Mathf.RoundToInt(Mathf.Lerp(BodyFxTune.BurnSpots, BodyFxTune.BurnSpotsTop, Mathf.Pow(look, BodyFxTune.BurnCoverCurve)) * BodyFactor(body));
            fx.GetComponent<BodySkin>().SetGoal(cover, spots);

            // The fire climbs with the look, rather than showing everything it
            // will ever be at the instant it starts.
            float flame = Mathf.Lerp(BodyFxTune.BurnFlameSize, BodyFxTune.BurnFlameSizeTop, look) * body;
            // Upward speed of the flames; tongues rise at 1.6 times this and the body glow at 0.7
            // times.
            float rise = Mathf.Lerp(BodyFxTune.BurnRise, BodyFxTune.BurnRiseTop, look);

            BodySpots.Stream surface = fx.Get("body");
            // Glow puffs grow to 1.3 times their base size at full look, and their largest size is
            // 1.3 times the smallest.
            surface.SizeMin = BodyFxTune.BurnBodySize * body * (1f + 0.3f * look);
            surface.SizeMax = surface.SizeMin * 1.3f;
            surface.Velocity = new Vector3(0f, rise * 0.7f, 0f);

            BodySpots.Stream big = fx.Get("flames");
            big.PerSpot = Mathf.Lerp(BodyFxTune.BurnFlameRate, BodyFxTune.BurnFlameRateTop, look);
            big.SizeMin = flame;
            big.SizeMax = flame * 1.5f;
            big.Velocity = new Vector3(0f, rise, 0f);

            BodySpots.Stream taller = fx.Get("tongues");
            taller.PerSpot = Mathf.Lerp(BodyFxTune.BurnTongueRate, BodyFxTune.BurnTongueRateTop, look);
            taller.SizeMin = flame * BodyFxTune.BurnTongueScale;
            taller.SizeMax = taller.SizeMin * 1.3f;
            taller.Velocity = new Vector3(0f, rise * 1.6f, 0f);
            // No smoke below a look of 0.2. At exactly 0.2 the rate is 0.44 times
            // BurnSmokeRateTop, and at look 1 it reaches the full rate.
            fx.Get("smoke").PerSpot = look >= SmokeFrom ? Mathf.Lerp(0.3f, 1f, look) * BodyFxTune.BurnSmokeRateTop : 0f;

            if (fx.Glow != null)
            {
                // At look 0.5 on a body of scale 1, the range becomes 2.5 + 0.5 = 3.0 and the
                // intensity 0.875.
                fx.Glow.Set(Mathf.Lerp(1.6f, 3.4f, look) + 0.5f * body, Mathf.Lerp(0.45f, 1.3f, look));
            }
        }

        public static void Spirit(Character c, float seconds, int level, int watchHash)
        {
            // Clamped to 1..5 to match TuneSpirit's (level - 1) / 4 scale.
            level = Mathf.Clamp(level, 1, SpiritLevels);
            BodySpots fx = Begin(c, "spirit", seconds, level, watchHash, TuneSpirit);
            if (fx == null)
            {
                return;
            }
            float body = fx.Scale;
            float spotted = BodyFxTune.SpiritPatch * body;
            // The values passed here are only level-1 starting values. TuneSpirit then overrides
            // crack, fine vein, throb and intensity by name.
            BodySkin.Add(fx, c, fx.GetComponent<FxAttachment>(), "spirit", new SkinLook
            {
                Core = new Color(SoulDeep.r, SoulDeep.g, SoulDeep.b, 0f),
                Rim = new Color(SoulShine.r, SoulShine.g, SoulShine.b, 1f),
                Hot = SoulShine,
                Edge = BodyFxTune.SpiritEdge,
                RimWidth = 0.08f,
                RimBoost = 1f,
                RimMix = 0f,
                Glow = 1f,
                Vein = 0f,
                VeinFine = BodyFxTune.SpiritHair,
                VeinScale = SpiritCrackTile,
                Throb = BodyFxTune.SpiritThrob,
                Crack = BodyFxTune.SpiritCrack,
                CrackCells = BodyFxTune.SpiritCrackCells,
                Warp = BodyFxTune.SpiritCrackWarp,
                MirrorShift = VeinMirrorShift,
                Heat = 0f,
                Intensity = BodyFxTune.SpiritSkinIntensity,
                Pulse = 0.35f,
                Scale = BodyFxTune.SpiritPatchScale,
                Offset = BodySkin.OffsetFor(c, SpiritKind)
            }, BodyFxTune.SpiritGrowSeconds, true, true);

            // Only colour, trail and curl are fixed here; rate, width and rise come from
            // TuneSpirit.
            BodySpots.Stream auraBody = fx.AddStream(new FxSpec
            {
                Name = "wisps",
                Texture = "fx_glow",
                TrailLife = BodyFxTune.SpiritWispTrail,
                Noise = BodyFxTune.SpiritWispCurl,
                NoiseFrequency = 1.1f,
                NoiseCurl = true,
                OverLife = Fx.Ramp(SoulShine, SoulLight, SoulDeep, SmokeFrom, 0.5f),
                SizeOverLife = Fx.Grow(1f, 0.4f),
                Intensity = BodyFxTune.SpiritWispIntensity
            }, 260);
            auraBody.Disc = spotted;
            auraBody.Push = 0.02f;
            auraBody.Out = 0.05f;
            auraBody.Jitter = 0.04f;
            auraBody.LifeMin = 1f;
            auraBody.LifeMax = 1.6f;

            BodySpots.Stream motesBody = fx.AddStream(new FxSpec
            {
                Name = "motes",
                Texture = "fx_glow",
                ColorA = SoulLight,
                ColorB = Color.white,
                Noise = 0.7f,
                NoiseFrequency = 1.6f,
                Drag = 0.8f,
                OverLife = Fx.FadeInOut(0.15f, 0.6f),
                SizeOverLife = Fx.Grow(1f, 0.3f),
                Intensity = 1.5f
            }, 160);
            motesBody.PerSpot = BodyFxTune.SpiritMoteRate;
            motesBody.Disc = spotted;
            motesBody.Push = 0.04f;
            motesBody.Out = 0.35f;
            motesBody.Velocity = new Vector3(0f, 0.22f, 0f);
            motesBody.Jitter = MidBoneFrom;
            motesBody.SizeMin = BodyFxTune.SpiritMoteSize * 0.7f * body;
            motesBody.SizeMax = BodyFxTune.SpiritMoteSize * 1.2f * body;
            motesBody.LifeMin = 1.2f;
            motesBody.LifeMax = 1.9f;

            // Its rate stays 0 at level 1, and TuneSpirit turns it on from level 2.
            BodySpots.Stream veil = fx.AddStream(new FxSpec
            {
                Name = "veil",
                Texture = "fx_smoke_sheet",
                SheetRandomRow = 2,
                ColorA = Pal.SpiritHaze,
                ColorB = Pal.SpiritHaze,
                Spin = 25f,
                Noise = 0.25f,
                SizeOverLife = Fx.Grow(0.7f, 1.4f),
                OverLife = Fx.FadeInOut(0.3f, EndCapDot),
                Intensity = EndCapDot
            }, 60);
            veil.Disc = spotted;
            veil.Push = 0.08f;
            veil.Velocity = new Vector3(0f, 0.3f, 0f);
            veil.Jitter = 0.08f;
            veil.SizeMin = BodyFxTune.SpiritVeilSize * 0.8f * body;
            veil.SizeMax = BodyFxTune.SpiritVeilSize * 1.25f * body;
            veil.LifeMin = 1.1f;
            veil.LifeMax = 1.6f;

            Light glow = FxFlickerLight.Add(fx.gameObject, SoulLight, 1.4f + Body.Of(c).Radius, 0.35f, 0.15f);
            // Stored so TuneSpirit can rescale the light with the level.
            fx.Glow = glow != null ? glow.GetComponent<FxFlickerLight>() : null;
            // Runs last, because it fetches the skin, the wisps and veil streams, and the light.
            TuneSpirit(fx, level);
        }

        private static void TuneSpirit(BodySpots fx, int level)
        {
            // Maps levels 1..5 onto 0..1: level 1 gives 0, level 3 gives 0.5 and level 5 gives 1.
            float look = (level - 1) / 4f;
            float body = fx.Scale;
            fx.Level = level;
            // The crack creeps across the body from the first stack.
            float cover = Mathf.Lerp(BodyFxTune.SpiritCover, BodyFxTune.SpiritCoverTop, Mathf.Pow(look, BodyFxTune.SpiritCoverCurve));
            int spots = Mathf.RoundToInt(Mathf.Lerp(BodyFxTune.SpiritSpots, BodyFxTune.SpiritSpotsTop, Mathf.Pow(look, BodyFxTune.SpiritCoverCurve)) * BodyFactor(body));
            BodySkin skin = fx.GetComponent<BodySkin>();
            skin.SetGoal(cover, spots);
            // Pushes level-scaled values under these property names, overriding the base values
            // the skin was built with.
            skin.SetLook("_Crack", Mathf.Lerp(BodyFxTune.SpiritCrack, BodyFxTune.SpiritCrackTop, look));
            skin.SetLook("_VeinFine", Mathf.Lerp(BodyFxTune.SpiritHair, BodyFxTune.SpiritHairTop, look));
            skin.SetLook("_Throb", Mathf.Lerp(BodyFxTune.SpiritThrob, BodyFxTune.SpiritThrobTop, look));
            skin.SetLook("_Intensity", Mathf.Lerp(BodyFxTune.SpiritSkinIntensity, BodyFxTune.SpiritSkinIntensityTop, look));

            // The wisps and the glow swell with the level too rather than showing
            // their all from the first stack.
            BodySpots.Stream wisps = fx.Get("wisps");
            wisps.PerSpot = Mathf.Lerp(BodyFxTune.SpiritWispRate, BodyFxTune.SpiritWispRateTop, look);
            wisps.SizeMin = Mathf.Lerp(BodyFxTune.SpiritWispWidth, BodyFxTune.SpiritWispWidthTop, look) * body;
            wisps.SizeMax = wisps.SizeMin * 1.4f;
            wisps.Velocity = new Vector3(0f, Mathf.Lerp(BodyFxTune.SpiritRise, BodyFxTune.SpiritRiseTop, look), 0f);
            // At level 3 the veil runs at 0.7 times SpiritVeilRateTop.
            fx.Get("veil").PerSpot = level > 1 ? Mathf.Lerp(0.4f, 1f, look) * BodyFxTune.SpiritVeilRateTop : 0f;

            if (fx.Glow != null)
            {
                // At level 3 on a body of scale 1, the range is 2.2 + 0.5 = 2.7.
                fx.Glow.Set(Mathf.Lerp(1.4f, 3f, look) + 0.5f * body, Mathf.Lerp(0.25f, BodyFxTune.SpiritLightTop, look));
            }
        }

        // Frost is its own level ladder too.
        public static void Frost(Character c, float seconds, int level, int watchHash, bool mayLower = false)
        {
            level = Mathf.Clamp(level, 1, FrostLevels);
            // Only when mayLower is set does an existing frost drop to the new level, and that
            // happens before Begin refreshes it.
            FxAttachment existing = FxAttachment.Find(c, "frost");
            if (existing != null && mayLower)
            {
                existing.LowerTo(level);
            }
            // TuneFrost is also the level-change callback, so frost ends with the same spot count
            // and rates whether it is built fresh or retuned.
            BodySpots fx = Begin(c, "frost", seconds, level, watchHash, TuneFrost);
            if (fx == null)
            {
                return;
            }
            float body = fx.Scale;
            // Frost has no skin layer; its look comes only from these streams and the spot count
            // set by TuneFrost.
            BodySpots.Stream glints = fx.AddStream(new FxSpec
            {
                Name = "glints",
                Texture = "fx_shard",
                ColorA = Pal.Frost,
                ColorB = Color.white,
                OverLife = Fx.FadeInOut(0.3f, 0.5f),
                SizeOverLife = Fx.PopShrink(),
                Intensity = 1.4f
            }, 240);
            glints.PerSpot = BodyFxTune.FrostGlintRate;
            glints.Disc = 0.07f * body;
            glints.Push = 0.02f;
            glints.SizeMin = BodyFxTune.FrostGlintSize * 0.7f * body;
            glints.SizeMax = BodyFxTune.FrostGlintSize * 1.3f * body;
            glints.LifeMin = 0.35f;
            glints.LifeMax = 0.7f;

            BodySpots.Stream flakes = fx.AddStream(new FxSpec
            {
                Name = "flakes",
                Texture = "fx_shard",
                ColorA = Color.white,
                ColorB = Pal.Frost,
                Gravity = 0.3f,
                Noise = 0.25f,
                Spin = 140f,
                OverLife = Fx.FadeInOut(0.1f, 0.6f),
                Intensity = 1.1f
            }, 160);
            flakes.Disc = 0.07f * body;
            flakes.Push = 0.03f;
            flakes.Out = SmokeFrom;
            flakes.Velocity = new Vector3(0f, -0.05f, 0f);
            flakes.Jitter = 0.08f;
            flakes.SizeMin = BodyFxTune.FrostFlakeSize * 0.7f * body;
            flakes.SizeMax = BodyFxTune.FrostFlakeSize * 1.3f * body;
            flakes.LifeMin = 0.9f;
            flakes.LifeMax = 1.4f;

            BodySpots.Stream mist = fx.AddStream(new FxSpec
            {
                // Cold mist hangs white and does not brighten like smoke does.
                Name = "mist",
                Texture = "fx_glow",
                Additive = false,
                ColorA = ColdAir,
                ColorB = ColdAirThin,
                Noise = SmokeFrom,
                SizeOverLife = Fx.Grow(0.8f, 1.7f),
                OverLife = Fx.FadeInOut(0.25f, 0.5f)
            }, 120);
            mist.Disc = 0.10f * body;
            mist.Push = 0.10f;
            mist.Velocity = new Vector3(0f, -BodyFxTune.FrostMistSink, 0f);
            mist.Jitter = 0.06f;
            mist.SizeMin = BodyFxTune.FrostMistSize * 0.8f * body;
            mist.SizeMax = BodyFxTune.FrostMistSize * 1.3f * body;
            mist.LifeMin = 1.3f;
            mist.LifeMax = 1.9f;
            TuneFrost(fx, level);
        }

        private static void TuneFrost(BodySpots fx, int level)
        {
            // Same 0..1 mapping as spirit, so level 5 gives a look of 1.
            float look = (level - 1) / 4f;
            fx.Level = level;
            // The spot count blends from FrostSpots to FrostSpotsTop and scales with body size
            // through BodyFactor.
            fx.SetSpotCount(Mathf.RoundToInt(Mathf.Lerp(BodyFxTune.FrostSpots, BodyFxTune.FrostSpotsTop, look) * BodyFactor(fx.Scale)), true);
            // Flakes run at 60 percent of FrostFlakeRate at level 1 and at the full rate at level
            // 5.
            fx.Get("flakes").PerSpot = BodyFxTune.FrostFlakeRate * Mathf.Lerp(0.6f, 1f, look);
            fx.Get("mist").PerSpot = Mathf.Lerp(BodyFxTune.FrostMistRate, BodyFxTune.FrostMistRateTop, look);
        }

        public static void Venom(Character c, float seconds, int stacks, int watchHash)
        {
            // Stacks have no upper cap here, but TuneVenom stops scaling at 3 stacks.
            stacks = Mathf.Max(1, stacks);
            BodySpots fx = Begin(c, "venom", seconds, stacks, watchHash, TuneVenom);
            if (fx == null)
            {
                return;
            }
            float body = fx.Scale;
            float spotted = BodyFxTune.VenomPatch * body;
            // Veins are set up before the skin, and TuneVenom sets them again with a strength
            // scaled by the stack count.
            fx.UseVeins(BodyFxTune.VenomVeinScale, BodyFxTune.VenomVein, BodyFxTune.VenomWarp, VeinMirrorShift);

            // The veins and patches start at their one-stack values; TuneVenom moves them toward
            // the top values.
            BodySkin.Add(fx, c, fx.GetComponent<FxAttachment>(), "venom", new SkinLook
            {
                Core = VeinShade,
                Rim = VeinFull,
                Hot = VeinGreen,
                Edge = BodyFxTune.VenomEdge,
                RimWidth = 0.05f,
                RimBoost = 1.15f,
                RimMix = 0f,
                Glow = 1f,
                Vein = BodyFxTune.VenomVein,
                VeinFine = BodyFxTune.VenomFine,
                VeinScale = BodyFxTune.VenomVeinScale,
                Throb = BodyFxTune.VenomThrob,
                Warp = BodyFxTune.VenomWarp,
                MirrorShift = VeinMirrorShift,
                Heat = 0f,
                Intensity = BodyFxTune.VenomSkinIntensity,
                Pulse = 0f,
                Scale = BodyFxTune.VenomPatchScale,
                Offset = BodySkin.OffsetFor(c, VenomKind)
            }, BodyFxTune.VenomGrowSeconds, false, true);

            // The slime runs down, with a negative Y velocity, in a narrow disc of 0.3 times the
            // patch radius.
            BodySpots.Stream run = fx.AddStream(new FxSpec
            {
                Name = "slime",
                Texture = "fx_glow",
                Additive = false,
                ColorA = Ooze,
                ColorB = OozeDark,
                OverLife = Fx.FadeInOut(0.05f, 0.7f),
                SizeOverLife = Fx.Grow(1f, 0.6f)
            }, 260);
            run.PerSpot = BodyFxTune.VenomRunRate;
            run.Disc = spotted * 0.3f;
            run.Push = 0.012f;
            run.Velocity = new Vector3(0f, -BodyFxTune.VenomRunSpeed, 0f);
            run.SizeMin = BodyFxTune.VenomRunSize * 0.8f * body;
            run.SizeMax = BodyFxTune.VenomRunSize * 1.2f * body;
            run.LifeMin = 0.7f;
            run.LifeMax = 1f;

            BodySpots.Stream bubbles = fx.AddStream(new FxSpec
            {
                Name = "bubbles",
                Texture = "fx_bubble",
                ColorA = Pal.Venom,
                ColorB = Pal.VenomDrop,
                SizeOverLife = Fx.PopShrink(),
                Intensity = 1.1f
            }, 200);
            bubbles.Disc = spotted * 2f;
            bubbles.Push = 0.02f;
            bubbles.Out = 0.04f;
            bubbles.Velocity = new Vector3(0f, 0.08f, 0f);
            bubbles.Jitter = 0.02f;
            bubbles.SizeMin = BodyFxTune.VenomBubbleSize * 0.7f * body;
            bubbles.SizeMax = BodyFxTune.VenomBubbleSize * 1.3f * body;
            bubbles.LifeMin = 0.4f;
            bubbles.LifeMax = 0.7f;

            BodySpots.Stream drips = fx.AddStream(new FxSpec
            {
                // Oblong drops along the strokes, shrunk so they read as drips at
                // body scale.
                Name = "drips",
                Texture = "fx_drop",
                Additive = false,
                RotationMin = 0f,
                RotationMax = 0f,
                Gravity = 0.9f,
                ColorA = Ooze,
                ColorB = OozeDark,
                OverLife = Fx.FadeInOut(0.05f, 0.8f),
                Intensity = 1.2f
            }, 200);
            drips.Disc = spotted;
            drips.Push = 0.03f;
            drips.Out = 0.1f;
            drips.Velocity = new Vector3(0f, -0.05f, 0f);
            drips.SizeMin = BodyFxTune.VenomDripSize * 0.8f * body;
            drips.SizeMax = BodyFxTune.VenomDripSize * 1.2f * body;
            drips.LifeMin = 0.5f;
            drips.LifeMax = 0.8f;

            BodySpots.Stream toxic = fx.AddStream(new FxSpec
            {
                Name = "fumes",
                Texture = "fx_smoke_sheet",
                SheetRandomRow = 2,
                ColorA = Fume,
                ColorB = FumeDark,
                Spin = 25f,
                SizeOverLife = Fx.Grow(0.7f, 1.4f),
                OverLife = Fx.FadeInOut(0.25f, 0.5f),
                Intensity = 0.8f
            }, 60);
            toxic.Disc = spotted;
            toxic.Push = 0.06f;
            toxic.Velocity = new Vector3(0f, 0.3f, 0f);
            toxic.Jitter = 0.05f;
            toxic.SizeMin = BodyFxTune.VenomFumeSize * 0.75f * body;
            toxic.SizeMax = BodyFxTune.VenomFumeSize * 1.25f * body;
            toxic.LifeMin = 0.9f;
            toxic.LifeMax = 1.3f;
            // Runs after the bubbles, drips and fumes streams exist, since TuneVenom sets their
            // rates by name.
            TuneVenom(fx, stacks);
        }

        private static void TuneVenom(BodySpots fx, int stacks)
        {
            // 1 stack gives 0, 2 stacks give 0.5, and 3 or more give 1.
            float s = Mathf.Clamp01((stacks - 1) / 2f);
            fx.Level = stacks;
            float vein = Mathf.Lerp(BodyFxTune.VenomVein, BodyFxTune.VenomVeinTop, s);
            BodySkin skin = fx.GetComponent<BodySkin>();
            skin.SetLook("_Vein", vein);
            skin.SetLook("_VeinFine", Mathf.Lerp(BodyFxTune.VenomFine, BodyFxTune.VenomFineTop, s));
            // Reapplies the veins with the same scaled strength just written to the skin, so both
            // stay in step.
            fx.UseVeins(BodyFxTune.VenomVeinScale, vein, BodyFxTune.VenomWarp, VeinMirrorShift);
            float cover = Mathf.Lerp(BodyFxTune.VenomCover, BodyFxTune.VenomCoverTop, s);
            // The spot count blends by stacks and scales with body size.
            int spots = Mathf.RoundToInt(Mathf.Lerp(BodyFxTune.VenomSpots, BodyFxTune.VenomSpotsTop, s) * BodyFactor(fx.Scale));
            skin.SetGoal(cover, spots);
            fx.Get("bubbles").PerSpot = Mathf.Lerp(BodyFxTune.VenomBubbleRate, BodyFxTune.VenomBubbleRateTop, s);
            fx.Get("drips").PerSpot = Mathf.Lerp(BodyFxTune.VenomDripRate, BodyFxTune.VenomDripRateTop, s);
            fx.Get("fumes").PerSpot = Mathf.Lerp(BodyFxTune.VenomFumeRate, BodyFxTune.VenomFumeRateTop, s);
        }

        // A wound opens where the blow landed: a hole when the hit punctures,
        // otherwise a cut.
        public static void HitWound(Character c, Vector3 point, Vector3 direction, float hole)
        {
            // Does nothing for a missing or dead character, or for a near-zero hit direction that
            // cannot orient a wound.
            if (c == null || c.IsDead() || direction.sqrMagnitude < 0.000001f)
            {
                return;
            }

            BloodLook blood = Blood.Of(c);
            // Bodies that do not bleed get no wound.
            if (!blood.Bleeds)
            {
                return;
            }

            BodyWounds wounds = BodyWounds.For(c);
            if (wounds == null)
            {
                return;
            }

            // A fresh wound takes the body's blood, and dries to its darker
            // colour later.
            wounds.Tint(blood.Bright, Dried(blood));

            // Any positive hole size punctures; zero or less cuts instead. The tint is set first,
            // so the new wound takes this body's colours.
            if (hole > 0f)
            {
                wounds.Puncture(c, point, direction, hole);
            }
            else
            {
                wounds.CutAt(c, point, direction);
            }
        }

        internal static int BleedLook(Character c, int stacks)
        {
            // A null character counts as unhurt, so only the stacks decide the look.
            float missing = c != null ? (1f - Mathf.Clamp01(c.GetHealthPercentage())) : 0f;
            // Missing health adds rungs: with BleedHealthFull at 0.5, a victim at 70 percent
            // health gives ceil(15 × 0.3 / 0.5) = 9. The divisor is at least 0.05.
            int byHealth = Mathf.CeilToInt(BleedLevels * missing / Mathf.Max(0.05f, BodyFxTune.BleedHealthFull));
            // The larger of the stack count and the health count, clamped to 1..15.
            return Mathf.Clamp(Mathf.Max(stacks, byHealth), 1, BleedLevels);
        }

        internal static void ShowBleed(BodySpots fx)
        {
            int look = BleedLook(fx.Owner, fx.Level);
            // Turns the 1..15 look into 0..1 for severity and blending.
            float t = Mathf.Clamp01((look - 1) / 14f);
            // Wound capacity grows with body scale but stays within 32..64.
            int cuttable = Mathf.Clamp(Mathf.RoundToInt(HumanWounds * fx.Scale), HumanWounds, MaxWounds);
            // Wanted wounds are proportional to look. At look 5 with a capacity of 32, that is
            // ceil(160 / 15) = 11.
            int want = Mathf.Min(cuttable, Mathf.CeilToInt(look * cuttable / (float)BleedLevels));

            BodyWounds wounds = BodyWounds.Find(fx.Owner);
            if (wounds != null)
            {
                wounds.Shown = look;

                // How near death the wound is.
                wounds.SetSeverity(t);
            }

            // A body that was only punctured shows its holes and no cuts;
            // otherwise the holes count towards the wanted wounds.
            bool pinning = wounds != null && !wounds.Slashed;
            // A body that was only punctured, and never slashed, budgets one hole per look rung
            // and gets no cut spots. Otherwise holes count against the wanted wounds.
            int budget = pinning ? look : want;
            int held = wounds != null ? Mathf.Min(wounds.Holes, budget) : 0;
            // Outside pinning, at least one cut spot always remains. With 11 wanted and 4 holes, 4
            // are pinned and 7 cut.
            int remaining = pinning ? 0 : Mathf.Max(1, want - held);
            if (wounds != null)
            {
                wounds.PinHoles(fx, held);
            }
            // Cut spots are set after the holes are pinned, so the two together fill the budget.
            fx.SetSpotCount(remaining, false);

            // Preserve overall bleed visual intensity when flesh turns into
            // holes: fewer cut spots, but a stronger run/drip loop because
            // the body is still actively bleeding through each hole.
            int visible = Mathf.Max(1, remaining + held);
            // Extra flow for each visible wound when holes stand in for cuts. Pinning at look 5
            // with 2 holes gives 5 / 2 = 2.5, capped at BleedHoleGush. When cuts fill the budget,
            // the value stays at 1.
            float gush = Mathf.Clamp((float)budget / visible, 1f, BodyFxTune.BleedHoleGush);
            fx.Get("run").PerSpot = BodyFxTune.BleedRunRate * Mathf.Lerp(0.5f, 1f, t) * gush;
            fx.Get("drips").PerSpot = Mathf.Lerp(BodyFxTune.BleedDripRate, BodyFxTune.BleedDripRateTop, t) * gush;
        }

        public static void Bleed(Character c, float seconds, int stacks, bool heavy = false,
            float puncture = 0f, Vector3 point = default, Vector3 direction = default)
        {
            // Non-bleeding bodies get neither wounds nor bleed effects.
            BloodLook blood = Blood.Of(c);
            if (!blood.Bleeds)
            {
                return;
            }

            BodyWounds wounds = BodyWounds.For(c);
            // The length this hit's new cuts are allowed.
            wounds.NextLength = heavy ? BodyFxTune.BleedHeavyLength : 1f;
            // Looked up before Begin, so the code still knows of an existing bleed when Begin
            // returns null.
            FxAttachment priorAtt = FxAttachment.Find(c, "bleed");
            BodySpots priorBleed = priorAtt != null ? priorAtt.GetComponent<BodySpots>() : null;
            // Counts as pinned only when the puncture was attempted and Puncture reported success.
            bool pinned = puncture > 0f && wounds.Puncture(c, point, direction, puncture);
            // A hit that does not puncture opens a cut where it landed.
            if (puncture <= 0f && MarksConfig.HitWounds && direction.sqrMagnitude > 0.000001f)
            {
                // Cuts here depend on the HitWounds setting and need a usable direction.
                wounds.CutAt(c, point, direction);
            }
            // Once a body is slashed while a bleed runs, it stays slashed. A successful puncture
            // with no earlier bleed leaves it marked as holes only.
            wounds.Slashed = !pinned || (priorBleed != null && wounds.Slashed);
            stacks = Mathf.Max(1, stacks);
            // Bleed passes no watch hash.
            BodySpots fx = Begin(c, "bleed", seconds, stacks, 0, TuneBleed);
            if (fx == null)
            {
                // When the effect already exists, it is re-shown so the new hole or cut, and the
                // current health, count at once, even if the level did not change.
                if (priorBleed != null)
                {
                    ShowBleed(priorBleed);
                }
                return;
            }
            float s = fx.Scale;

            // Only bone names positively known to be small (hands, feet, tails,
            // ears, faces) are excluded. Several anchors share one bone; the
            // verdict is the same for all of them, so it is decided once per bone.
            Dictionary<Transform, bool> boneVerdicts = new Dictionary<Transform, bool>();
            // The filter is installed before Scatter, and each bone's verdict is cached in a
            // dictionary made fresh for this call.
            fx.Only(delegate(BodyAnchors.Anchor anchor) { return TakesWound(anchor, s, boneVerdicts); });
            fx.Scatter();
            // Wounds are keyed to the anchors the scatter chose, and their points then seed the
            // spots.
            wounds.KeyBy(fx.Anchors);
            fx.Seed(wounds.Points);

            // Binds the wounds with bright and dried colours before the streams are built.
            wounds.Bind(fx, fx.GetComponent<FxAttachment>(), blood.Bright, Dried(blood));
            BodySpots.Stream run = fx.AddStream(new FxSpec
            {
                Name = "run",
                Texture = "fx_glow",
                Additive = false,
                ColorA = blood.Bright,
                ColorB = blood.Dark,
                OverLife = Fx.FadeInOut(0.05f, 0.7f),
                SizeOverLife = Fx.Grow(1f, 0.6f),
                Intensity = 1.3f
            }, 220);
            run.PerSpot = BodyFxTune.BleedRunRate;
            run.Disc = BodyFxTune.BleedPatch * 0.3f * s;
            run.Push = 0.012f;
            run.Velocity = new Vector3(0f, -BodyFxTune.BleedRunSpeed, 0f);
            run.SizeMin = BodyFxTune.BleedRunSize * 0.8f * s;
            run.SizeMax = BodyFxTune.BleedRunSize * 1.2f * s;
            run.LifeMin = 0.6f;
            run.LifeMax = 0.9f;

            BodySpots.Stream drips = fx.AddStream(new FxSpec
            {
                // Oblong drops along the strokes, shrunk so they read as drips at
                // body scale.
                Name = "drips",
                Texture = "fx_drop",
                Additive = false,
                RotationMin = 0f,
                RotationMax = 0f,
                Gravity = 1.2f,
                ColorA = blood.Bright,
                ColorB = blood.Dark,
                OverLife = Fx.FadeInOut(0.05f, 0.8f),
                SizeOverLife = Fx.Grow(0.7f, 1f),
                Intensity = 1.5f
            }, 260);
            drips.Disc = BodyFxTune.BleedPatch * s;
            drips.Push = 0.03f;
            drips.Out = 0.15f;
            drips.Velocity = new Vector3(0f, -0.05f, 0f);
            drips.SizeMin = BodyFxTune.BleedDripSize * 0.8f * s;
            drips.SizeMax = BodyFxTune.BleedDripSize * 1.2f * s;
            drips.LifeMin = 0.6f;
            drips.LifeMax = 0.9f;
            // Runs after both streams exist, since ShowBleed sets the run and drips rates by name.
            TuneBleed(fx, stacks);
        }

        private static void TuneBleed(BodySpots fx, int stacks)
        {
            // The level is stored first, because ShowBleed reads fx.Level as the stack count.
            fx.Level = stacks;
            ShowBleed(fx);
        }

        private static bool TakesWound(BodyAnchors.Anchor anchor, float scale, Dictionary<Transform, bool> boneVerdicts)
        {
            // Rejects anchors with no bone, or thinner than the minimum girth scaled by body size.
            if (anchor.Bone == null || anchor.Girth < BodyFxTune.BleedMinGirth * scale)
            {
                return false;
            }

            // Also needs a source and a positive metres-per-UV on X.
            if (anchor.Source == null || anchor.MetresPerUv.x <= 0f)
            {
                return false;
            }

            // Skip end caps, where the surface faces along the bone.
            if (Mathf.Abs(Vector3.Dot(anchor.Along.normalized, anchor.Normal.normalized)) > EndCapDot)
            {
                return false;
            }

            // Mid-bone only, away from the ends of the limb.
            if (anchor.Reach < MidBoneFrom || anchor.Reach > MidBoneTo)
            {
                return false;
            }

            bool cuttable;
            // The name test runs once per bone and is reused for every anchor on that bone.
            if (!boneVerdicts.TryGetValue(anchor.Bone, out cuttable))
            {
                cuttable = BoneTakesWound(anchor.Bone);
                boneVerdicts[anchor.Bone] = cuttable;
            }
            return cuttable;
        }

        private static bool BoneTakesWound(Transform boneTransform)
        {
            // Lowercased once, so both lists match regardless of case.
            string boneName = boneTransform.name.ToLowerInvariant();
            foreach (string away in SmallParts)
            {
                if (boneName.Contains(away))
                {
                    return false;
                }
            }

            // Whole words for the rest.
            foreach (string word in boneName.Split(WordBreaks, StringSplitOptions.RemoveEmptyEntries))
            {
                // Trailing digits are trimmed, so "Eye2" matches "eye", while "eyelid" stays a
                // different word and is kept.
                if (Array.IndexOf(SmallWords, word.TrimEnd(Digits)) >= 0)
                {
                    return false;
                }
            }

            // Every bone not caught by either list takes wounds.
            return true;
        }

        public static bool WoundPoint(Character c, out Vector3 point, out Vector3 outward)
        {
            // Defaults returned when there is no bleed: the origin, pointing up.
            point = Vector3.zero;
            outward = Vector3.up;
            FxAttachment att = c != null ? FxAttachment.Find(c, "bleed") : null;
            BodySpots bleed = att != null ? att.GetComponent<BodySpots>() : null;
            // False when the character has no bleed effect, or when RandomSpot finds no spot.
            return bleed != null && bleed.RandomSpot(out point, out outward);
        }

        public static void ClearMarks(Character c)
        {
            // Removes both kinds of lasting marks, wounds and soot, for this character.
            BodyWounds.Clear(c);
            BodySoot.Clear(c);
        }

        public static string Describe(Character c)
        {
            if (c == null)
            {
                return "no target";
            }

            // Reports anchors and whether the body patch material loaded, then counts of wounds
            // and soot, using 0 when none exist.
            string text = "points " + BodyAnchors.Describe(c)
                + " | patch material " + (FxAssets.BodyPatch != null ? "ok" : "MISSING");
            BodyWounds wounds = BodyWounds.Find(c);
            BodySoot soot = BodySoot.Find(c);
            text += " | marks: cuts=" + (wounds != null ? wounds.Count : 0)
                + " holes=" + (wounds != null ? wounds.Holes : 0)
                + " longest=" + (wounds != null ? wounds.Longest.ToString("0.00") : "0")
                + " soot=" + (soot != null ? soot.Count : 0);
            // Adds one section for each kind in Kinds that has a live effect, skipping the rest.
            foreach (string kind in Kinds)
            {
                FxAttachment att = FxAttachment.Find(c, kind);
                BodySpots fx = att != null ? att.GetComponent<BodySpots>() : null;
                if (fx != null)
                {
                    // The pin count appears only when it is above 0; burn adds look, age and soot
                    // data, and bleed adds its spot listing.
                    text += " | " + kind + " level=" + fx.Level + " spots=" + fx.SpotCount
                        + (fx.PinCount > 0 ? " pins=" + fx.PinCount : string.Empty);
                    if (kind == "burn")
                    {
                        text += " look=" + BurnLook(fx).ToString("0.00") + " age=" + fx.Age.ToString("0.0")
                            + (soot != null ? " burnt=" + soot.Burnt.ToString("0.0") + "s charred=" + soot.Charred.ToString("0.00") : string.Empty);
                    }
                    if (kind == "bleed")
                    {
                        text += " [" + fx.DescribeSpots() + "]";
                    }
                }
            }
            return text;
        }
    }
}
