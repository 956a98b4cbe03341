/*
 * Loads an asset bundle from the assembly resource named "fx." plus the file name, keeping one
 * bundle per file name without regard to case; the out status reports "embedded", "absent" or
 * "unreadable".
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn;
using UnityEngine;

namespace ValheimClassObelisk.Fx;
internal static class EmbeddedBundle
{
    private const string Prefix = "fx.";
    private static readonly Dictionary<string, AssetBundle> Loaded =
        new(StringComparer.OrdinalIgnoreCase);

    public static AssetBundle Load(string file, out string status)
    {
        // A cached bundle that Unity has since destroyed compares equal to null, so it is loaded
        // again.
        if (Loaded.TryGetValue(file, out var already) && already != null)
        {
            status = "embedded";
            return already;
        }
        using var stream = typeof(EmbeddedBundle).Assembly.GetManifestResourceStream(Prefix + file);
        if (stream == null)
        {
            status = "absent";
            return null;
        }
        var raw = new byte[stream.Length];
        int read = 0;
        // Read may return fewer bytes than asked for, so it loops until the buffer is full or the
        // stream ends.
        while (read < raw.Length)
        {
            int n = stream.Read(raw, read, raw.Length - read);
            if (n <= 0) break;
            read += n;
        }
        var bundle = AssetBundle.LoadFromMemory(raw);
        if (bundle == null)
        {
            status = "unreadable";
            Jotunn.Logger.LogWarning($"[ClassFx] embedded bundle {file} could not be loaded");
            return null;
        }
        // Only successes are cached, so a missing or unreadable resource is tried again on every
        // call.
        Loaded[file] = bundle;
        status = "embedded";
        return bundle;
    }
}
