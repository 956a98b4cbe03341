/*
 * Registers one console command per debug area, each dispatching by reflection to public static
 * members of chosen types. Register calls Add for every area, and Add gathers the matching
 * methods, fields and properties into a list that its HelperCommand keeps. When the command runs,
 * Answer picks members by bare or type-qualified name and keeps those whose argument count fits.
 * Call then parses each word into the needed type and invokes, sets or reads the member. Values
 * are parsed and printed with the invariant culture, so decimals use a dot whatever the system
 * locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimClassObelisk.Compat;
using ValheimClassObelisk.Fx;
using ValheimClassObelisk.Marks;

namespace ValheimClassObelisk
{
    /// <summary>
    /// The debug helpers as console commands, one command per area. The first word names the
    /// helper (Type.Name where two helpers of the area share a name), the other words are its
    /// arguments as it takes them; its answer is printed to the console. The command alone lists
    /// its helpers.
    /// </summary>
    internal static class DebugCommands
    {
        public static void Register()
        {
            // Each tuple pairs a type with space-separated member names; a lone "*" trims to an
            // empty prefix, so it takes every public static member of that type.
            Add("classfx", "class effects: ClassFxDebug, IceShardIcicles, ExecutionerFx.DebugEdge",
                (typeof(ClassFxDebug), "*"), (typeof(IceShardIcicles), "DebugSounds State"), (typeof(ExecutionerFx), "DebugEdge"));
            Add("stars", "star ranks: ClassStarManager.Debug*", (typeof(ClassStarManager), "Debug*"));
            Add("uistone", "panels and icons: UiStone.Debug*, PerkIcons.DebugAll, ClassObeliskGlow.DebugRunes",
                (typeof(UiStone), "Debug*"), (typeof(PerkIcons), "DebugAll"), (typeof(ClassObeliskGlow), "DebugRunes"));
            Add("perkfx", "perk states: ShadowVeil, ShockedDebuff, ArcherElectrified, BrawlerBundledFx, ColdSnapPerk, ColdSteelFreeze, ExecutionerBuffVisibility, ExecutionerWoodcraft",
                (typeof(ShadowVeil), "Debug*"), (typeof(ShockedDebuff), "DebugState"), (typeof(ArcherElectrified), "State"),
                (typeof(BrawlerBundledFx), "DebugState"), (typeof(ColdSnapPerk), "Debug*"), (typeof(ColdSteelFreeze), "DebugState"),
                (typeof(ExecutionerBuffVisibility), "DebugState DebugSelfTest"), (typeof(ExecutionerWoodcraft), "Debug"));
            Add("aoe", "area effect previews: AoeVfxPreview", (typeof(AoeVfxPreview), "*"));
            Add("probe", "what the player holds and bleeds: BloodProbe.Dump, RendererProbe.Held, BloodEdge.DumpHeld/DripDebug",
                (typeof(BloodProbe), "Dump"), (typeof(RendererProbe), "Held"), (typeof(BloodEdge), "DumpHeld DripDebug"));
            Add("bowtest", "bow draw and head latch: BowDrawTest.Start, WindstrideHeadLatch.StartRecording/Recorded/Describe",
                (typeof(BowDrawTest), "Start"), (typeof(WindstrideHeadLatch), "StartRecording Recorded Describe"));
            Add("loc", "translation: Loc.Audit, Loc.ForceLanguage", (typeof(Loc), "Audit ForceLanguage"));
            Add("marks", "the marks' state: ArrowTip.Describe, ThrownWeapons.Describe, MarksFx.DescribeSparkle",
                (typeof(ArrowTip), "Describe"), (typeof(ThrownWeapons), "Describe"), (typeof(MarksFx), "DescribeSparkle"));
            Add("guard", "recording guard: RecordingGuard.SetBuildingsSafe", (typeof(RecordingGuard), "SetBuildingsSafe"));
        }

        /// <summary>
        /// Names that match nothing are simply absent from the list, with no error at registration.
        /// </summary>
        private static void Add(string name, string help, params (Type type, string names)[] helpers)
        {
            // Members are appended helper by helper, which fixes the order of the listing and of
            // the overloads tried.
            var members = new List<MemberInfo>();
            foreach (var (type, names) in helpers)
            {
                // Doubled spaces give empty words, which match no member name.
                string[] wanted = names.Split(' ');
                // A trailing * takes every public static member whose name starts with the rest.
                members.AddRange(type.GetMembers(BindingFlags.Public | BindingFlags.Static).Where(m =>
                    (m is MethodInfo method && !method.IsSpecialName) || m is FieldInfo || m is PropertyInfo)
                    .Where(m => wanted.Any(w => w.EndsWith("*") ? m.Name.StartsWith(w.TrimEnd('*')) : m.Name == w)));
            }
            // The member list is built once here and never changes, so members are resolved only
            // at registration.
            CommandManager.Instance.AddConsoleCommand(new HelperCommand(name, help, members));
        }

        private sealed class HelperCommand : ConsoleCommand
        {
            private readonly string _name;
            private readonly string _help;
            private readonly List<MemberInfo> _members;

            public HelperCommand(string name, string help, List<MemberInfo> members)
            {
                _name = name;
                _help = help;
                _members = members;
            }

            public override string Name => _name;
            public override string Help => _help;

            public override void Run(string[] args)
            {
                // Whatever Answer returns, listing, error text or result, goes to the game console
                // as one line.
                global::Console.instance.Print(Answer(args));
            }

            private string Answer(string[] args)
            {
                if (args.Length == 0)
                    return _name + ": " + string.Join(", ", _members.Select(Signature));
                // The first word is the helper name; the rest are its arguments in order.
                string[] given = args.Skip(1).ToArray();
                // A member matches its bare name or "Type.Name", so in uistone both "DebugAll" and
                // "PerkIcons.DebugAll" reach the same member.
                var named = _members.Where(m => m.Name == args[0] || m.DeclaringType.Name + "." + m.Name == args[0]).ToList();
                var fitting = named.Where(m => Fits(m, given.Length)).ToList();
                // No member by that name lists the whole area; a name with no fitting arity shows
                // the signatures that were expected.
                if (fitting.Count == 0)
                    return named.Count == 0
                        ? "no helper " + args[0] + " in " + _name + " (" + string.Join(", ", _members.Select(Signature)) + ")"
                        : "wrong arguments for " + string.Join(" or ", named.Select(Signature));
                // A bare name that fits members of two types is refused rather than guessed; the
                // qualified form leaves only one type.
                if (fitting.Select(m => m.DeclaringType).Distinct().Count() > 1)
                    return args[0] + " is in more than one class: " + string.Join(", ", fitting.Select(m => m.DeclaringType.Name + "." + m.Name));
                // Several overloads of one type may still fit; the first one collected is called.
                return Call(fitting[0], given);
            }

            /// <summary>A method takes from its required to all its parameters; a field or property is read with none and set with one.</summary>
            private static bool Fits(MemberInfo member, int count)
            {
                if (member is MethodInfo method)
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    // For example, parameters (int a, float b = 1f) accept one or two words.
                    return count <= parameters.Length && count >= parameters.Count(p => !p.IsOptional);
                }
                // Readonly fields and properties without a public setter take no value, so they
                // fit only a plain read.
                return count == 0 || (count == 1 && (member is FieldInfo field ? !field.IsInitOnly : ((PropertyInfo)member).GetSetMethod() != null));
            }

            private static string Call(MemberInfo member, string[] given)
            {
                switch (member)
                {
                    case MethodInfo method:
                        ParameterInfo[] parameters = method.GetParameters();
                        // Trailing optional parameters that were not given receive their declared
                        // default values.
                        object[] values = parameters.Select((p, i) => i < given.Length ? Parse(given[i], p.ParameterType) : p.DefaultValue).ToArray();
                        object result = method.Invoke(null, values);
                        // A void method reports "Type.Name done"; any other method prints its
                        // return value.
                        return method.ReturnType == typeof(void) ? member.DeclaringType.Name + "." + member.Name + " done" : Show(result);
                    case FieldInfo field:
                        // The value is set before it is read, so the printed value is the one now
                        // in place; with no word this is a plain read.
                        if (given.Length == 1) field.SetValue(null, Parse(given[0], field.FieldType));
                        return member.DeclaringType.Name + "." + member.Name + " = " + Show(field.GetValue(null));
                    default:
                        var property = (PropertyInfo)member;
                        if (given.Length == 1) property.SetValue(null, Parse(given[0], property.PropertyType));
                        return member.DeclaringType.Name + "." + member.Name + " = " + Show(property.GetValue(null));
                }
            }

            /// <summary>"null" gives null to a text argument, so a forced value can be taken back.</summary>
            private static object Parse(string word, Type type)
            {
                if (type == typeof(string)) return word == "null" ? null : word;
                // For example, "0.5" becomes 0.5f for a float and "true" becomes true for a bool.
                return Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// A null value prints as the word "null", matching what Parse takes for text.
            /// </summary>
            private static string Show(object value) => value == null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture);

            private static string Signature(MemberInfo member)
            {
                // Optional parameters get a trailing "?", so a method (float x, int n = 0) on type
                // T shows as "T.Name(Single x, Int32 n?)".
                string name = member.DeclaringType.Name + "." + member.Name;
                return member is MethodInfo method
                    ? name + "(" + string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name + (p.IsOptional ? "?" : ""))) + ")"
                    : name;
            }
        }
    }
}
