/*
 * Developer chat commands that fire the mod's visual effects and status visuals on demand, each
 * returning a short line of text to show. Play finds the local player and the nearest living,
 * untamed non-player within 15 m through Nearest, and works out an impact point and direction from
 * them. It offers the key to PlayLevelled first, for body queries and numbered strengths, and only
 * then falls through to a large switch that calls one effect class per name. Tune rewrites public
 * static BodyFxTune numbers by reflection, then bumps TuneRevision and clears Blood so bodies
 * already bleeding pick up the change. The remaining commands force network sharing, add bloodwell
 * charges, start real auras and measure the feet's rest rotations.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Chat commands for testing.
    /// </summary>
    public static class ClassFxDebug
    {
        /// <summary>
        /// Help text, also appended by Play's default case; it is a hand-written string, not built
        /// from the switch cases, so it has to be kept in step with them by hand.
        /// </summary>
        public static string Names()
        {
            return "coldsnap_light coldsnap_heavy coldsteel freeze shatter coldsteel_state earthshaker" +
                   " earthshaker_proc | searing burn riposte_ready riposte dancing | stealth twist venom |" +
                   " rend1 rend3 hemorrhage hemorrhage6 bleedtick3 pierce pierce_spear execute |" +
                   "storm_archer discharge_archer deadeye slinger crank magicshot | storm_lancer" +
                   " discharge_lancer spear_return spear_storm1 spear_storm5 impale | spirit_hit combo |" +
                   " guard empowered thorns reverb_charged reverb | pact bloodwell sanguine lifeline |" +
                   " surge aura_frost aura_immolation aura_storm aura_verdant aura_stop |" +
                   " frost shock spirit bleed | burn1-5 spirit1-5 poison1-3 bleed1-15 (body effects at one" +
                   " strength, 8 s) body (what is live on the target) body_stop marks_clear (scorch and" +
                   " wounds off) blood (what the target bleeds)";
        }

        /// <summary>
        /// One-line snapshot built by plain concatenation. The cold snap radius is read with the
        /// same key and 3f argument as the coldsnap cases in Play, so the reported figure matches
        /// what those cases draw.
        /// </summary>
        public static string State()
        {
            Player player = Player.m_localPlayer;
            return
                "bundle " + FxAssets.Status +
                " | enabled=" + Fx.Enabled +
                " | " + VanillaFxSuppressor.DebugState() +
                " | " + FxNet.DebugState() +
                " | auras=" + FxAuraRig.Count +
                " | radii coldsnap=" + PerkConfig.Float("COLD_SNAP_RADIUS", 3f).ToString("0.00") +
                " reverb=" + PerkConfig.REVERB_RANGE_v.ToString("0.00") +
                " immolation=" + PerkConfig.IMMOLATION_AURA_RADIUS_v.ToString("0.00") +
                " verdant=" + PerkConfig.VERDANT_AURA_RADIUS_v.ToString("0.00") +
                (player == null ? " | no player" : "");
        }

        public static string Play(string name)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            // Checked before anything plays, so a missing asset bundle is reported with its status
            // instead of each effect failing on its own.
            if (!FxAssets.Ready)
            {
                return "class_fx not loaded: " + FxAssets.Status;
            }

            // The 15 m here is the distance the NoTarget message quotes.
            Character target = Nearest(player, 15f);
            Vector3 forward = player.transform.forward;
            // With a target, the point is its body centre moved 0.2 m back along the player's
            // facing, toward the viewer. Without one it is 3 m ahead and 1 m up: a player at the
            // origin facing +z gives (0, 1, 3).
            Vector3 point = target != null
                ? Body.Of(target).Centre - forward * 0.2f
                : player.transform.position + forward * 3f + Vector3.up * 1f;
            // Points from the player to the target, or along the player's facing when there is no
            // target. A target standing exactly on the player normalizes to the zero vector.
            Vector3 direction = target != null
                ? (target.transform.position - player.transform.position).normalized
                : forward;

            string where = target != null ? target.m_name : "the air in front";

            // The one that matters while tuning: play it where the body actually is, so what is seen
            // is what will happen.
            string levelled = PlayLevelled((name ?? string.Empty).ToLowerInvariant(), target, point);
            // A null answer means PlayLevelled did not take the key. "burn" alone leaves an empty
            // number after its prefix, fails to parse and falls through to the plain "burn" case
            // below. "bleedtick3" and "spirit_hit" fall through the same way, while "burn3" is
            // handled there and returns early.
            if (levelled != null)
            {
                return levelled + " on " + where;
            }
            // A null name becomes empty and lands in the default case. Cases that return their own
            // text skip the closing "played" line.
            switch ((name ?? string.Empty).ToLowerInvariant())
            {
                case "coldsnap_light": CrusherFx.ColdSnap(point, PerkConfig.Float("COLD_SNAP_RADIUS", 3f), false, 0.5f);
                    break;
                case "coldsnap_heavy": CrusherFx.ColdSnap(point, PerkConfig.Float("COLD_SNAP_RADIUS", 3f), true, 1f);
                    break;
                // Puts the hemorrhage 0.18 m further back along the player-to-target direction and
                // passes that direction on explicitly, unlike the plain "hemorrhage" case.
                case "hemorrhage_hit": if (!Need(target)) return NoTarget();
                    ExecutionerFx.Hemorrhage(target, point - direction * 0.18f, 3, 5f, false,
                        0f, direction); break;

                case "reverb_charged": BulwarkFx.ReverbCharged(player); break;
                case "coldsteel": CrusherFx.ColdSteelHit(point); break;
                case "empowered": BulwarkFx.EmpoweredHit(point); break;
                case "bloodwell": WarlockFx.BloodwellCharge(player, 2); break;
                case "aura_stop": FxAuraRig.Stop(player); break;
                // Uses the same filter as Nearest (not null, not a player, not dead, not tamed),
                // but with a 12 m radius and every match taken instead of the closest one.
                case "freezeall":
                    int hit = 0;
                    foreach (Character other in Character.GetAllCharacters())
                    {
                        if (other != null && !(other is Player) && !other.IsDead() && !other.IsTamed()
                            && Vector3.Distance(other.transform.position, player.transform.position) < 12f)
                        {
                            // Five blunt hits per creature, the same full build-up that the
                            // single-target "freeze" case applies.
                            for (int s = 0; s < 5; s++)
                            {
                                ColdSteelFreeze.OnBluntHit(other);
                            }
                            hit++;
                        }
                    }
                    // Returns early with the count, so the generic "played" reply is never reached
                    // for this case.
                    return "froze " + hit + " | " + ColdSteelFreeze.DebugState();
                case "freeze":
                    if (!Need(target)) return NoTarget();
                    // Five blunt hits - the whole build at once, for testing it as it will really feel.
                    for (int i = 0; i < 5; i++)
                    {
                        ColdSteelFreeze.OnBluntHit(target);
                    }
                    return ColdSteelFreeze.DebugState();
                case "shatter":
                    if (!Need(target)) return NoTarget();
                    // Straight to the smash, as a heavy hammer blow would give it - so the shard pattern
                    // can be judged without waiting out the freeze first.
                    ColdSteelFreeze.ApplyShatter(target, Body.Of(target).Centre);
                    return ColdSteelFreeze.DebugState();

                case "earthshaker": if (!Need(target)) return NoTarget();
                    CrusherFx.Earthshaker(target); break;
                // WatchForStagger has to run before Stagger, so the watch is already in place when
                // the stagger happens. The push is toward the target's back, and the reply comes
                // from the manager's own report.
                case "earthshaker_proc":
                    if (!Need(target)) return NoTarget();
                    // Go through the real check, because that decides the placement.
                    CrusherPerkManager.WatchForStagger(player, target);
                    target.Stagger(-target.transform.forward);
                    return CrusherPerkManager.EarthshakerDebug();
                case "chill2":
                    if (!Need(target)) return NoTarget();
                    for (int i = 0; i < 2; i++)
                    {
                        ColdSteelFreeze.OnBluntHit(target);
                    }
                    return ColdSteelFreeze.DebugState();
                case "shock3":
                    if (!Need(target)) return NoTarget();
                    for (int i = 0; i < 3; i++)
                    {
                        // Three stacks, each added with the configured stormpoint lightning
                        // percent, then the resulting stack count is read back.
                        ShockedDebuff.AddStack(target, PerkConfig.STORMPOINT_LIGHTNING_PERCENT_v);
                    }
                    return "shocked x" + ShockedDebuff.StacksOn(target) + " on " + where + " | "
                        + ShockedDebuff.DebugState();
                case "burn": if (!Need(target)) return NoTarget();
                    StatusVisuals.Apply(target, Element.Fire, 5f, 1); break;
                case "spirit": if (!Need(target)) return NoTarget();
                    StatusVisuals.Apply(target, Element.Spirit, 4f, 1); break;
                case "frost": if (!Need(target)) return NoTarget();
                    StatusVisuals.Apply(target, Element.Frost, 5f, 1); break;
                case "shock": if (!Need(target)) return NoTarget();
                    // Lightning is applied at strength 0 and for 3 s, while fire and frost use
                    // strength 1 for 5 s and spirit uses strength 1 for 4 s.
                    StatusVisuals.Apply(target, Element.Lightning, 3f, 0); break;
                case "bleed": if (!Need(target)) return NoTarget();
                    StatusVisuals.Bleed(target, 5f, 3); break;

                case "searing": SwordFx.SearingHit(point); break;
                case "riposte_ready": SwordFx.RiposteReady(player); break;
                case "riposte": SwordFx.RiposteStrike(point, direction, false); break;
                case "dancing": SwordFx.DancingSteel(player); break;

                // Plays the strike at the impact point and the shadow step on the player, one
                // after the other, under the one name.
                case "stealth": AssassinFx.StealthStrike(point, direction);
                    AssassinFx.ShadowStep(player); break;
                // "veil_other" previews the veil with PreviewAsOther set, "veil" without it.
                case "veil":
                case "veil_other":
                    // The flag is static and keeps its value after this command, so whatever later
                    // reads it still sees the choice made here.
                    ShadowVeilTune.PreviewAsOther = name.ToLowerInvariant() == "veil_other";
                    AssassinFx.ShadowVeil(player, 10f);
                    // The preview carries its own clock, so the veil does not outlast its time.
                    if (ShadowVeilTune.PreviewAsOther)
                    {
                        // An existing watch is reused, so running the command again moves its end
                        // time instead of adding a second component.
                        FxVeilPreviewLifetime watch = player.GetComponent<FxVeilPreviewLifetime>();
                        if (watch == null)
                        {
                            watch = player.gameObject.AddComponent<FxVeilPreviewLifetime>();
                        }
                        // Ten seconds, matching the 10f duration passed to ShadowVeil just above.
                        watch.Until = Time.time + 10f;
                    }
                    return "shadow veil for 10 s, drawn "
                        + ShadowVeilTune.Seen(player).ToString("0.00") + " solid";
                case "twist": AssassinFx.Twist(point); break;
                // One hit on your own body, for testing the wound while you stand still to watch it.
                case "stuck_self":
                case "stuck_self_spear":
                    {
                        // The entry point is jittered across the body by up to 0.4 of its radius
                        // sideways, and between -0.15 and 0.25 of its height up and down. The
                        // flight runs against the player's facing, so the shot arrives at the
                        // front.
                        Body body = Body.Of(player);
                        Vector3 mouth = body.Centre
                            + player.transform.right * (UnityEngine.Random.Range(-0.4f, 0.4f) * body.Radius)
                            + Vector3.up * (UnityEngine.Random.Range(-0.15f, 0.25f) * body.Height);
                        Vector3 flying = -forward + player.transform.right * UnityEngine.Random.Range(-0.25f, 0.25f);
                        Vector3 inFlight = flying.normalized;
                        bool spear = name.ToLowerInvariant() == "stuck_self_spear";
                        // The start is backed out along the flight by radius plus 0.3: with a
                        // radius of 0.5, it sits 0.8 m out from the entry point. The projectile
                        // kind is passed as the stable hash of its prefab name.
                        StuckProjectiles.Stick(player, mouth - inFlight * (body.Radius + 0.3f), inFlight,
                            (spear ? "bronzespear_projectile" : "bow_projectile").GetStableHashCode(),
                            0, spear, 0, 0f, 1f);
                        return "stuck in self; " + BodyStatusFx.Describe(player);
                    }
                case "venom":
                    if (!Need(target)) return NoTarget();
                    AssassinFx.VenomHit(point, direction);
                    StatusVisuals.Venom(target, 6f, 3);
                    break;
                case "rend1": ExecutionerFx.Rend(point, 1, 3); break;
                case "rend3": ExecutionerFx.Rend(point, 3, 3); break;
                case "hemorrhage":
                    if (!Need(target)) return NoTarget();
                    ExecutionerFx.Hemorrhage(target, point, 3, 5f);
                    break;
                case "hemorrhage6":
                    if (!Need(target)) return NoTarget();
                    ExecutionerFx.Hemorrhage(target, point, 6, 5f);
                    ExecutionerFx.BleedTick(target, 6);
                    break;
                case "bleedtick3":
                    if (!Need(target)) return NoTarget();
                    ExecutionerFx.BleedTick(target, 3);
                    break;
                case "pierce":
                case "pierce_spear":
                    // The braces give this case its own scope, because it declares body, mouth,
                    // flying and spear again, names the stuck_self case also declares.
                    if (!Need(target)) return NoTarget();
                    {
                        Body body = Body.Of(target);
                        // A random entry point inside the body's bounds: up to half the radius on
                        // each horizontal axis and up to 0.3 of the height vertically.
                        Vector3 mouth = body.Centre + new Vector3(
                            UnityEngine.Random.Range(-0.5f, 0.5f) * body.Radius,
                            UnityEngine.Random.Range(-0.3f, 0.3f) * body.Height,
                            UnityEngine.Random.Range(-0.5f, 0.5f) * body.Radius);
                        Vector3 incoming = mouth - ((Character)player).GetEyePoint();
                        Vector3 flying = incoming.normalized;
                        // The visible mark is placed one radius back along the flight from the
                        // entry point, where the shot meets the skin.
                        Vector3 skin = mouth - flying * body.Radius;
                        // Read before Stick is called, so the count passed to Hemorrhage is the
                        // earlier hole count plus one. Two holes already held gives 3, and a
                        // target with no BodyWounds gives 1.
                        BodyWounds held = BodyWounds.Find(target);
                        bool spear = name.ToLowerInvariant() == "pierce_spear";
                        // Through the real path, so a test is also a test of the shot itself.
                        StuckProjectiles.Stick(target, skin,
                            flying, (spear ? "bronzespear_projectile" : "bow_projectile").GetStableHashCode(),
                            0, spear, 0, 0f, 1f);
                        ExecutionerFx.Hemorrhage(target, skin, (held != null ? held.Holes : 0) + 1, 6f, false,
                            spear ? BodyFxTune.BleedHoleSpear : BodyFxTune.BleedHoleArrow, flying);
                    }
                    break;
                case "execute": ExecutionerFx.Execute(point); break;

                case "guard": BulwarkFx.PerfectGuard(player, target); break;
                // The spikes are aimed along the player's facing; "spikes_back" aims them opposite
                // the camera's view. Both cases report the placement the spikes chose.
                case "spikes": ShieldSpikes.Play(player, player.transform.forward);
                    return "spikes " + ShieldSpikes.LastPlacement;
                case "spikes_back": ShieldSpikes.Play(player, -GameCamera.instance.transform.forward);
                    return "spikes " + ShieldSpikes.LastPlacement;
                case "thorns": if (!Need(target)) return NoTarget();
                    BulwarkFx.Thorns(player, target); break;
                // Goes through the perk manager, not BulwarkFx, so it shows what the real perk
                // triggers.
                case "reverb_charge_real":
                    BulwarkPerkManager.ApplyReverbChargedEffect(player);
                    break;
                case "reverb": BulwarkFx.Reverb(player, player.transform.forward, PerkConfig.REVERB_RANGE_v,
                    PerkConfig.REVERB_ARC_v); break;
                case "slinger": ArcherFx.Slinger(player, false); break;
                case "crank": ArcherFx.Slinger(player, true); break;
                case "storm_archer": ArcherFx.StormHit(point); break;
                case "discharge_archer": ArcherFx.Discharge(point); break;
                case "deadeye": ArcherFx.Deadeye(point); break;
                case "storm_lancer": LancerFx.StormHit(point); break;
                case "discharge_lancer": LancerFx.Discharge(point); break;
                case "spear_return": LancerFx.SpearReturn(player.transform.position + forward * 12f + Vector3.up * 0.3f, player); break;
                case "spear_storm1": LancerFx.SpearStorm(player, 1, 5); break;
                case "spear_storm5": LancerFx.SpearStorm(player, 5, 5); break;
                case "impale": LancerFx.Impale(point, direction); break;

                case "spirit_hit": BrawlerFx.SpiritHit(point); break;
                case "combo": BrawlerFx.ComboFinisher(point, direction); break;

                case "sanguine": WarlockFx.Sanguine(player); break;
                case "pact": WarlockFx.BloodPact(player); break;
                case "lifeline": if (!Need(target)) return NoTarget();
                    WarlockFx.LifeLine(target, player); break;

                case "surge": WizardFx.ArcaneSurge(player); break;
                case "aura_frost": DebugAura(player, "frost", "SE_FrostArmor"); break;
                case "aura_immolation": DebugAura(player, "immolation", "SE_ImmolationAura"); break;
                case "aura_storm": DebugAura(player, "storm", "SE_Stormstride"); break;
                case "aura_verdant": DebugAura(player, "verdant", "SE_VerdantAura"); break;

                case "coldsteel_state": return ColdSteelFreeze.DebugState();
                case "veil_state": return ShadowVeilBody.Describe(player);

                // An unknown name returns the full help list, so a typo gives the spelling to use.
                default:
                    return "unknown effect '" + name + "'. Names: " + Names();
            }
            return "played " + name + " on " + where;
        }

        /// <summary>
        /// The use can say how strong, which is the whole reason for it.
        /// </summary>
        private static string PlayLevelled(string key, Character target, Vector3 point)
        {
            // Returns null for any key it does not handle, which tells Play to go on to its
            // switch. Each non-null answer is final.
            if (key == "body")
            {
                return BodyStatusFx.Describe(target);
            }
            // What is actually on the target in this use now, marks included - because the honest
            // question when a call is missed is whether the character was as bloody as it looked.
            if (key == "blood")
            {
                return Blood.Describe(target);
            }
            if (key == "marks_clear")
            {
                BodyStatusFx.ClearMarks(target);
                return "cleared scorch and wounds";
            }
            if (key == "body_stop")
            {
                // Stops every attachment kind listed in BodyStatusFx.Kinds on the target.
                foreach (string kind in BodyStatusFx.Kinds)
                {
                    FxAttachment.Stop(target, kind);
                }
                return "stopped body effects";
            }

            // Distinct from plain bleed, so the two can be told apart on the character.
            string element = key.StartsWith("burn") ? "burn"
                : key.StartsWith("poison") ? "poison"
                : key.StartsWith("bleed") ? "bleed"
                : key.StartsWith("heavybleed") ? "heavybleed"
                : key.StartsWith("spirit") ? "spirit"
                : key.StartsWith("frost") ? "frost"
                : null;
            // The prefix chain is tested in order, and "heavybleed5" does not start with "bleed",
            // so it still reaches its own branch. "bleed15" gives element "bleed" with level 15.
            int level;
            // A key is taken only when a known prefix is followed by text that parses as a whole
            // integer. Anything else returns null and is left to Play.
            if (element == null || !int.TryParse(key.Substring(element.Length), out level))
            {
                return null;
            }
            // The target is checked only after the key parsed, so unrelated keys still fall
            // through to Play even when no creature is near.
            if (target == null)
            {
                return NoTarget();
            }
            // Every levelled effect runs for 8 s. Poison goes through Venom with an extra 0, heavy
            // bleed passes true, and plain bleed takes the default branch.
            switch (element)
            {
                case "burn": StatusVisuals.Apply(target, Element.Fire, 8f, level); break;
                case "spirit": StatusVisuals.Apply(target, Element.Spirit, 8f, level); break;
                case "frost": StatusVisuals.Apply(target, Element.Frost, 8f, level); break;
                case "poison": StatusVisuals.Venom(target, 8f, level, 0); break;
                case "heavybleed": StatusVisuals.Bleed(target, 8f, level, true); break;
                default: StatusVisuals.Bleed(target, 8f, level); break;
            }
            return "played " + key + " | " + BodyStatusFx.Describe(target);
        }

        /// <summary>
        /// Bumping the revision is what lets a body that is being bled right now notice a tuned number.
        /// </summary>
        internal static int TuneRevision
        {
            // Starts at 0, and in this class it is raised only by Tune.
            get; private set;
        }

        public static string Tune(string name, float value)
        {
            // Only public static fields are read or written, so instance or private numbers on
            // BodyFxTune are out of reach.
            FieldInfo[] fields = typeof(BodyFxTune).GetFields(BindingFlags.Public | BindingFlags.Static);
            // With no name given, lists every field with its current value, separated by spaces.
            if (string.IsNullOrEmpty(name))
            {
                System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
                foreach (FieldInfo field in fields)
                {
                    parts.Add(field.Name + "=" + field.GetValue(null));
                }
                return string.Join(" ", parts.ToArray());
            }
            foreach (FieldInfo field in fields)
            {
                // Names are matched ignoring case, and the first match wins.
                if (string.Equals(field.Name, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    // The value arrives as a float. A field of another type rejects it, and
                    // SetValue throws.
                    field.SetValue(null, value);
                    // The revision is bumped and Blood is cleared after the write, so bodies
                    // already bleeding read the new number.
                    TuneRevision++;
                    Blood.Clear();
                    return field.Name + "=" + value;
                }
            }
            return "no such number: " + name;
        }

        /// <summary>
        /// Forces effect sharing on or off and reports the network state.
        /// </summary>
        public static string ShareTest(bool on)
        {
            // The flag stays as set until this command is called again.
            FxNet.ForceShare = on;
            return FxNet.DebugState() + " force=" + on;
        }

        /// <summary>
        /// Adds two bloodwell charges and reports whether sanguine reclamation is active.
        /// </summary>
        public static string ForceSanguine()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            // Two charges are added, each with true as the second argument, before the check is
            // made.
            WarlockPerkManager.AddBloodwellCharge(player, true);
            WarlockPerkManager.AddBloodwellCharge(player, true);
            return "sanguine active=" + WarlockPerkManager.IsSanguineReclamationActive(player);
        }

        /// <summary>
        /// Drives the real rig for one aura at the player's own body.
        /// </summary>
        public static string RealAura(string kind)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            switch ((kind ?? string.Empty).ToLowerInvariant())
            {
                case "frost": WizardPerkManager.ApplyFrostArmor(player); break;
                case "immolation": WizardPerkManager.ApplyImmolationAura(player); break;
                case "storm": WizardPerkManager.ApplyStormstride(player); break;
                case "verdant": WizardPerkManager.ApplyVerdantAura(player); break;
                default: return "kinds: frost immolation storm verdant";
            }
            return "aura " + kind + " started, rigs=" + FxAuraRig.Count;
        }

        /// <summary>
        /// Turns the feet's rest attitudes into numbers that can be written into source, and with
        /// "apply" also uses them.
        /// </summary>
        public static string FootRest(string mode)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            Transform root = player.transform;
            string lines = string.Empty;
            foreach (string side in new[] { "Left", "Right" })
            {
                // A fixed bone path under the player's visual. When a bone is absent, MeasureRest
                // reports failure and that side is listed as missing.
                Transform foot = root.Find("Visual/Armature/Hips/" + side + "UpLeg/" + side + "Leg/" + side + "Foot");
                Quaternion readingFromName;
                if (!FootFollower.MeasureRest(root, foot, out readingFromName))
                {
                    lines += side + " missing | ";
                    continue;
                }
                // Only the exact lowercase "apply" writes the measured rotations back; any other
                // mode just measures.
                if (mode == "apply")
                {
                    if (side == "Left") FootFollower.RestLeft = readingFromName;
                    else FootFollower.RestRight = readingFromName;
                }
                // Yaw is the signed angle, about the body's up axis, between body forward and the
                // toe direction flattened onto the ground plane. Pitch is the plain angle between
                // the toe direction and that flat copy, so it runs from 0 to 90 and does not tell
                // up from down. A toe pointing straight ahead and level reads yaw 0, pitch 0.
                Vector3 pointing = FootFollower.Toe(foot).position - foot.position;
                Vector3 across = Vector3.ProjectOnPlane(pointing, root.up);
                // The quaternion is written as four f-suffixed numbers with four decimals, ready
                // to paste into a constructor call.
                lines += side + " " + string.Format("({0}f, {1}f, {2}f, {3}f)", readingFromName.x.ToString("0.0000"),
                    readingFromName.y.ToString("0.0000"), readingFromName.z.ToString("0.0000"), readingFromName.w.ToString("0.0000"))
                    + " yaw " + Vector3.SignedAngle(root.forward, across, root.up).ToString("0.0")
                    + " pitch " + Vector3.Angle(pointing, across).ToString("0.0") + " | ";
            }
            return lines + (mode == "apply" ? "applied" : "measured");
        }

        /// <summary>
        /// Seats a test status effect for the aura if none is there, then starts the aura's effect.
        /// </summary>
        private static void DebugAura(Player player, string kind, string statusName)
        {
            // Seated first, so the watch has something to read.
            SEMan seman = player.GetSEMan();
            if (seman != null && !seman.HaveStatusEffect(statusName.GetStableHashCode()))
            {
                StatusEffect seat = UnityEngine.ScriptableObject.CreateInstance<StatusEffect>();
                seat.name = statusName;
                seat.m_name = "FX test " + kind;
                // It lasts as long as the configured archmage aura duration.
                seat.m_ttl = PerkConfig.ARCHMAGE_AURA_DURATION_v;
                seman.AddStatusEffect(seat, true);
            }
            WizardFx.Aura(player, kind);
        }

        private static bool Need(Character target)
        {
            return target != null;
        }

        private static string NoTarget()
        {
            // The 15 m in this message matches the range Play passes to Nearest.
            return "needs a creature within 15 m";
        }

        private static Character Nearest(Player player, float range)
        {
            Character best = null;
            // The search starts at the range itself, so only characters strictly closer than it
            // count. With no such character, null is returned.
            float bestDistance = range;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character == player || character.IsDead()
                    || character is Player || character.IsTamed())
                {
                    continue;
                }
                float distance = Vector3.Distance(character.transform.position, player.transform.position);
                // A strict comparison, so on equal distances the first character met is kept.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = character;
                }
            }
            return best;
        }
    }
}
