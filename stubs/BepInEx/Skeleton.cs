// Stand-in skeleton: type declarations of the plug-in loader the plug-in uses (members live in the other files).
namespace BepInEx
{
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    public partial class BepInPlugin : System.Attribute { }
    public static partial class Paths { }
    public partial class PluginInfo { }
}
namespace BepInEx.Configuration
{
    public partial class ConfigFile { }
    public abstract partial class ConfigEntryBase { }
    public partial class ConfigEntry<T> : ConfigEntryBase { }
    public partial class ConfigDefinition { }
    public partial class ConfigDescription { }
    public abstract partial class AcceptableValueBase { }
    public partial class AcceptableValueRange<T> : AcceptableValueBase { }
    public partial class AcceptableValueList<T> : AcceptableValueBase { }
    public partial class SettingChangedEventArgs : System.EventArgs { }
}
namespace BepInEx.Logging
{
    public partial class ManualLogSource { }
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }
}
namespace BepInEx.Bootstrap
{
    public static partial class Chainloader { }
}
