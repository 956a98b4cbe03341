// Stand-in for the game's world and interface services: Game, PlayerProfile, Localization, MessageHud/Chat (printed to the console), Hud, Skills, Utils, camera, environment, and small holders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerProfile
{
    private readonly long m_playerID;
    private readonly string m_playerName;

    public PlayerProfile(long playerID, string playerName)
    {
        m_playerID = playerID;
        m_playerName = playerName;
    }

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    /// <summary>
    /// Nothing in this stub sets s_paused, so IsPaused always gives false, unlike the game, where
    /// it is true while the game is paused.
    /// </summary>
    private static bool s_paused;

    [NonSerialized] public PlayerProfile m_playerProfile;
    private bool m_shuttingDown;

    protected virtual void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool saveWorld = true)
    {
        // Only raises the flag, and saveWorld is ignored: nothing is saved and the session goes
        // on, unlike the game, which saves and leaves the world.
        m_shuttingDown = true;
    }

    public bool IsShuttingDown() => m_shuttingDown;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public static bool IsPaused() => s_paused;
}

/// <summary>Text lookup: $tokens are replaced from the selected language's table.</summary>
public partial class Localization
{
    private static Localization s_instance;
    private string m_language = "English";
    /// <summary>
    /// Nothing in this stub fills this table, so Localize gives every $token back as written,
    /// unlike the game, which translates them.
    /// </summary>
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$')
            {
                sb.Append(text[i++]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            sb.Append(key.Length > 0 && m_translations.TryGetValue(key, out string word) ? word : text.Substring(i, end - i));
            i = end;
        }
        return sb.ToString();
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    protected virtual void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        Print(type, amount > 0 ? text + " x" + amount : text);

    internal static void Print(MessageType type, string text) =>
        System.Console.WriteLine("[message" + (type == MessageType.Center ? " center" : "") + "] " + Localization.instance.Localize(text));
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;

    protected virtual void Awake() => instance = this;

    public void AddString(string text) => System.Console.WriteLine("[chat] " + text);
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    protected virtual void Awake() => instance = this;
}

public partial class Menu : MonoBehaviour
{
    private static bool s_visible;
    public static bool IsVisible() => s_visible;
    public static void SetVisible(bool visible) => s_visible = visible;
}

public partial class InventoryGui : MonoBehaviour
{
    private static bool s_visible;
    public static bool IsVisible() => s_visible;
    public static void SetVisible(bool visible) => s_visible = visible;
}

public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public TMPro.TMP_Text m_runeText;

    protected virtual void Awake() => instance = this;
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    /// <summary>
    /// Nothing sets s_freeFly, so InFreeFly always gives false, unlike the game, where it is true
    /// in free-fly camera mode.
    /// </summary>
    private static bool s_freeFly;

    protected virtual void Awake() => instance = this;

    public static bool InFreeFly() => s_freeFly;
}

public partial class EnvSetup
{
    public string m_name = "Clear";
    public bool m_isWet;
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public EnvSetup m_currentEnv = new EnvSetup();

    protected virtual void Awake() => instance = this;

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public static bool IsWet() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;
}

/// <summary>A piece of terrain; here flat ground at its own height.</summary>
public partial class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_width = 64f;

    protected virtual void Awake() => s_heightmaps.Add(this);
    protected virtual void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps)
        {
            Vector3 p = map.transform.position;
            if (Mathf.Abs(point.x - p.x) <= map.m_width / 2f && Mathf.Abs(point.z - p.z) <= map.m_width / 2f) return map;
        }
        return null;
    }

    public float GetHeight(Vector3 point) => transform.position.y;
}

/// <summary>Water level lookup: no water unless the host sets a level.</summary>
public partial class Floating : MonoBehaviour
{
    public static float s_waterLevel = -10000f;

    /// <summary>
    /// p and waveFactor are ignored, so the level is flat and the same everywhere, unlike the game,
    /// where it follows the water surface and its waves at that point.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f) => s_waterLevel;
}

public partial class ItemStand : MonoBehaviour
{
    /// <summary>The part of an item prefab that shows on a stand: its child named "attach", if any.</summary>
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item.transform.Find("attach");
        return attach != null ? attach.gameObject : null;
    }

    public static GameObject GetAttachGameObject(GameObject prefab) => prefab;
}

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
    }

    public Type m_type = Type.None;
}

/// <summary>Removes its object after a time.</summary>
public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    protected virtual void Start() => Invoke(nameof(DestroyNow), m_timeout);

    public void DestroyNow() => Destroy(gameObject);
}

/// <summary>A sound effect object; plays nothing.</summary>
public partial class ZSFX : MonoBehaviour
{
}

/// <summary>A character's skill levels, saved with the player.</summary>
public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_levels.Count);
        foreach (KeyValuePair<SkillType, float> pair in m_levels)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_levels.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            SkillType skill = (SkillType)pkg.ReadInt();
            m_levels[skill] = pkg.ReadSingle();
        }
    }
}

public static class Utils
{
    /// <summary>The prefab name of an object: its name without the "(Clone)" and anything after.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    /// <summary>
    /// A name such as "Stone(2)" keeps its "(2)" here, because only "(Clone)" and a space cut the
    /// name, unlike the game, which cuts at the first "(" or space.
    /// </summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        int space = name.IndexOf(' ');
        return space >= 0 ? name.Substring(0, space) : name;
    }

    public static Camera GetMainCamera() => Camera.main;

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

public partial class Terminal : MonoBehaviour
{
}

public partial class Console : Terminal
{
}

namespace Valheim.UI
{
    /// <summary>The game's UI namespace; the plug-in only imports it.</summary>
    public static class UINamespace
    {
    }
}
