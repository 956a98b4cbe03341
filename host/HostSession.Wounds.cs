// The example host's verbs for wounds, blows on bodies and blood: swing (the player's melee swing at
// a kept body), strike (a creature's hit on another or on the player), stains (whose kept blood is
// where); and what `scene` shows on the marks: a wound holder's cuts and holes, a kept body's rest
// and parts' speeds, its push weight and share, a stain's spots, fade and weather, a bleeder's stains.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ClassObeliskHost
{
    public partial class HostSession
    {
        /// <summary>
        /// Lets Get reach any field or property, whether instance or static, public or not, since
        /// the plug-in's marks keep their state in private members.
        /// </summary>
        private const BindingFlags Inside = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Reads a member by name through reflection, trying a field first and then a property; if
        /// neither exists, GetProperty yields null and the call throws, which Do turns into an
        /// "error:" line.
        /// </summary>
        private static object Get(object from, string name)
        {
            // Passing a Type reads that type's static member with a null target; passing an object
            // reads its own instance member.
            Type type = from as Type ?? from.GetType();
            object self = from is Type ? null : from;
            FieldInfo field = type.GetField(name, Inside);
            return field != null ? field.GetValue(self) : type.GetProperty(name, Inside).GetValue(self);
        }

        partial void AddWoundsVerbs()
        {
            _verbs["swing"] = Swing;
            // Needs two words and a first name that Find resolves to a Character; otherwise it
            // answers with the usage text, and Hit gets the target as a one-word argument list.
            _verbs["strike"] = args => args.Length > 1 && Find(args[0]) is Character attacker
                ? Hit(attacker, new[] { args[1] })
                : "strike ATTACKER TARGET";
            _verbs["stains"] = Stains;

            // Keys are short type names, because Describe looks details up by c.GetType().Name, so
            // any component with a matching name gets the detail whatever its namespace.
            SceneDetails["BodyWounds"] = Wounds;
            SceneDetails["KeptBody"] = c => "resting " + Get(c, "Resting") + ", parts moving at " +
                string.Join(" ", ((Rigidbody[])Get(c, "Parts")).Select(p => FxVec(p.linearVelocity)));
            // Each cast unboxes, so these members must hold floats exactly, or the cast throws.
            SceneDetails["BodyPush"] = c => "weight " + N((float)Get(c, "_weight")) + " kg, share " + N((float)Get(c, "_share")) +
                                            ", pushed at " + N((float)Get(c, "_pushSpeed")) + " m/s until " + N((float)Get(c, "_until")) + " s";
            SceneDetails["KeptStain"] = c => c.GetType().GetMethod("Detail").Invoke(c, null) + " shown " + N((float)Get(c, "_shown"));
            SceneDetails["BloodOwner"] = c => "holds " + ((ICollection)Get(c, "Stains")).Count + " stain(s)";
        }

        /// <summary>A wound holder's cuts and holes: kind, bone, where the anchor is now and the cut's length.</summary>
        private static string Wounds(Component wounds)
        {
            // Holes may also appear among the cuts, so Contains skips those already gathered and
            // each wound is listed once.
            var all = ((IDictionary)Get(wounds, "_cuts")).Values.Cast<object>().ToList();
            foreach (object hole in (IList)Get(wounds, "_holes"))
                if (!all.Contains(hole)) all.Add(hole);
            // BodyAnchors is looked up by full name in the plug-in's assembly, and its static
            // Point is invoked with a null target.
            Type anchors = typeof(ClassObeliskMod).Assembly.GetType("ValheimClassObelisk.Fx.BodyAnchors");
            MethodInfo point = anchors.GetMethod("Point");
            return all.Count + " wound(s): " + string.Join("; ", all.Select(cut =>
            {
                object anchor = Get(cut, "Anchor");
                var bone = (Transform)Get(anchor, "Bone");
                // Hole takes precedence over Fur: Hole false and Fur true gives "fur cut"; a
                // missing bone prints "?".
                return ((bool)Get(cut, "Hole") ? "hole" : (bool)Get(cut, "Fur") ? "fur cut" : "cut") + " on " + (bone != null ? bone.name : "?") +
                       " at " + FxVec((Vector3)point.Invoke(null, new[] { anchor })) + " length " + N((float)Get(cut, "Length"));
            }));
        }

        /// <summary>swing BODY [heavy]: the player stands 1.2 m from the nearest kept body of that name, faces it and swings the equipped weapon.</summary>
        private string Swing(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Only KeptBody components whose object name starts with the first word (any case)
            // qualify, and the nearest to the player wins; with no words nothing matches.
            MonoBehaviour body = Object.FindObjectsOfType<MonoBehaviour>()
                .Where(c => c.GetType().Name == "KeptBody" && args.Length > 0 && c.name.StartsWith(args[0], StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();
            if (body == null) return "no kept body named " + (args.Length > 0 ? args[0] : "?");
            bool heavy = args.Length > 1 && args[1].Equals("heavy", StringComparison.OrdinalIgnoreCase);
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Heavy uses the weapon's secondary attack; with no weapon, attack is null and the
            // verb stops.
            Attack attack = heavy ? weapon?.m_shared.m_secondaryAttack : weapon?.m_shared.m_attack;
            if (attack == null) return "nothing to swing";

            Vector3 centre = (Vector3)Get(body, "Centre");
            Vector3 towards = centre - player.transform.position;
            towards.y = 0f;
            // Only the horizontal direction counts, with forward as the fallback when the player
            // stands right above the centre.
            towards = towards.sqrMagnitude < 0.0001f ? Vector3.forward : towards.normalized;
            // E.g. centre (3, 1, 4) and the player at the origin: towards is (0.6, 0, 0.8), so the
            // player stands at (2.28, 0, 3.04), 1.2 m short of the body.
            player.transform.position = new Vector3(centre.x, 0f, centre.z) - towards * 1.2f;
            player.transform.rotation = Quaternion.LookRotation(towards);
            player.SetLookDir(centre + Vector3.up * 0.3f - player.GetEyePoint());
            WaitToAttack(player, attack);

            // The effects present before the swing are snapshotted so that FxMade can report new
            // ones twice: right after the attack starts, and again after one frame.
            HashSet<GameObject> before = FxEverything();
            if (!player.StartAttack(null, heavy)) return "the swing with " + weapon.m_dropPrefab?.name + " did not start";
            string made = FxMade(before);
            var sb = new StringBuilder(player.GetPlayerName() + (heavy ? " heavy-swings " : " swings ") + weapon.m_dropPrefab?.name + " (force " +
                                       N(weapon.m_shared.m_attackForce * attack.m_forceMultiplier) + ") at " + body.name + " from " +
                                       FxVec(player.transform.position) + ": " + SceneDetails["KeptBody"](body));
            EngineLoop.Step(FrameSeconds);
            return sb + made + FxMade(before);
        }

        /// <summary>stains: whose kept blood stains there are: the players', the living creatures', the bodies', and those waiting for a body.</summary>
        private static string Stains(string[] args)
        {
            Type keep = typeof(ClassObeliskMod).Assembly.GetType("ValheimClassObelisk.Marks.BloodKeep");
            var sb = new StringBuilder();
            // Entries keyed long.MinValue are printed as loose puddles; every other key is printed
            // as a player.
            foreach (DictionaryEntry owner in (IDictionary)Get(keep, "PlayersBlood"))
                sb.AppendLine(((long)owner.Key == long.MinValue ? "loose puddles" : "player " + owner.Key) + ": " + Count((IList)owner.Value));
            foreach (MonoBehaviour owner in Object.FindObjectsOfType<MonoBehaviour>().Where(c => c.GetType().Name == "BloodOwner"))
                sb.AppendLine("creature " + owner.name + ": " + Count((IList)Get(owner, "Stains")));
            // Bodies are listed only when they hold stains, whereas every creature is listed, even
            // one with none.
            foreach (MonoBehaviour owner in Object.FindObjectsOfType<MonoBehaviour>().Where(c => c.GetType().Name == "KeptBody"))
                if (((IList)Get(owner, "Stains")).Count > 0) sb.AppendLine("body " + owner.name + ": " + Count((IList)Get(owner, "Stains")));
            sb.Append("waiting for a body: " + Get(keep, "WaitingCount"));
            return sb.ToString();

            string Count(IList stains)
            {
                // Destroyed Unity components compare equal to null, so stains whose objects are
                // gone are left out of the count and the positions.
                var live = stains.Cast<Component>().Where(s => s != null).ToList();
                return live.Count + " stain(s)" + (live.Count > 0 ? " at " + string.Join(" ", live.Select(s => FxVec(s.transform.position))) : "");
            }
        }
    }
}
