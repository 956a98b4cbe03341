/*
 * Shares cosmetic class effects between players. A caller fills an FxMsg; Send decides whether
 * anyone else could see it, packs every field into a ZPackage in a fixed order and broadcasts it
 * through a routed RPC; each receiver unpacks it in the same order and replays it with Play.
 * Gating lets party-wide state effects through, apart from identical repeats, and otherwise needs
 * another loaded player within 80 m of the caster, the target or the effect position. A receive
 * flag stops replayed effects from being sent out again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// One class effect as sent over the network: the effect id plus the positional
    /// arguments its <c>Emit</c> method was called with. Each client renders the
    /// effect through its own method.
    /// </summary>
    internal struct FxMsg
    {
        public FxId Id;
        public Vector3 A, B;
        public ZDOID Z1, Z2;
        public float F1, F2;
        public int I1, I2;
        public bool Flag;
        public List<ZDOID> Many;

        /// <summary>
        /// Each access looks the character up in the scene again, so an absent or unloaded
        /// participant reads as null.
        /// </summary>
        public Character C1 => FxNet.Find<Character>(Z1);
        public Character C2 => FxNet.Find<Character>(Z2);
        public Player P1 => FxNet.Find<Player>(Z1);
    }

    internal static class FxNet
    {
        private const string Rpc = "VWC_ClassFx";
        private const float ShareRange = 80f;   // metres
        /// <summary>
        /// _receiving is raised while a received message is replayed; Send refuses while it is set,
        /// so replayed effects are not echoed back out.
        /// </summary>
        private static bool _receiving;
        /// <summary>
        /// _registered stays false until the handler is registered, and Send does nothing until
        /// then.
        /// </summary>
        private static bool _registered;
        /// <summary>Bypass the proximity check.</summary>
        public static bool ForceShare;
        public static int Sent { get; private set; }
        public static int Received { get; private set; }

        public static void Register()
        {
            try
            {
                // With no routed RPC instance yet this returns without marking registration, so it
                // can be called again later.
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnReceive);
                _registered = true;
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning($"[ClassFx] RPC register failed: {ex.Message}");
            }
        }

        /// <summary>ZDOID of <paramref name="component"/>'s game object, or None.</summary>
        public static ZDOID IdOf(Component component)
        {
            if (component == null) return ZDOID.None;
            // Characters use their own ZDOID; other components need a valid ZNetView, else
            // ZDOID.None.
            if (component is Character character) return character.GetZDOID();
            ZNetView nv = component.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return zdo?.m_uid ?? ZDOID.None;
        }

        public static List<ZDOID> Ids(List<Character> characters)
        {
            List<ZDOID> list = new List<ZDOID>();
            if (characters != null)
                foreach (Character c in characters)
                    if (c != null) list.Add(c.GetZDOID());
            return list;
        }

        /// <summary>Nearby instance of a known type, or null.</summary>
        public static T Find<T>(ZDOID id) where T : Component
        {
            // Also null when the object is not instantiated in this client's scene.
            if (id.IsNone() || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<T>() : null;
        }

        public static bool Send(FxMsg msg)
        {
            // Nothing is sent during a replay, before registration, or outside a running network
            // session.
            if (_receiving || !_registered || ZRoutedRpc.instance == null || ZNet.instance == null)
                return false;
            Player local = Player.m_localPlayer;
            // ForceShare skips the proximity and repeat gating but still needs a local player.
            if (local == null || (!ForceShare && !Wanted(msg, local)))
                return false;
            try
            {
                ZPackage pkg = new ZPackage();
                // Write order here must match the read order in OnReceive exactly; adding or
                // moving a field needs the same change on both sides.
                pkg.Write((byte)msg.Id);
                pkg.Write(msg.A);
                pkg.Write(msg.B);
                pkg.Write(msg.Z1);
                pkg.Write(msg.Z2);
                pkg.Write(msg.F1);
                pkg.Write(msg.F2);
                pkg.Write(msg.I1);
                pkg.Write(msg.I2);
                pkg.Write(msg.Flag);
                int count = msg.Many != null ? msg.Many.Count : 0;
                // The target list goes as a count followed by that many ids; a null list is sent
                // as zero.
                pkg.Write(count);
                for (int i = 0; i < count; i++) pkg.Write(msg.Many[i]);
                Sent++;
                // The 0 target is ZRoutedRpc's everybody address.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { pkg });
                return true;
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning($"[ClassFx] send failed: {ex.Message}");
                return false;
            }
        }

        // ---- gating -----------------------------------------------------

        /// <summary>Last state sent per effect and target, used to drop identical repeats.</summary>
        private static readonly Dictionary<long, KeyValuePair<float, int>> LastState = new Dictionary<long, KeyValuePair<float, int>>();
        private const float SameStateSeconds = 0.5f;

        private static bool Wanted(FxMsg msg, Player local)
        {
            Character target = msg.C1;
            if (ReachesEveryone(msg))
            {
                // && binds tighter than ||, so this reads as target present and not owned here, or
                // more than one connected player.
                if (target != null && !target.IsOwner() || ZNet.instance.GetNrOfPlayers() > 1)
                {
                    // A repeat that is not fresh does not return false here; it falls through to
                    // the proximity checks below.
                    if (msg.Id == FxId.ReverbCancelled || FreshState(msg)) return true; // identical re-application adds no information
                }
            }
            // Proximity sharing needs at least one other loaded player.
            if (Player.GetAllPlayers().Count < 2) return false;   // nobody else to see it
            if (!AnyoneNear(local.transform.position, local)) // someone else watching the caster
            {
                // With nobody near the caster, the target counts only if it exists, isn't the
                // local player and has someone near it; failing that, a nonzero A within range of
                // another player decides, and an A of exactly zero never qualifies.
                if (target == null || target == local || !AnyoneNear(target.transform.position, local))
                    // Fall back to the effect's own position.
                    return msg.A != Vector3.zero && AnyoneNear(msg.A, local);
            }
            return true;                   // someone else is near whoever this is on
        }

        /// <summary>
        /// Effects carrying state that every connected player must see; these are
        /// shared with the whole party rather than only with nearby players.
        /// </summary>
        private static bool ReachesEveryone(FxMsg msg)
        {
            switch (msg.Id)
            {
                case FxId.Reverb:
                case FxId.ColdSteelStack:
                case FxId.Shatter:
                case FxId.ReverbCancelled:
                    return true;

                case FxId.Status:
                    // Status reaches everyone only for the lightning element, carried in I1.
                    return msg.I1 == (int)Element.Lightning;
            }
            return false;
        }

        /// <summary>
        /// False if the same effect with the same state was already sent for this
        /// target within <see cref="SameStateSeconds"/>.
        /// </summary>
        private static bool FreshState(FxMsg msg)
        {
            // The id sits in the upper 32 bits and the target's hash, cast to uint so no sign bits
            // spread, in the lower 32.
            long key = ((long)(byte)msg.Id << 32) ^ (uint)msg.Z1.GetHashCode();
            // State folds the integers, flag and F1 to one decimal: I1 2, I2 1, Flag true, F1 3.04
            // gives 62 + 17 + 7 + 30 = 116, so F1 values that round alike count as the same state.
            int state = (msg.I1 * 31) + msg.I2 * 17 + (msg.Flag ? 7 : 0) + Mathf.RoundToInt(msg.F1 * 10f);
            float now = Time.time;
            // Only fresh sends restamp the entry: with identical sends at 0, 0.3 and 0.6 s, the
            // second is stale and the third is fresh again.
            if (LastState.TryGetValue(key, out KeyValuePair<float, int> last) && last.Value == state &&
                now - last.Key < SameStateSeconds) return false;
            // Past 256 entries the whole table is dropped rather than trimmed, so the next repeat
            // of any entry reads as fresh.
            if (LastState.Count > 256) LastState.Clear();
            LastState[key] = new KeyValuePair<float, int>(now, state);
            return true;
        }

        private static bool AnyoneNear(Vector3 centre, Player local)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == local) continue;
                // Squared distances avoid a square root; 80 m compares against 6400.
                if ((p.transform.position - centre).sqrMagnitude < ShareRange * ShareRange) return true;
            }
            return false;
        }

        // ---- receive ----------------------------------------------------

        private static void OnReceive(long sender, ZPackage pkg)
        {
            FxMsg m;
            try
            {
                // A truncated or malformed package throws from these reads and is dropped by the
                // catch below.
                m = new FxMsg
                {
                    Id = (FxId)pkg.ReadByte(),
                    A = pkg.ReadVector3(),
                    B = pkg.ReadVector3(),
                    Z1 = pkg.ReadZDOID(),
                    Z2 = pkg.ReadZDOID(),
                    F1 = pkg.ReadSingle(),
                    F2 = pkg.ReadSingle(),
                    I1 = pkg.ReadInt(),
                    I2 = pkg.ReadInt(),
                    Flag = pkg.ReadBool(),
                };
                int count = pkg.ReadInt();
                // Bound the claimed count by what the package could possibly hold
                // (12 bytes per id) so a corrupt length can't allocate a huge list.
                if (count < 0 || count > (pkg.Size() - pkg.GetPos()) / 12)
                    throw new System.ArgumentException("Invalid effect target count");
                // A count of zero leaves Many null, the same as a sender that had no list.
                if (count > 0)
                {
                    m.Many = new List<ZDOID>(count);
                    for (int i = 0; i < count; i++) m.Many.Add(pkg.ReadZDOID());
                }
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning($"[ClassFx] bad effect message: {ex.Message}");
                return;
            }
            // A headless server has no cosmetic renderer and nothing it could do
            // with an effect.
            if (Player.m_localPlayer == null && (ZNet.instance == null ||
                ZNet.instance.IsDedicated() || !ReachesEveryone(m)))
                return;

            // Received counts only messages that reach Play; an instance without a local player
            // still replays party-wide effects unless it is dedicated.
            Received++;
            _receiving = true;
            // The flag is cleared in finally so a failing effect can't leave sending switched off.
            try { Play(m); }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning($"[ClassFx] effect {m.Id} failed: {ex.Message}");
            }
            finally { _receiving = false; }
        }

        /// <summary>
        /// One case per effect, mirroring its <c>Emit</c>. Any absent participant just
        /// skips the effect.
        /// </summary>
        private static void Play(FxMsg m)
        {
            switch (m.Id)
            {
                case FxId.Status:
                    // C1 and P1 resolve through a scene lookup on each access, so the null check
                    // and the call each look the participant up.
                    if (m.C1 != null) StatusVisuals.Apply(m.C1, (Element)m.I1, m.F1, m.I2, m.Flag);
                    break;
                case FxId.Venom:
                    if (m.C1 != null) StatusVisuals.Venom(m.C1, m.F1, m.I1, m.I2);
                    break;
                case FxId.Bleed:
                    if (m.C1 != null) StatusVisuals.Bleed(m.C1, m.F1, m.I1, m.Flag, m.F2, m.A, m.B);
                    break;
                case FxId.HitWound:
                    if (m.C1 != null) StatusVisuals.HitWound(m.C1, m.A, m.B, m.F1);
                    break;
                case FxId.Stuck:
                    // When Flag is set, F1 is passed as a rounded count and the last argument is
                    // 1; otherwise the count is 0 and F1 goes last.
                    if (m.C1 != null) StuckProjectiles.Stick(m.C1, m.A, m.B, m.I1, m.I2, m.Flag,
                        m.Flag ? Mathf.RoundToInt(m.F1) : 0, m.F2, m.Flag ? 1f : m.F1);
                    break;
                case FxId.IcicleShatter: IcicleVisual.ShatterLook(m.A, m.B); break;
                case FxId.ArrowRest:
                    // F1 carries the arrow outcome, rounded back to the enum; Z2 is looked up as a
                    // ZNetView rather than a character.
                    ArrowRest.Show(m.I1, m.A, m.B, (Marks.ArrowOutcome)Mathf.RoundToInt(m.F1), m.C1,
                        Find<ZNetView>(m.Z2), m.I2);
                    break;
                case FxId.Rip:
                    if (m.C1 != null) Marks.MarksFx.Rip(m.C1, m.A, m.B, m.F1, m.I1, m.I2);
                    break;
                case FxId.ThrownFlight:
                    if (m.P1 != null) Marks.MarksFx.Flight(m.A, m.B, m.P1, m.I1, m.I2);
                    break;
                case FxId.RecallTether:
                    if (m.P1 != null) Marks.MarksFx.Tether(m.P1, m.A, m.F1);
                    break;
                case FxId.BleedTick:
                    if (m.C1 != null) ExecutionerFx.BleedTick(m.C1, m.I1);
                    break;
                case FxId.SearingHit: SwordFx.SearingHit(m.A); break;
                case FxId.RiposteReady:
                    if (m.P1 != null) SwordFx.RiposteReady(m.P1);
                    break;
                case FxId.RiposteStrike: SwordFx.RiposteStrike(m.A, m.B, m.Flag); break;
                case FxId.DancingSteel:
                    if (m.P1 != null) SwordFx.DancingSteel(m.P1);
                    break;
                case FxId.StealthStrike: AssassinFx.StealthStrike(m.A, m.B); break;
                case FxId.ShadowStep:
                    if (m.P1 != null) AssassinFx.ShadowStep(m.P1);
                    break;
                case FxId.ShadowVeil:
                    if (m.P1 != null) AssassinFx.ShadowVeil(m.P1, m.F1);
                    break;
                case FxId.RendingEdge:
                    if (m.P1 != null) ExecutionerFx.RendingEdge(m.P1, m.F1);
                    break;
                case FxId.VenomHit: AssassinFx.VenomHit(m.A, m.B); break;
                case FxId.Twist: AssassinFx.Twist(m.A); break;
                case FxId.Rend: ExecutionerFx.Rend(m.A, m.I1, m.I2); break;
                case FxId.Hemorrhage:
                    if (m.C1 != null) ExecutionerFx.Hemorrhage(m.C1, m.A, m.I1, m.F1, m.Flag, m.F2, m.B);
                    break;
                case FxId.Execute: ExecutionerFx.Execute(m.A); break;
                case FxId.ColdSnap: CrusherFx.ColdSnap(m.A, m.F1, m.Flag, m.F2); break;
                case FxId.ColdSteelHit: CrusherFx.ColdSteelHit(m.A); break;
                case FxId.Earthshaker:
                    if (m.C1 != null) CrusherFx.Earthshaker(m.C1);
                    break;
                case FxId.ArcherStorm: ArcherFx.StormHit(m.A); break;
                case FxId.ArcherDischarge: ArcherFx.Discharge(m.A); break;
                case FxId.Deadeye: ArcherFx.Deadeye(m.A); break;
                case FxId.MagicShot:
                    // If the projectile hasn't spawned here yet, its id is handed to an
                    // FxPendingMagicShots component on the ZNetScene object, added on first need.
                    Projectile magicShot = Find<Projectile>(m.Z1);
                    if (magicShot != null) ArcherFx.MagicShot(magicShot);
                    else if (!m.Z1.IsNone() && ZNetScene.instance != null)
                    {
                        FxPendingMagicShots pending = ZNetScene.instance.GetComponent<FxPendingMagicShots>();
                        if (pending == null) pending = ZNetScene.instance.gameObject.AddComponent<FxPendingMagicShots>();
                        pending.Add(m.Z1);
                    }
                    break;
                case FxId.Slinger:
                    if (m.P1 != null) ArcherFx.Slinger(m.P1, m.Flag);
                    break;
                case FxId.LancerStorm: LancerFx.StormHit(m.A); break;
                case FxId.LancerDischarge: LancerFx.Discharge(m.A); break;
                case FxId.SpearReturn:
                    if (m.P1 != null) LancerFx.SpearReturn(m.A, m.P1);
                    break;
                case FxId.SpearStorm:
                    if (m.P1 != null) LancerFx.SpearStorm(m.P1, m.I1, m.I2);
                    break;
                case FxId.Impale: LancerFx.Impale(m.A, m.B); break;
                case FxId.SpiritHit: BrawlerFx.SpiritHit(m.A); break;
                case FxId.Combo: BrawlerFx.ComboFinisher(m.A, m.B); break;
                case FxId.PerfectGuard:
                    if (m.P1 != null) BulwarkFx.PerfectGuard(m.P1, m.C2);
                    break;
                case FxId.EmpoweredHit: BulwarkFx.EmpoweredHit(m.A); break;
                case FxId.Thorns:
                    if (m.P1 != null) BulwarkFx.Thorns(m.P1, m.C2);
                    break;
                case FxId.ReverbCharged:
                    if (m.P1 != null) BulwarkFx.ReverbCharged(m.P1);
                    break;
                case FxId.ReverbCancelled:
                    if (m.P1 != null) BulwarkFx.CancelReverbCharge(m.P1);
                    break;
                case FxId.Reverb:
                    if (m.P1 != null) BulwarkFx.Reverb(m.P1, m.B, m.F1, m.F2);
                    break;
                case FxId.BloodPact:
                    if (m.P1 != null) WarlockFx.BloodPact(m.P1);
                    break;
                case FxId.BloodwellCharge:
                    if (m.P1 != null) WarlockFx.BloodwellCharge(m.P1, m.I1);
                    break;
                case FxId.Sanguine:
                    if (m.P1 != null) WarlockFx.Sanguine(m.P1);
                    break;
                case FxId.LifeLine:
                    // Z2 must be set, but the player lookup can still come back null and is passed
                    // on as such.
                    if (m.C1 != null && m.Z2 != ZDOID.None) WarlockFx.LifeLine(m.C1, Find<Player>(m.Z2));
                    break;
                case FxId.Rage:
                    if (m.P1 != null) BrawlerBundledFx.ShowRage(m.P1, m.F1);
                    break;
                case FxId.ColdSteelStack:
                    if (m.C1 != null) ColdSteelFreeze.ApplyStack(m.C1, m.I1, m.Flag, m.F1, m.F2);
                    break;
                case FxId.Shatter:
                    if (m.C1 != null) ColdSteelFreeze.ApplyShatter(m.C1, m.A);
                    break;
                case FxId.ArcaneSurge:
                    if (m.P1 != null) WizardFx.ArcaneSurge(m.P1);
                    break;
                case FxId.Aura:
                    // I1 is clamped into AuraKinds, so an out-of-range index picks the nearest
                    // end: -3 selects the first kind.
                    if (m.P1 != null) WizardFx.Aura(m.P1, WizardFx.AuraKinds[Mathf.Clamp(m.I1, 0, WizardFx.AuraKinds.Length - 1)], m.F1, m.F2);
                    break;
                case FxId.ImmolationPulse:
                    if (m.P1 != null) WizardFx.ImmolationPulse(m.P1, m.F1);
                    break;
                case FxId.VerdantPulse:
                    if (m.P1 != null)
                    {
                        // Ids that don't resolve locally are dropped, so the effect gets only the
                        // characters present here.
                        List<Character> byId = new List<Character>();
                        if (m.Many != null)
                            foreach (ZDOID id in m.Many)
                            { Character c = Find<Character>(id); if (c != null) byId.Add(c); }
                        WizardFx.VerdantPulse(m.P1, byId);
                    }
                    break;
                case FxId.ThrownStand:
                    // ThrownStand is received but draws nothing; ids without a case likewise do
                    // nothing.
                    break;
            }
        }

        public static string DebugState()
        {
            return $"net registered={_registered} sent={Sent} received={Received}";
        }

        /// <summary>Draw a magic shot whose projectile arrived after its message, without sending it again.</summary>
        internal static void DrawPendingMagicShot(Projectile projectile)
        {
            // The previous flag is saved and restored, not cleared, so this works even during a
            // replay, and the redraw is not sent out again.
            bool old = _receiving;
            _receiving = true;
            try { ArcherFx.MagicShot(projectile); }
            finally { _receiving = old; }
        }
    }
}
