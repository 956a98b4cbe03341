using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn;

namespace ValheimClassObelisk;

// Counts the active classes of the players standing near an obelisk and publishes
// the strongest count of each class across every obelisk to `ClassObeliskGlow`.
internal sealed class ClassObeliskNearby : MonoBehaviour
{
    // How far sideways a player can stand and still count themselves as near the
    // obelisk.
    internal const float Radius = 10f;

    // And by no more than this above or below it, so standing at the foot does not
    // count a player up on the roof above.
    internal const float VerticalRange = 6f;

    // How often this checks who is near and rebuilds the colour.
    private const float Interval = 0.5f;

    // How often this rescans the renderers for copies.
    private const float CopiesEvery = 2f;

    // Appended to a material's name when Unity has to make it a private instance of
    // one. Stripped back off before looking up which class the copy should light;
    // see `CopyOf`.
    private const string CopySuffix = " (Instance)";
    private int[] _counts;
    private float _timer;
    private string _lastScan;
    private ZNetView _view;
    private float _nextCopies;
    private const int CopyOfLimit = 1024;

    internal static IReadOnlyList<ClassObeliskNearby> All => Instances;

    internal List<ClassObeliskGlow.CopyLink> Copies()
    {
        // Between rescans the same list is handed back; callers get the live list, which is
        // cleared and refilled in place on the next rescan.
        if (Time.time < _nextCopies)
        {
            return _copies;
        }

        _nextCopies = Time.time + CopiesEvery;

        _copies.Clear();
        // Every material seen is remembered, so the table is cleared once it grows
        // large rather than let it grow without bound.
        if (_copyOf.Count > CopyOfLimit)
        {
            _copyOf.Clear();
        }

        var renderers = RendererScratch;
        var materials = MaterialScratch;
        GetComponentsInChildren(true, renderers);
        for (int r = 0; r < renderers.Count; r++)
        {
            var renderer = renderers[r];
            if (renderer == null)
            {
                continue;
            }

            renderer.GetSharedMaterials(materials);
            for (int m = 0; m < materials.Count; m++)
            {
                var source = materials[m];
                if (source == null)
                {
                    continue;
                }

                var original = CopyOf(source);
                if (original == null)
                {
                    continue;
                }

                var copy = ClassObeliskGlow.Glowing(original);
                // Skipped when the material drawn already is the glowing copy.
                if (copy != null && !ReferenceEquals(copy, source))
                {
                    _copies.Add(ClassObeliskGlow.Link(source, copy));
                }
            }
        }

        // These scratch lists are shared by every obelisk, so they are emptied before returning.
        renderers.Clear();
        materials.Clear();
        return _copies;
    }

    // The name of the material this one is an instance of, with every `CopySuffix`
    // stripped, or null when it is not an instance. Remembered per material.
    private string CopyOf(Material material)
    {
        if (_copyOf.TryGetValue(material, out var original))
        {
            return original;
        }

        var name = material.name;
        if (name != null && name.EndsWith(CopySuffix, StringComparison.Ordinal))
        {
            original = name;
            while (original.EndsWith(CopySuffix, StringComparison.Ordinal))
            {
                original = original.Substring(0, original.Length - CopySuffix.Length);
            }
        }

        // A null result is stored too, so a material that is not an instance is not checked again.
        // Example: "Stone (Instance) (Instance)" maps to "Stone".
        _copyOf[material] = original;
        return original;
    }

    private void Awake()
    {
        var count = ClassObeliskGlow.ClassCount;
        // Falls back to 10 slots when no class count is known yet; `Publish` ignores any slots
        // past `ClassCount`.
        _counts = new int[count > 0 ? count : 10];
        _view = GetComponent<ZNetView>();
    }

    private void OnEnable()
    {
        if (!Instances.Contains(this))
        {
            Instances.Add(this);
        }
    }

    private void OnDisable()
    {
        // Only a registered obelisk republishes, so its counts drop out of the merged reading
        // straight away rather than at the next tick.
        if (Instances.Remove(this))
        {
            Publish();
        }
    }

    private void Update()
    {
        _timer += Time.deltaTime;
        if (_timer < Interval)
        {
            return;
        }
        // Reset to zero rather than reduced by `Interval`, so any overshoot past half a second is
        // dropped.
        _timer = 0f;

        // Unity can keep components alive briefly across loading stages, including a
        // ZNetView whose syncing has ended but whose GameObject has not yet been
        // destroyed. Retire that stale value rather than lighting the obelisk.
        if (_view == null || !_view.IsValid())
        {
            if (Instances.Remove(this))
            {
                if (_counts != null)
                {
                    // Zeroed so that, if this obelisk is registered again, another obelisk's
                    // `Publish` cannot merge its stale counts before its next `Scan`.
                    Array.Clear(_counts, 0, _counts.Length);
                }

                Publish();
            }
            return;
        }

        // The stale-view branch unregisters this obelisk, so it has to add itself back once its
        // view is valid again.
        if (!Instances.Contains(this))
        {
            Instances.Add(this);
        }

        Scan();
        Publish();
    }

    private void Scan()
    {
        var counts = _counts;
        if (counts == null)
        {
            return;
        }

        for (int i = 0; i < counts.Length; i++)
        {
            counts[i] = 0;
        }

        List<Player> players;
        try
        {
            players = Player.GetAllPlayers();
        }
        catch (Exception)
        {
            // Mid-load the player list can be transiently unusable.
            return;
        }

        if (players == null)
        {
            return;
        }

        var origin = transform.position;
        float r2 = Radius * Radius;
        int nearby = 0;
        for (int p = 0; p < players.Count; p++)
        {
            var player = players[p];
            if (player == null)
            {
                continue;
            }

            Vector3 position = player.transform.position;

            float dx = position.x - origin.x;
            float dz = position.z - origin.z;
            // Compares squared distances to avoid a square root: dx 6 and dz 8 give 100, equal to
            // 10 × 10, and still count as near.
            if (dx * dx + dz * dz > r2)
            {
                continue;
            }

            if (Mathf.Abs(position.y - origin.y) > VerticalRange)
            {
                continue;
            }

            // A player counts as nearby even without class data.
            nearby++;
            PlayerClassData data = PlayerClassManager.GetPlayerData(player);

            var active = data?.activeClasses;
            if (active == null)
            {
                continue;
            }

            for (int i = 0; i < active.Count; i++)
            {
                // `ClassObeliskGlow.IndexOfClass` rather than `(int)active[i]`:
                // the counts array has one slot per index up to
                // `ClassObeliskGlow.ClassCount`.
                int classIndex = ClassObeliskGlow.IndexOfClass(active[i]);
                if (classIndex < 0 || classIndex >= counts.Length)
                {
                    continue;
                }

                // Each class count stops at 31, however many players near this obelisk hold it.
                if (counts[classIndex] < 31)
                {
                    counts[classIndex]++;
                }
            }
        }

        // Used only to log when the player count or any class count changes.
        var summary = nearby + ":" + string.Join(",", counts);
        if (summary != _lastScan)
        {
            _lastScan = summary;
            ObeliskLog.Info($"[ValheimWeaponClasses] Obelisk proximity: {nearby} player(s) within {Radius:0} m, classes [{ClassObeliskGlow.DescribeCounts(counts)}].");
        }
    }

    // One shared reading, published from the strongest count of each class across
    // every obelisk.
    private static void Publish()
    {
        int typeCount = ClassObeliskGlow.ClassCount;
        if (typeCount <= 0)
        {
            // With no classes known, nothing is published.
            return;
        }

        // Obelisks are combined by taking the largest count per class, not the sum: if one obelisk
        // has two players with a class and another has three, the class reads 3.
        var merged = new int[typeCount];
        for (int i = 0; i < Instances.Count; i++)
        {
            var obelisk = Instances[i];
            if (obelisk == null || obelisk._counts == null)
            {
                continue;
            }
            // The counts array may have been sized before `ClassCount` was known (see `Awake`), so
            // only slots both arrays share are read.
            int top = Math.Min(typeCount, obelisk._counts.Length);
            for (int i2 = 0; i2 < top; i2++)
            {
                if (obelisk._counts[i2] > merged[i2])
                {
                    merged[i2] = obelisk._counts[i2];
                }
            }
        }

        ClassObeliskGlow.SetCounts(merged);
    }

    private readonly List<ClassObeliskGlow.CopyLink> _copies =
        new List<ClassObeliskGlow.CopyLink>();

    private readonly Dictionary<Material, string> _copyOf =
        new Dictionary<Material, string>();

    // Scratch lists for `Copies`, which runs every few seconds per obelisk;
    // allocating a fresh pair for each call would be that many short-lived
    // collections for no reason.
    private static readonly List<Renderer> RendererScratch = new List<Renderer>();
    private static readonly List<Material> MaterialScratch = new List<Material>();

    private static readonly List<ClassObeliskNearby> Instances = new List<ClassObeliskNearby>();
}

// Moves a light down the piece and pulses its brightness as it goes.
internal sealed class ClassObeliskPulse : MonoBehaviour
{
    // Where, in the piece's local space, the light sits, and what its flicker
    // swings between.
    internal float BaseX;
    internal float BaseZ;
    internal float TopY = 3.05f;
    internal float BottomY = 0.55f;
    internal float Intensity = 2.2f;
    internal float Period = 4.6f;
    internal float Phase;

    private UnityEngine.Light _light;

    private void Awake()
    {
        _light = GetComponent<UnityEngine.Light>();
    }

    private void Update()
    {
        // Fetched again each frame until a light is found, in case it was added after `Awake`.
        if (_light == null)
        {
            _light = GetComponent<UnityEngine.Light>();
            if (_light == null)
            {
                return;
            }
        }

        // A loop rather than a ping-pong: one pass from top to bottom each period.
        float phase = Mathf.Repeat(Time.time / Period + Phase, 1f);

        // Phase 0 puts the light at `TopY`, phase 1 at `BottomY`; with the defaults, 2.3 s into a
        // pass it sits at 1.8.
        float height = Mathf.Lerp(TopY, BottomY, phase);

        // The brightness rises and falls once over each pass.
        float sine = Mathf.Sin(phase * Mathf.PI);
        // Ranges from 0.12 × 2.2 ≈ 0.26 at either end of the pass up to the full 2.2 halfway down.
        _light.intensity = Intensity * (0.12f + 0.88f * sine);
        _light.transform.localPosition = new Vector3(BaseX, height, BaseZ);
    }
}
