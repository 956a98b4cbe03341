// Stand-in for the game's console: its table of commands, running a typed line, and the console's text (printed).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    /// <summary>Every command the console knows, by its name.</summary>
    public static readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, string> commandHelp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static void AddCommand(string name, string help, Action<string[]> run)
    {
        commands[name] = run;
        commandHelp[name] = help;
    }

    /// <summary>Runs a typed line: the first word names the command, the other words are its arguments.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryRunCommand(string text)
    {
        string[] words = (text ?? "").Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        AddString("> " + text.Trim());
        if (!commands.TryGetValue(words[0], out Action<string[]> run))
        {
            AddString("Unknown command " + words[0]);
            return false;
        }
        string[] args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        try { run(args); }
        catch (Exception e) { AddString("Command " + words[0] + " failed: " + e.GetBaseException().Message); }
        return true;
    }

    public void AddString(string text) => System.Console.WriteLine("[console] " + text);
}

public partial class Console : Terminal
{
    public static Console instance;

    protected virtual void Awake() => instance = this;

    public void Print(string text) => AddString(text);
}
